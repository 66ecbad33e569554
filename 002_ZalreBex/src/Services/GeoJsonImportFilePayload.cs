/*
 * Holds one uploaded GeoJSON file as its file name, relative path and full text content.
 */
namespace ZalreBex.Services
{
    public class GeoJsonImportFilePayload
    {
        public string FileName { get; set; }
        public string RelativePath { get; set; }
        public string Content { get; set; }

        public GeoJsonImportFilePayload()
        {
        }
    }
}
