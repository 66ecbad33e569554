/*
 * Outcome of a project GeoJSON import: success flag, error text and code, imported count, and
 * three report lists for successful imports, project files left without import, and unmatched
 * GeoJSON files.
 */
using System.Collections.Generic;

namespace ZalreBex.Services
{
    public class ProjectGeoJsonImportResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public string ErrorCode { get; set; }
        public int ImportedCount { get; set; }
        public List<ProjectGeoJsonImportReportRow> SuccessfulImports { get; set; } = new List<ProjectGeoJsonImportReportRow>();
        public List<ProjectGeoJsonImportReportRow> ProjectFilesWithoutImport { get; set; } = new List<ProjectGeoJsonImportReportRow>();
        public List<ProjectGeoJsonImportReportRow> UnmatchedGeoJsonFiles { get; set; } = new List<ProjectGeoJsonImportReportRow>();

        public ProjectGeoJsonImportResult()
        {
        }
    }
}
