/*
 * Data for matching image files to new paths. Each mapping pairs a file with its new path and
 * flags saying whether it was found and whether the path repeats. A result groups projects and
 * mappings with three summary flags.
 */
using System.Collections.Generic;
using ZalreBex.Database.Models;

namespace ZalreBex.Models
{
    public class FileMapping
    {
        public ImageFile File { get; set; }
        public string NewPath { get; set; }
        public bool Found { get; set; }
        public bool DuplicatePath { get; set; }
    }

    public class FileMappingResult
    {
        public List<Project> Projects { get; set; }
        public List<FileMapping> FileMappings { get; set; }

        public bool AllUniquelyMapped { get; set; }

        public bool NewMappingsFound { get; set; }

        public bool ImportFoundFilesOnly { get; set; }
    }
}
