/*
 * Join entity that links one Project to one ImageFile through its ProjectId and FileId columns.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ZalreBex.Database.Models
{
    public class ProjectFile
    {
        [Key]
        public Guid Id { get; set; }

        public Project Project { get; set; }
        public ImageFile File { get; set; }
    }
}
