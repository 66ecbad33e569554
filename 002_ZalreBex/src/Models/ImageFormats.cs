/*
 * Lists file extensions in four groups and answers whether a file name ends with any of them.
 * IsSupportedFormat lowercases the name and tests it against every extension from ALL_EXTENSIONS.
 * All the stored entries are lowercase with a leading dot, so each comparison is a plain
 * case-sensitive suffix test.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Web;

namespace ZalreBex.Models
{
    public class ImageFormats
    {
        public static string[] BIOFORM_EXTENSIONS =
        {
            ".zvi",
            ".nd2",
        };

        public static string[] OPENSLIDES_EXTENSIONS =
        {
            ".svslide",
            ".svs",
            ".ndpi",
            ".mrxs"
        };

        public static string[] SIMPLE_IMAGE_EXTENSIONS =
        {
            ".png",
            ".jpg",
            ".jpeg",
            ".gif"
        };

        public static string[] CUSTOM_IMPORTER_EXTENSIONS =
        {
            ".czi",
            ".isyntax",
            ".scn",
            ".lif",
            ".tif",
            ".tiff",
            ".pdf"
        };
        /// <summary>
        /// Every supported extension, the simple image formats included. A new array is built on
        /// every read.
        /// </summary>
        public static string[] ALL_EXTENSIONS
        {
            get
            {
                var extensions = new System.Collections.Generic.List<string>();
                extensions.AddRange(BIOFORM_EXTENSIONS);
                extensions.AddRange(OPENSLIDES_EXTENSIONS);
                extensions.AddRange(SIMPLE_IMAGE_EXTENSIONS);
                extensions.AddRange(CUSTOM_IMPORTER_EXTENSIONS);
                return extensions.ToArray();
            }
        }

        public static bool IsSupportedFormat(string filename)
        {
            // Lowercasing lets "SLIDE.SVS" match ".svs". The filename must not be null.
            filename = filename.ToLower();
            // This is a suffix test on the whole name: "scan.ome.tif" matches ".tif", but
            // "scan.tif.bak" matches nothing.
            return ALL_EXTENSIONS.Any(c => filename.EndsWith(c));
        }
    }
}
