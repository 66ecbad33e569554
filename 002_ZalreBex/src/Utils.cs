/*
 * Static helpers for reading version and link-time data from the entry assembly, copying a
 * directory tree, creating a white placeholder image once per directory and running a function
 * with an exception fallback.
 */
using SkiaSharp;
using System;
using System.IO;
using System.Linq;
using System.Reflection;


namespace ZalreBex
{
    public class Utils
    {
        /// <summary>
        /// LlmServer passes this value to its sidecar as BELTADOR_KIT_VERSION.
        /// </summary>
        public static string GetAssemblyVersion()
        {
            return Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
        }
        public static DateTime GetLinkerTime(TimeZoneInfo target = null)
        {

            var filePath = Assembly.GetEntryAssembly().Location;

            var buffer = new byte[2048];

            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                stream.Read(buffer, 0, 2048);

            // Reads the first 2048 bytes of the entry assembly and takes the 32-bit value at byte
            // 60 as an offset. The 32-bit value 8 bytes past that offset is read as seconds since
            // 1970 UTC. An offset that puts this value outside the buffer throws.
            var offset = BitConverter.ToInt32(buffer, 60);
            var secondsSince1970 = BitConverter.ToInt32(buffer, offset + 8);
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var linkTimeUtc = epoch.AddSeconds(secondsSince1970);
            // A null target converts the time to the machine's local time zone.
            var tz = target ?? TimeZoneInfo.Local;

            return TimeZoneInfo.ConvertTimeFromUtc(linkTimeUtc, tz);
        }
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs = true)
        {
            var dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }

            DirectoryInfo[] dirs = dir.GetDirectories();

            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            var files = dir.GetFiles();
            foreach (var file in files)
            {
                var destPath = Path.Combine(destDirName, file.Name);
                // Overwrite is off, so a file already at the destination throws and stops the copy
                // partway through.
                file.CopyTo(destPath, false);
            }

            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    var destPath = Path.Combine(destDirName, subdir.Name);
                    // Recurses with the same flag, so the whole tree under the source is copied
                    // when copySubDirs is true.
                    DirectoryCopy(subdir.FullName, destPath, copySubDirs);
                }
            }
        }

        public static string CreateEmptyImage(string baseDir, int width = 1024, int height = 1024)
        {
            if (!Directory.Exists(baseDir))
            {
                throw new DirectoryNotFoundException("Could not find slide base directory: " + baseDir);
            }

            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException($"Width and height must be > 0, received width={width}, height={height}");
            }

            // Plain concatenation, so baseDir must end with a separator. For example, slides/
            // gives slides/empty_file.png, while slides gives slidesempty_file.png in the parent
            // directory.
            var imagePath = $@"{baseDir}empty_file.png";

            // An existing file is returned whatever width and height were asked for.
            if (File.Exists(imagePath))
            {
                return imagePath;
            }

            using (var surface = SKSurface.Create(new SKImageInfo(width, height)))
            {
                using var bmp = new SKBitmap(width, height, SKColorType.Rgb888x, SKAlphaType.Premul);
                surface.Canvas.Clear(SKColors.White);
                surface.Canvas.Flush();

                using var img = surface.Snapshot();
                using var data = img.Encode();
                File.WriteAllBytes(imagePath, data.ToArray());

                return imagePath;
            }
        }

        public static T TryGetResult<T>(Func<T> func, Func<Exception, T> errorHandler)
        {
            try
            {
                return func.Invoke();
            }
            catch (Exception ex)
            {
                // Any exception from func is passed to errorHandler, whose return value becomes
                // the result; an exception thrown by the handler itself propagates.
                return errorHandler.Invoke(ex);
            }
        }
    }
}
