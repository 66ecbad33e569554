/*
 * Describes a file by id and name, plus five integer sizes along X, Y, Z, C and T.
 */
namespace ZalreBex.Models
{
    public class FileModel
    {
        public string FileId { get; set; }
        public string FileName { get; set; }
        public int SizeX { get; set; }
        public int SizeY { get; set; }
        public int SizeZ { get; set; }
        public int SizeC { get; set; }
        public int SizeT { get; set; }
    }
}
