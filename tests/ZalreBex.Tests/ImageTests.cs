/*
 * Exercises the image side of the server: browsing storage, thumbnails, viewer metadata, tiles and
 * attachments, import errors sent both over the hub and in the response, the Python import's
 * folder layout and the scheduled folder importer. Test images are tiny TIFFs built in memory by
 * Tiff and written under the storage folder by Storage. Each test requests a thumbnail before
 * looking up the image's Files row by SourcePath, and that row's id is what the rendering routes
 * take.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalreBex.Database;
using ZalreBex.Helpers;
using ZalreBex.Services;
using static ZalreBex.Tests.ServerFixture;

namespace ZalreBex.Tests
{
    [Collection("server")]
    public class ImageTests
    {
        private readonly ServerFixture _server;

        public ImageTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>An uncompressed 8-bit grey TIFF of the given size.</summary>
        public static byte[] Tiff(ushort width, ushort height)
        {
            // The 8-byte little-endian header ends with offset 8, where one directory of eight
            // entries starts. Each entry is tag, type, a count of 1 and the value, 2+2+4+4 = 12
            // bytes, so the pixels begin at 8 + 2 + 8*12 + 4 = 110, the value given in the 273
            // entry.
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(new byte[] { 0x49, 0x49, 42, 0 });
            w.Write(8);
            // The 279 entry holds width*height because each pixel is one byte; for Tiff(5, 3) that
            // is 15 bytes after offset 110, or 125 bytes in all.
            var tags = new (ushort Tag, ushort Type, uint Value)[] { (256, 3, width), (257, 3, height), (258, 3, 8), (259, 3, 1), (262, 3, 1), (273, 4, 8 + 2 + 8 * 12 + 4), (277, 3, 1), (279, 4, (uint)(width * height)) };
            w.Write((ushort)tags.Length);
            foreach (var (tag, type, value) in tags)
            {
                w.Write(tag);
                w.Write(type);
                w.Write(1);
                w.Write(value);
            }
            // A zero next-directory offset ends the directory chain just before the pixels.
            w.Write(0);
            w.Write(Enumerable.Repeat((byte)128, width * height).ToArray());
            return stream.ToArray();
        }

        private string Storage(string relative, byte[] content)
        {
            // Missing folders are created, and the full path is returned because Files rows are
            // matched on exactly this SourcePath.
            var path = Path.Combine(AppSettings.Load().StoragePath, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return path;
        }

        [Fact]
        public void BrowsingListsReadableImagesAndShowsTheirThumbnails()
        {
            var tiff = Tiff(5, 3);
            var path = Storage("browse/slide.tif", tiff);
            Storage("browse/notes.txt", new byte[] { 1 });
            // A PNG is copied from the module image so that a second readable format is present.
            Storage("browse/photo.png", File.ReadAllBytes(Path.Combine(_server.Root, "projects", "CellCount.png")));
            var client = _server.Client();

            Assert.Contains("tif", Read(client.GetAsync("api/About/supported_image_formats").Result).ToObject<string[]>());
            var listing = (JArray)Read(client.GetAsync("api/Project/walk_dir?path=browse").Result);
            // notes.txt is left out, and paths come back relative to the storage folder with
            // forward slashes.
            Assert.Equal(new[] { "browse/photo.png", "browse/slide.tif" }, listing.Select(e => (string)e["path"]).OrderBy(p => p));
            Assert.False((bool)listing[0]["imported"]);

            Assert.Equal(tiff, client.GetByteArrayAsync("api/Project/image_thumbnail?path=browse/slide.tif").Result);
            // Only images under the storage folder are browsed.
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("api/Project/image_thumbnail?path=../appsettings.json").Result.StatusCode);
            var id = _server.Service(s => ((DatabaseContext)s.GetService(typeof(DatabaseContext))).Files.Single(f => f.SourcePath == path).Id);
            Assert.Equal(tiff, client.GetByteArrayAsync($"api/rendering/render_thumbnail?id={id}").Result);
            // An image that has only been browsed is not yet reported as cached.
            Assert.Empty((JArray)Read(client.PostAsync("api/rendering/cached_thumbnails", Json(new[] { id.ToString() })).Result));
        }

        [Fact]
        public void ViewingAnImageReadsItsSizeAndServesItsTileAndLabel()
        {
            var tiff = Tiff(7, 4);
            var path = Storage("view/slide.tif", tiff);
            var client = _server.Client();
            // This request must come first: the Single lookup on the next line throws unless a
            // Files row for this path exists.
            client.GetAsync("api/Project/image_thumbnail?path=view/slide.tif").Wait();
            var id = _server.Service(s => ((DatabaseContext)s.GetService(typeof(DatabaseContext))).Files.Single(f => f.SourcePath == path).Id);

            // sizeX and sizeY come from the TIFF's own dimensions, 7 by 4.
            var meta = Read(client.GetAsync($"api/rendering/load_image?id={id}&jobId=job").Result);
            Assert.Equal(7, (int)meta["sizeX"]);
            Assert.Equal(4, (int)meta["sizeY"]);
            Assert.Equal(tiff, client.GetByteArrayAsync($"api/rendering/render_region?id={id}&page=0&level=0&x=0&y=0").Result);
            Assert.Equal(tiff, client.GetByteArrayAsync($"api/rendering/render_slide_attachment?id={id}&attachmentType=label").Result);
            Assert.Equal(tiff, client.GetByteArrayAsync("api/rendering/render_original_image?sourcePath=" + Uri.EscapeDataString(path)).Result);
            // Files outside the storage folder and the image's own folder are not served.
            Assert.NotEqual(HttpStatusCode.OK, client.GetAsync("api/rendering/render_original_image?sourcePath=" + Uri.EscapeDataString(Path.Combine(_server.Root, "appsettings.json"))).Result.StatusCode);
            // A file placed in TempPath gives an attachment type that climbs with ../ something to
            // find, so the 404 shows the climb is refused rather than the target missing.
            File.WriteAllBytes(Path.Combine(AppSettings.Load().TempPath, "outside.jpg"), tiff);
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync($"api/rendering/render_slide_attachment?id={id}&attachmentType=../../outside").Result.StatusCode);
            // is_running answers the plain text true, and scan lists no scanners.
            Assert.Equal("true", client.GetStringAsync("api/rendering/is_running").Result);
            Assert.Empty((JArray)JObject.Parse(client.GetStringAsync("api/rendering/scan").Result)["Scanners"]);
        }

        [Fact]
        public void AnUnreadableImageAnswersTheImportError()
        {
            // Three bytes under an .nd2 name give a file that cannot be read as an image.
            var path = Storage("view/broken.nd2", new byte[] { 1, 2, 3 });
            var client = _server.Client();
            client.GetAsync("api/Project/image_thumbnail?path=view/broken.nd2").Wait();
            var id = _server.Service(s => ((DatabaseContext)s.GetService(typeof(DatabaseContext))).Files.Single(f => f.SourcePath == path).Id);
            // The listener joins the job's group before load_image runs, so the Error sent during
            // that request is not missed.
            var (hub, messages) = _server.Listen("AssociateJob", "broken-job", "Error");
            var response = client.GetAsync($"api/rendering/load_image?id={id}&jobId=broken-job").Result;
            Assert.Contains("Unsupported image format: broken.nd2", (string)Next(messages, "Error"));
            hub.DisposeAsync().AsTask().Wait();
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("Unsupported image format: broken.nd2", (string)Read(response)["error"]);
            // The failed import leaves no IMPORTED marker in the id's folder under TempPath.
            Assert.False(File.Exists(Path.Combine(AppSettings.Load().TempPath, "files", id.ToString(), "IMPORTED")));
        }

        [Fact]
        public void TheImportProcessAndTheFolderImporterLayOutTheViewerFiles()
        {
            var settings = AppSettings.Load();
            var path = Storage("watched/new.tif", Tiff(3, 3));
            var id = Guid.NewGuid();
            // ImportImage is called directly with a fresh id that has no Files row.
            new PythonService(settings).ImportImage(id, path).Wait();
            var folder = Path.Combine(settings.TempPath, "files", id.ToString());
            // The second argument to Assert.True names the missing file in a failure message.
            foreach (var name in new[] { "IMPORTED", "thumbnail.jpg", "label.jpg", "region/0_0_0_0.jpg", "region_raw/0_0_0_0.jpg" })
                Assert.True(File.Exists(Path.Combine(folder, name)), name);
            // Of the two ids asked about, only the imported one comes back as cached.
            Assert.Equal(new[] { id.ToString() }, Read(_server.Client().PostAsync("api/rendering/cached_thumbnails", Json(new[] { id.ToString(), Guid.NewGuid().ToString() })).Result).ToObject<string[]>());

            // A window from 00:00 to 23:59:59 lets Run import at any time of day, and watched is
            // the folder the file was stored in.
            _server.Client().PostAsync("api/Admin/importsettings", Json(new { ImporterStart = "00:00", ImporterEnd = "23:59:59", ImporterFolders = "watched", ImporterNewerThan = "2000-01-01" })).Wait();
            ImportScheduler.Run().Wait();
            Guid imported = default;
            // The import can finish after Run returns, so this polls up to 200 times at 50 ms,
            // about 10 seconds, and counts a row only once its IMPORTED marker exists.
            for (var attempt = 0; attempt < 200 && imported == default; attempt++)
            {
                System.Threading.Thread.Sleep(50);
                imported = _server.Service(s => ((DatabaseContext)s.GetService(typeof(DatabaseContext))).Files.Where(f => f.SourcePath == path).Select(f => f.Id).FirstOrDefault());
                if (imported != default && !File.Exists(Path.Combine(settings.TempPath, "files", imported.ToString(), "IMPORTED")))
                    imported = default;
            }
            Assert.NotEqual(default, imported);

            // A setting it cannot read fails the run's task, which the scheduler catches.
            _server.Client().PostAsync("api/Admin/importsettings", Json(new { ImporterStart = "00:00", ImporterEnd = "23:59:59", ImporterFolders = "watched", ImporterNewerThan = "not a date" })).Wait();
            // An unparsable ImporterNewerThan surfaces as a FormatException from Run's task.
            Assert.ThrowsAsync<FormatException>(ImportScheduler.Run).Wait();
            // Resetting the importer with no folders stops later runs on the shared server from
            // picking up watched again.
            _server.Client().PostAsync("api/Admin/importsettings", Json(new { ImporterStart = "00:00", ImporterEnd = "23:59", ImporterFolders = "" })).Wait();
        }

        [Fact]
        public void AnImportWhoseScriptWritesMuchToStderrEnds()
        {
            // A file name this long makes the import script fail with a message longer than a pipe holds.
            var name = Path.Combine(AppSettings.Load().StoragePath, new string('x', 100000) + ".tif");
            var service = new PythonService(AppSettings.Load());
            // The three import entry points run at once with the same over-long name; the test
            // passes only if all of them return instead of hanging.
            var imports = System.Threading.Tasks.Task.WhenAll(
                System.Threading.Tasks.Task.Run(() => service.ImportImage(Guid.NewGuid(), name)),
                System.Threading.Tasks.Task.Run(() => service.ImportMultiImage(new[] { Guid.NewGuid() }, new[] { name }, new[] { 0 })),
                System.Threading.Tasks.Task.Run(() => service.ImportImageMultiThread(Guid.NewGuid(), name)));
            Assert.True(Eventually(() => imports.IsCompleted));
        }
    
        [Fact]
        public void ReloadingPythonSettingsIsForLocalCallersAndReachesTheAnalysisServer()
        {
            // The anonymous client is accepted as local, and the reloaded settings it gets back
            // carry the configured TempPath.
            var local = Read(_server.Anonymous().PostAsync("api/About/reload_python_settings", null).Result);
            Assert.Equal(AppSettings.Load().TempPath, (string)local["TempPath"]);
            Assert.IsType<Microsoft.AspNetCore.Mvc.ForbidResult>(_server.CallFromAnotherMachine<ZalreBex.Controllers.AboutController>(c => c.ReloadPythonSettings().Result));
            // The Host header is the caller's to choose, so naming this machine there proves nothing.
            Assert.IsType<Microsoft.AspNetCore.Mvc.ForbidResult>(_server.CallFromAnotherMachine<ZalreBex.Controllers.AboutController>(c =>
            {
                c.Request.Host = new Microsoft.AspNetCore.Http.HostString("localhost");
                return c.ReloadPythonSettings().Result;
            }));
            // The call is checked by its trace: the log file with the greatest name in logs_python
            // must record the POST.
            Assert.Equal(HttpStatusCode.OK, _server.Client().PostAsync("api/Project/init_python_modules", null).Result.StatusCode);
            Assert.Contains("POST /api/v1/init_python_modules", File.ReadAllText(Directory.GetFiles(Path.Combine(_server.Root, "logs_python")).Max()));
        }
    }
}
