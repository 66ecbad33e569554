/*
 * Input for a 3D object generation request: file and project ids as strings, a Rect of four
 * integers named X, Y, W and H, and a MinZ and MaxZ integer pair.
 */
using System;

namespace ZalreBex.Models
{
    public class Object3dGenerationConfig
    {
        public string FileId { get; set; }
        public string ProjectId { get; set; }

        public class Rectangle
        {
            public int X { get; set; }
            public int Y { get; set; }
            public int W { get; set; }
            public int H { get; set; }
        };
        public Rectangle Rect { get; set; }

        public Int32 MinZ { get; set; }
        public Int32 MaxZ { get; set; }
    };
}
