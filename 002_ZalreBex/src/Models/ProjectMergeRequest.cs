/*
 * Request to merge several projects, given by Guid, into one project with a new Name, plus a
 * per-file annotation source map.
 */
using System;
using System.Collections.Generic;

namespace ZalreBex.Models
{
    public class ProjectMergeRequest
    {
        public ProjectMergeRequest()
        {
        }

        public Guid[] ProjectIds { get; set; }
        public string Name { get; set; }
        public Dictionary<Guid, Guid> AnnotationSources { get; set; } // target file id -> source file id
    }
}
