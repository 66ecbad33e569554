/*
 * Entity for the Projects table that holds a project's metadata, state, progress message and
 * owner. Its images are linked through ProjectFile rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ZalreBex.Database.Models
{
    public sealed class Project
    {
        [Key]
        public Guid Id { get; set; }


        /// <summary>
        /// ReadableId is a separate integer alongside the Guid key, and nothing here assigns it.
        /// </summary>
        public int ReadableId { get; set; }
        public string Name { get; set; }
        public string Comment { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// EF stores this navigation in the OwnerId column, which the Guid conversion also
        /// rewrites.
        /// </summary>
        public User Owner { get; set; }

        public DateTime CreationDateTime { get; set; }
        public DateTime ChangeDateTime { get; set; }

        public bool EvaluationOnly { get; set; }

        public string MetaData { get; set; }
        public ICollection<ProjectFile> ProjectFiles { get; set; }

        public string State { get; set; }

        public string Message { get; set; }

        public float Progress { get; set; }
    }
}
