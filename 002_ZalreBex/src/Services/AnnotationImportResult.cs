/*
 * Carries the outcome of an annotation import: success flag, error text and code, imported count,
 * and two lists of missing structure ids and missing targets that start empty.
 */
using System.Collections.Generic;

namespace ZalreBex.Services
{
    public class AnnotationImportResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public string ErrorCode { get; set; }
        public int ImportedCount { get; set; }
        public List<int> MissingStructureIds { get; set; } = new List<int>();
        public List<string> MissingTargets { get; set; } = new List<string>();

        public AnnotationImportResult()
        {
        }
    }
}
