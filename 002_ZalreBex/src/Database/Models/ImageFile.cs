/*
 * Entity for the Files table. An image can belong to several projects through ProjectFile rows,
 * which ProjectFiles exposes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ZalreBex.Database.Models
{
    public sealed class ImageFile
    {
        [Key]
        public Guid Id { get; set; }

        public string FileName { get; set; }
        public string SourcePath { get; set; }
        public ICollection<ProjectFile> ProjectFiles { get; set; }

        /// <summary>
        /// Scene is 0 unless it is set.
        /// </summary>
        public int Scene { get; set; } = 0;

        public string SceneName { get; set; }

        public string State { get; set; }
    }
}
