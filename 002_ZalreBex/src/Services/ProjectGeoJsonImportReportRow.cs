/*
 * One report line pairing a file name with a GeoJSON file name and a reason text.
 */
namespace ZalreBex.Services
{
    public class ProjectGeoJsonImportReportRow
    {
        public string FileName { get; set; }
        public string GeoJsonFile { get; set; }
        public string Reason { get; set; }

        public ProjectGeoJsonImportReportRow()
        {
        }
    }
}
