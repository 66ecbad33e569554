/*
 * Image metadata. A Channel gives a name, a colour, High and Low values, gamma and a type.
 * ImageMeta holds the file name, scene, importer version, maximum pyramid level, sizes along six
 * axes, bit depth, the channels, physical pixel sizes with their units, and the acquisition date.
 */
using System;

namespace ZalreBex.Models
{
    public class Channel
    {
        public string Name { get; set; }
        public string Color { get; set; }
        public float High { get; set; }
        public float Low { get; set; }
        public float Gamma { get; set; }
        public string Type { get; set; }
    }

    public class ImageMeta
    {
        // region metadata
        public string FileName { get; set; }
        public int Scene { get; set; }

        public int ImporterVersion { get; set; }

        // Pyramidal metadata
        public int MaxLevel { get; set; }

        public int SizeX { get; set; }
        public int SizeY { get; set; }
        public int SizeZ { get; set; }
        public int SizeC { get; set; }
        public int SizeT { get; set; }
        public int SizeS { get; set; }
        public int BitDepth { get; set; }
        public Channel[] Channels { get; set; }
        public double PhysicalSizeX { get; set; }
        public double PhysicalSizeY { get; set; }
        public string PhysicalSizeXUnit { get; set; }
        public string PhysicalSizeYUnit { get; set; }
        /// <summary>
        /// DateTime is a value type, so an unset date is DateTime.MinValue, not null.
        /// </summary>
        public DateTime AcquisitionDate { get; set; }
    }
}
