/*
 * Drives the project routes of the shared test server end to end: module types and their load
 * errors, the project list and its SignalR group, file mapping, the license guard on writes,
 * annotations, analysis results, archive import and legacy migration, gallery and screenshot
 * files, and training datasets. Most tests seed a project with SeedProject, which returns the
 * project id and one file id, and work in its folder through ProjectFolder. The CellCount module
 * is not licensed here, so many routes are checked for the refusal message instead of for their
 * effect. Path parameters are probed with ../ to show that nothing outside the intended folder is
 * read, listed or removed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalreBex.Helpers;
using static ZalreBex.Tests.ServerFixture;

namespace ZalreBex.Tests
{
    [Collection("server")]
    public class ProjectTests
    {
        private readonly ServerFixture _server;

        public ProjectTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void ModuleTypesListTheirErrorsAndTheViewerLoadsTheirTools()
        {
            File.WriteAllText(Path.Combine(_server.Root, "projects", "Broken.json"), "{ \"Label\": ");
            var client = _server.Client();
            var types = Read(client.GetAsync("api/Project/get_project_types").Result);
            var cellCount = types["modules"].Single(m => (string)m["name"] == "CellCount");
            Assert.Equal("Cell count", (string)cellCount["label"]);
            Assert.False(string.IsNullOrEmpty((string)cellCount["image"]));
            Assert.Contains("line 1", (string)types["loadErrors"].Single(e => (string)e["name"] == "Broken")["error"]);
            // The broken module is deleted at once so other tests on the shared server do not see
            // it.
            File.Delete(Path.Combine(_server.Root, "projects", "Broken.json"));

            var viewer = Read(client.GetAsync("api/Project/load_viewer_config?name=CellCount").Result);
            // CellCount has exactly one viewer tool, and its icon is inline SVG markup.
            var tool = viewer["tools"].Single();
            Assert.Equal("count_cells", (string)tool["name"]);
            Assert.StartsWith("<svg", (string)tool["icon"]);

            // Creation is refused with 400 and the module message, even with an empty file list.
            var create = client.PostAsync("api/Project/create", Json(new { Name = "New", ProjectType = "CellCount", Files = new string[0] })).Result;
            Assert.Equal(HttpStatusCode.BadRequest, create.StatusCode);
            Assert.Equal("The module 'CellCount' is expired or not licensed.", (string)Read(create)["error"]);
        }

        [Fact]
        public void TheListShowsMyProjectsAndItsGroupHearsStateChanges()
        {
            var (id, _) = _server.SeedProject("Listed");
            _server.Service(s =>
            {
                var db = (ZalreBex.Database.DatabaseContext)s.GetService(typeof(ZalreBex.Database.DatabaseContext));
                // default is DateTime.MinValue, an implausible change date that the list is
                // expected to replace with a current one.
                db.Projects.Single(p => p.Id == id).ChangeDateTime = default;
                return db.SaveChanges();
            });
            var client = _server.Client();
            // The current user's id names the project-list group joined below.
            var me = (string)Read(client.GetAsync("api/Project/currentUser").Result)["id"];
            // A full list repairs an implausible change date.
            var listed = Read(client.GetAsync("api/Project/list").Result)["projects"].Single(p => (Guid)p["id"] == id);
            Assert.Equal("ready", (string)listed["state"]);
            Assert.Equal(DateTime.Now.Year, ((DateTime)listed["changeDateTime"]).Year);
            // Lists are per user, so the standard user does not see the admin's project.
            Assert.DoesNotContain(Read(_server.Client(StandardUser).GetAsync("api/Project/list").Result)["projects"], p => (Guid)p["id"] == id);

            var (hub, updates) = _server.Listen("AssociateProjectList", me, "ProjectListUpdated");
            // Another user cannot join my group: the first message it hears is one sent after mine.
            var (intruder, overheard) = _server.ListenAs(StandardUser, "AssociateProjectList", me, "ProjectListUpdated", "Progress");
            // The intruder then joins a job group it is allowed to join. A Progress message for
            // that job is sent later, so it must be the first thing heard; any list update that
            // leaked to the intruder would arrive before it and fail the check.
            intruder.InvokeAsync("AssociateJob", "after-the-list").Wait();

            // Cancel takes a bare JSON id; the group first hears state cancel, then ready once
            // JobScheduler.Cancel has run.
            Assert.Equal(HttpStatusCode.OK, client.PostAsync("api/Project/cancel", Json(id)).Result.StatusCode);
            Assert.Equal("cancel", (string)Next(updates, "ProjectListUpdated")["state"]);
            JobScheduler.Cancel();
            Assert.Equal("ready", (string)Next(updates, "ProjectListUpdated")["state"]);
            hub.DisposeAsync().AsTask().Wait();
            // The webhook with progress=1 for the intruder's job produces the Progress message,
            // and TryTake waits up to 30 seconds for it.
            client.GetAsync("api/Analysis/webhook?jobId=after-the-list&progress=1").Wait();
            Assert.True(overheard.TryTake(out var first, TimeSpan.FromSeconds(30)));
            Assert.Equal("Progress", first.Kind);
            intruder.DisposeAsync().AsTask().Wait();
        }

        [Fact]
        public void OpeningAProjectFindsItsFilesAndMapsMovedOnes()
        {
            var (id, fileId) = _server.SeedProject("Opened");
            var client = _server.Client();
            var project = Read(client.GetAsync($"api/Project/get?id={id}").Result);
            Assert.Equal("Opened", (string)project["name"]);
            Assert.Equal(fileId, (Guid)project["images"][0]["id"]);
            Assert.Equal("seed/" + fileId + ".tif", (string)project["images"][0]["relativePath"]);
            Assert.True((bool)project["hasStoredAnnotations"]);
            // request answers the project's file mapping; before anything moves, every file maps
            // uniquely.
            Assert.True((bool)Read(client.GetAsync($"api/Project/request?id={id}").Result)["allUniquelyMapped"]);

            var source = (string)project["images"][0]["sourcePath"];
            // The image moves into a moved subfolder beside it, still under the storage folder.
            var moved = Path.Combine(Path.GetDirectoryName(source), "moved", Path.GetFileName(source));
            Directory.CreateDirectory(Path.GetDirectoryName(moved));
            File.Move(source, moved);
            // The moved file is found again under the storage folder.
            var request = Read(client.GetAsync($"api/Project/request?id={id}").Result);
            // request finds the file in its new place and reports it as newPath with
            // newMappingsFound set.
            Assert.Equal(moved, (string)request["fileMappings"][0]["newPath"]);
            Assert.True((bool)request["newMappingsFound"]);
            // The mapping answer is posted back unchanged; applying it with mode Update is a write
            // and meets the module refusal.
            var update = client.PostAsync("api/Project/checkFileMappings?mode=Update", new StringContent(request.ToString(), System.Text.Encoding.UTF8, "application/json")).Result;
            Assert.Equal("The module 'CellCount' is expired or not licensed.", (string)Read(update)["error"]);
        }

        [Fact]
        public void GuardedWritesAnswerTheModuleRefusal()
        {
            var (id, fileId) = _server.SeedProject("Guarded");
            var (other, _) = _server.SeedProject("Guarded too");
            var client = _server.Client();
            const string refusal = "The module 'CellCount' is expired or not licensed.";
            // Every route gets a body shaped for it, and merge gets two ids so that the refusal
            // comes from the license and not from the two-project check. All must answer 400 with
            // the module message.
            foreach (var (route, body) in new (string, object)[]
            {
                ("saveProject", new { Id = id, Name = "x" }), ("rename", new[] { id.ToString(), "x" }), ("update_comment", new[] { id.ToString(), "x" }),
                ("pending", new[] { id }), ("pending_base_roi", new[] { id }), ("timed", new[] { id }), ("duplicate", new[] { id }),
                ("merge", new[] { id, other }), ($"update_files?id={id}", new { Files = new string[0] }), ($"delete_all_annotations?projectId={id}", null),
                ("replace_annotation_layers", new { ProjectId = id, FileId = fileId, LayerIds = new[] { 1 } }), ($"export_gallery?id={id}&fileId={fileId}", null),
            })
            {
                // Json(null) is sent for routes whose ids travel in the query string.
                var response = client.PostAsync("api/Project/" + route, Json(body)).Result;
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Equal(refusal, (string)Read(response)["error"]);
            }
            // Answers that carry the refusal inside a 200, a stream route's 500, and the plain list.
            foreach (var route in new[] { "validate_module_change", "change_module", "apply_structure_mapping" })
                Assert.Equal(refusal, (string)Read(client.PostAsync("api/Project/" + route, Json(new { ProjectId = id, TargetType = "CellCount" })).Result)["error"]);
            // These routes put the refusal in an error field; their status is not checked.
            Assert.Equal(refusal, (string)Read(client.PostAsync("api/Project/merge_project_results", Json(new[] { id })).Result)["error"]);
            Assert.Equal(refusal, (string)Read(client.GetAsync($"api/Project/export_all_annotations_raw?id={id}").Result)["error"]);
            Assert.Equal(refusal, (string)Read(client.PostAsync("api/Project/export", Json(new[] { id })).Result)["error"]);
            Assert.Equal(refusal, (string)Read(client.PostAsync("api/Project/export_results", Json(new[] { id })).Result)["error"]);
            // export_config and import_config only answer 500; the import sends a .hsacfg file and
            // the target project id as multipart.
            Assert.Equal(HttpStatusCode.InternalServerError, client.GetAsync($"api/Project/export_config?id={id}").Result.StatusCode);
            var config = new MultipartFormDataContent { { new StringContent("{\"Structures\":[]}"), "file", "project.hsacfg" }, { new StringContent(id.ToString()), "projectIds" } };
            Assert.Equal(HttpStatusCode.InternalServerError, client.PostAsync("api/Project/import_config", config).Result.StatusCode);
            Assert.Equal(refusal, (string)Read(client.PostAsync("api/Project/merge/preview", Json(new[] { id, other })).Result)["error"]);
            // The raw annotations go up as a multipart file holding an empty JSON array.
            var raw = new MultipartFormDataContent { { new StringContent("[]"), "file", "annotations.json" } };
            Assert.Equal(refusal, (string)Read(client.PostAsync($"api/Project/import_all_annotations_raw?id={id}", raw).Result)["error"]);
            var geoJson = new MultipartFormDataContent { { new StringContent("{\"type\":\"FeatureCollection\",\"features\":[]}"), "files", "slide.geojson" } };
            // The GeoJSON import may put its own text before the refusal, hence EndsWith.
            Assert.EndsWith(refusal, (string)Read(client.PostAsync($"api/Project/import_all_project_annotations_geojson?id={id}", geoJson).Result)["error"]);
            // A single id fails the two-project check, whose message is answered in place of the
            // refusal.
            Assert.Equal("Select at least two projects to merge.", (string)Read(client.PostAsync("api/Project/merge", Json(new[] { id })).Result)["error"]);
            // The name is still Guarded, so saveProject and rename both left the project
            // unchanged.
            Assert.Equal("Guarded", (string)Read(client.GetAsync($"api/Project/get?id={id}").Result)["name"]);
        }

        [Fact]
        public void AJsonBodyReachesTheAnnotationImports()
        {
            var (id, _) = _server.SeedProject("Imported as JSON");
            const string refusal = "The module 'CellCount' is expired or not licensed.";
            // A plain JSON array body, not multipart, still reaches the raw import and meets the
            // refusal.
            Assert.Equal(refusal, (string)Read(_server.Client().PostAsync($"api/Project/import_all_annotations_raw?id={id}", Json(new object[0])).Result)["error"]);

            // import_annotations_by_structure lets the refusal through as a 500; called directly, it shows which.
            using var scope = _server.Factory.Services.CreateScope();
            // The controller is built from a request scope so its dependencies resolve as in a
            // real request; the scope is disposed when the test ends.
            var controller = ActivatorUtilities.CreateInstance<ZalreBex.Controllers.ProjectController>(scope.ServiceProvider);
            var admin = _server.Service(s => ((ZalreBex.Database.DatabaseContext)s.GetService(typeof(ZalreBex.Database.DatabaseContext))).Users.Single(u => u.Email == Admin).Id);
            var context = new Microsoft.AspNetCore.Http.DefaultHttpContext { RequestServices = scope.ServiceProvider };
            // The caller is identified by a Name claim holding the admin's user id.
            context.User = new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity(new[] { new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Name, admin.ToString()) }));
            context.Request.ContentType = "application/json";
            // An empty JSON array with a JSON content type is the body the route reads.
            context.Request.Body = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("[]"));
            controller.ControllerContext = new Microsoft.AspNetCore.Mvc.ControllerContext { HttpContext = context };
            // Called directly, the route throws an InvalidOperationException carrying the refusal,
            // which over HTTP is answered only as a 500.
            Assert.Equal(refusal, Assert.Throws<InvalidOperationException>(() => controller.ImportAnnotationsByStructure(id, 1).GetAwaiter().GetResult()).Message);
        }

        [Fact]
        public void AnnotationsAreQueriedCountedAndDeletedByStructure()
        {
            var (id, fileId) = _server.SeedProject("Annotated");
            var client = _server.Client();
            var inBox = (JArray)Read(client.PostAsync($"api/Project/get_annotations?id={id}&fileId={fileId}", Json(new { MinX = 0, MaxX = 5, MinY = 0, MaxY = 5, MaxResults = 0 })).Result);
            // Annotation 1 falls in the 0..5 box, and its geometry has two coordinate entries.
            Assert.Equal(2, inBox.Single(a => (int)a["Id"] == 1)["GeoJSON"]["coordinates"].Count());
            Assert.Equal(2, Read(client.GetAsync($"api/Project/get_annotations_object?id={id}&fileId={fileId}").Result)["content"].Count());

            var counts = Read(client.GetAsync($"api/Project/annotation_counts?id={id}").Result);
            // The seeded file has four annotations; the first count also writes scene_counts.json
            // into the project folder, and a second call answers the same 4.
            Assert.Equal(4, (int)counts["annotations"][fileId.ToString()]);
            Assert.True(File.Exists(Path.Combine(ProjectFolder(id), "scene_counts.json")));
            Assert.Equal(4, (int)Read(client.GetAsync($"api/Project/annotation_counts?id={id}").Result)["annotations"][fileId.ToString()]);

            var bounds = Read(client.GetAsync($"api/Project/object_polygon_bounds?id={id}&fileId={fileId}&structureId=1&polygonIndex=1").Result);
            // Polygon 1 of structure 1 spans x 3..4 and y 1..2, answered as minX, minY, maxX,
            // maxY.
            Assert.Equal(new[] { 3, 1, 4, 2 }, new[] { "minX", "minY", "maxX", "maxY" }.Select(k => (int)bounds[k]));

            // After structure 2 is deleted the count falls from 4 to 3, and the file's annotation
            // JSON keeps only the entry with Id 1.
            Assert.True((bool)Read(client.PostAsync($"api/Project/delete_annotations_by_structure?id={id}&structureId=2", null).Result)["success"]);
            Assert.Equal(3, (int)Read(client.GetAsync($"api/Project/annotation_counts?id={id}").Result)["annotations"][fileId.ToString()]);
            Assert.Equal(new[] { 1 }, JArray.Parse(File.ReadAllText(Path.Combine(ProjectFolder(id), "Annotations", fileId + ".json"))).Select(a => (int)a["Id"]));
        }

        [Fact]
        public void ResultsOfAnAnalysedProjectAreServed()
        {
            var (id, _) = _server.SeedProject("Analysed");
            // The CellCount script runs directly on the project with two more arguments and must
            // exit 0, leaving the results that the routes below serve.
            var run = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3.7", $"main.py {id} 1.0 False") { WorkingDirectory = Path.Combine(Top, "stubs", "CellCount") });
            run.WaitForExit();
            Assert.Equal(0, run.ExitCode);
            // A chart image is added by hand so that report_chart has known bytes to compare
            // against.
            File.Copy(Path.Combine(_server.Root, "projects", "CellCount.png"), Path.Combine(ProjectFolder(id), "charts", "bars.jpg"));
            var client = _server.Client();

            var report = client.GetAsync($"api/Project/report?id={id}").Result;
            // Only the prefix of the download name is fixed: number, project name and module.
            Assert.StartsWith("0001_Analysed_CellCount_", report.Content.Headers.ContentDisposition.FileName.Trim('"'));
            using (var workbook = new ClosedXML.Excel.XLWorkbook(report.Content.ReadAsStreamAsync().Result))
            {
                // Row 1 holds the headers, so the Nuclei column's value is on row 2.
                Assert.Equal("Nuclei", workbook.Worksheet(1).Cell(1, 3).GetString());
                Assert.Equal(3, workbook.Worksheet(1).Cell(2, 3).GetValue<int>());
            }
            Assert.StartsWith("0001_Analysed_CellCount_", client.GetStringAsync($"api/Project/report_name?id={id}").Result);
            // report_data carries report.xlsx as base64 under content.
            Assert.Equal(File.ReadAllBytes(Path.Combine(ProjectFolder(id), "report.xlsx")), Convert.FromBase64String((string)Read(client.GetAsync($"api/Project/report_data?id={id}").Result)["content"]));
            // report_chart paths are relative to the projects folder and start with the project
            // id.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_server.Root, "projects", "CellCount.png")), client.GetByteArrayAsync($"api/Project/report_chart?path={id}/charts/bars.jpg").Result);
            // Nothing outside the projects and reports folders is served or listed.
            Assert.NotEqual(HttpStatusCode.OK, client.GetAsync("api/Project/report_chart?path=../../appsettings.json").Result.StatusCode);
            // A path climbing out lists nothing and does not fail.
            Assert.Empty((JArray)Read(client.GetAsync("api/Project/walk_project_dir_files?path=../..").Result));
            var files = (JArray)Read(client.GetAsync($"api/Project/walk_project_dir_files?path={id}").Result);
            Assert.Contains(files, f => (string)f["path"] == $"{id}/report.xlsx");
            var charts = (JArray)Read(client.GetAsync($"api/Project/walk_project_dir_files?path={id}/charts").Result);
            // JSON chart files are listed with their text in content, which is parsed here to read
            // the first series' type.
            Assert.Equal("scatter", (string)JObject.Parse((string)charts.Single(f => (string)f["path"] == $"{id}/charts/scatter.json")["content"])["series"][0]["type"]);
        }

        [Fact]
        public void ProjectsAreDeletedWithTheirFolder()
        {
            var (id, _) = _server.SeedProject("Doomed");
            var client = _server.Client();
            // delete takes an array of ids.
            Assert.True((bool)Read(client.PostAsync("api/Project/delete", Json(new[] { id })).Result)["success"]);
            Assert.DoesNotContain(Read(client.GetAsync("api/Project/list").Result)["projects"], p => (Guid)p["id"] == id);
            Assert.False(Directory.Exists(ProjectFolder(id)));
        }

        /// <summary>Imports a project's folder and row as a .beltador archive and answers the file mapping.</summary>
        private JToken ImportArchiveOf(Guid id)
        {
            var client = _server.Client();
            // The project's record, as request answers it, becomes index.json as a one-entry
            // array.
            var project = Read(client.GetAsync($"api/Project/request?id={id}").Result)["projects"][0];
            var archive = new MemoryStream();
            // leaveOpen true keeps each MemoryStream usable after its archive is disposed;
            // disposing writes the zip's central directory, so ToArray is called only after each
            // using block ends.
            using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, true))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("index.json").Open()))
                    writer.Write(new JArray(project).ToString());
                // The project folder is zipped into an inner archive named after the project id,
                // with entry names relative to the folder so that subfolders such as Annotations
                // are kept.
                var inner = new MemoryStream();
                using (var projectZip = new ZipArchive(inner, ZipArchiveMode.Create, true))
                    foreach (var file in Directory.GetFiles(ProjectFolder(id), "*", SearchOption.AllDirectories))
                        projectZip.CreateEntryFromFile(file, Path.GetRelativePath(ProjectFolder(id), file));
                using (var entry = zip.CreateEntry(id + ".zip").Open())
                    entry.Write(inner.ToArray());
            }
            // The outer archive goes up as a multipart file with the .beltador extension.
            var form = new MultipartFormDataContent { { new ByteArrayContent(archive.ToArray()), "file", "travelling.beltador" } };
            return Read(client.PostAsync("api/Project/import", form).Result);
        }

        [Fact]
        public void AnExportedProjectIsImportedUpToTheGuard()
        {
            var (id, fileId) = _server.SeedProject("Travelling");
            var client = _server.Client();
            var mapping = ImportArchiveOf(id);
            var newId = (Guid)mapping["projects"][0]["id"];
            // The import gives the project a new id, and the copied project.json is rewritten to
            // carry it.
            Assert.NotEqual(id, newId);
            Assert.True((bool)mapping["allUniquelyMapped"]);
            Assert.Equal(newId, (Guid)JObject.Parse(File.ReadAllText(Path.Combine(ProjectFolder(newId), "project.json")))["Id"]);
            Assert.True(File.Exists(Path.Combine(ProjectFolder(newId), "Annotations", fileId + ".json")));
            // Finishing the import with mode Import is a guarded write and answers 400.
            var finish = client.PostAsync("api/Project/checkFileMappings?mode=Import", new StringContent(mapping.ToString(), System.Text.Encoding.UTF8, "application/json")).Result;
            Assert.Equal(HttpStatusCode.BadRequest, finish.StatusCode);
        }

        [Fact]
        public void ALegacyAnnotationDatabaseIsMigratedByItsStructureNames()
        {
            var (id, fileId) = _server.SeedProject("Legacy");
            // Pooling=False makes disposal really close the file, so the folder can be zipped and
            // the database later removed.
            using (var legacy = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(ProjectFolder(id), "Annotations.db")};Pooling=False"))
            {
                legacy.Open();
                var command = legacy.CreateCommand();
                // Legacy rows name their structure by numeric structID, and the Structures table
                // gives the names: 7 is Nuclei and 5 is Vessels.
                command.CommandText = "CREATE TABLE Annotations (FileId TEXT, GeoJSON TEXT, structID INTEGER); CREATE TABLE Structures (Id INTEGER, Name TEXT);"
                    + "INSERT INTO Annotations VALUES ($file, '[[[2,2],[3,2],[3,3],[2,2]]]', 7), ($file, '[[[5,5],[6,5],[6,6],[5,5]]]', 5);"
                    + "INSERT INTO Structures VALUES (3, 'Base ROI'), (7, 'Nuclei'), (5, 'Vessels');";
                // $file binds the seeded file id to both inserted rows.
                command.Parameters.AddWithValue("$file", fileId.ToString());
                command.ExecuteNonQuery();
            }
            var newId = (Guid)ImportArchiveOf(id)["projects"][0]["id"];
            var migrated = JArray.Parse(File.ReadAllText(Path.Combine(ProjectFolder(newId), "Annotations", fileId + ".json")));
            // Each annotation is reduced to its first x coordinate, or -1 when it has no
            // coordinates: an empty one comes first, then the Nuclei polygon at x 2 and the
            // Vessels polygon at x 5.
            Assert.Equal(new[] { -1, 2, 5 }, migrated.Select(a => a["GeoJSON"]["coordinates"].Any() ? (int)a["GeoJSON"]["coordinates"][0][0][0][0] : -1));
            // The legacy database file is gone from the imported folder after migration.
            Assert.False(File.Exists(Path.Combine(ProjectFolder(newId), "Annotations.db")));
        }

        [Fact]
        public void ModuleTypesAreCreatedExportedImportedAndDeleted()
        {
            var client = _server.Client();
            var json = File.ReadAllText(Path.Combine(_server.Root, "projects", "CellCount.json"));
            var png = File.ReadAllBytes(Path.Combine(_server.Root, "projects", "CellCount.png"));
            // The module type Mine is made from two uploads: the CellCount definition as JSON and
            // an image.
            client.PostAsync("api/Project/create_project_module_type_json?name=Mine", new StringContent(json, System.Text.Encoding.UTF8, "application/json")).Wait();
            client.PostAsync("api/Project/create_project_module_type_image?name=Mine", new MultipartFormDataContent { { new ByteArrayContent(png), "file", "Mine.png" } }).Wait();
            Assert.Contains(Read(client.GetAsync("api/Project/get_project_types").Result)["modules"], m => (string)m["name"] == "Mine");

            var exported = client.PostAsync("api/Project/export_project_module_types", Json(new[] { "Mine" })).Result.Content.ReadAsByteArrayAsync().Result;
            // The export is a zip holding the two files, named after the module.
            using (var zip = new ZipArchive(new MemoryStream(exported)))
                Assert.Equal(new[] { "Mine.json", "Mine.png" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
            client.PostAsync("api/Project/delete_project_module_type?name=Mine", null).Wait();
            Assert.False(File.Exists(Path.Combine(_server.Root, "projects", "Mine.json")));

            // Importing the exported zip brings Mine.json back.
            client.PostAsync("api/Project/import_project_types", new MultipartFormDataContent { { new ByteArrayContent(exported), "file", "types.zip" } }).Wait();
            Assert.True(File.Exists(Path.Combine(_server.Root, "projects", "Mine.json")));
            client.PostAsync("api/Project/delete_project_module_type?name=Mine", null).Wait();
            // A name with ../ answers 500, and the file it points at stays in place.
            Assert.Equal(HttpStatusCode.InternalServerError, client.PostAsync("api/Project/delete_project_module_type?name=../appsettings", null).Result.StatusCode);
            Assert.True(File.Exists(Path.Combine(_server.Root, "appsettings.json")));
        }

        [Fact]
        public void GalleryExportsAreDeletedInsideTheGalleryFolderOnly()
        {
            var gallery = AppSettings.Load().GalleryOutputPath;
            Directory.CreateDirectory(Path.Combine(gallery, "Old export"));
            var outside = Path.Combine(gallery, "..", "kept");
            Directory.CreateDirectory(outside);
            // The batch reports success while skipping the name that climbs out of the gallery
            // folder.
            Assert.True((bool)Read(_server.Client().PostAsync("api/Project/deleteGallery", Json(new[] { "Old export", "../kept" })).Result)["success"]);
            Assert.False(Directory.Exists(Path.Combine(gallery, "Old export")));
            Assert.True(Directory.Exists(outside));
        }

        [Fact]
        public void ScreenshotsAreNumberedInTheirFolder()
        {
            var (id, _) = _server.SeedProject("Pictured");
            var client = _server.Client();
            var png = File.ReadAllBytes(Path.Combine(_server.Root, "projects", "CellCount.png"));
            var folder = ProjectFolder(id);
            // Each save under the same file name goes into the folder's ANS subfolder with the
            // next two-digit number.
            string Save() => (string)Read(client.PostAsync($"api/Project/save_screenshot?fileName=view&folderPath={folder}", new MultipartFormDataContent { { new ByteArrayContent(png), "file", "view.png" } }).Result)["path"];
            Assert.Equal(Path.Combine(folder, "ANS", "view-01.jpg"), Save());
            Assert.Equal(Path.Combine(folder, "ANS", "view-02.jpg"), Save());
            // The stored file holds the uploaded bytes unchanged even though it is named .jpg.
            Assert.Equal(png, File.ReadAllBytes(Path.Combine(folder, "ANS", "view-02.jpg")));
        }
    
        [Fact]
        public void ATrainingDatasetIsListedServedAndDeleted()
        {
            var (id, _) = _server.SeedProject("Dataset");
            var dataset = Path.Combine(ProjectFolder(id), "dataset");
            var png = File.ReadAllBytes(Path.Combine(_server.Root, "projects", "CellCount.png"));
            // Both splits get images and labels folders, though valid stays empty.
            foreach (var split in new[] { "train", "valid" })
            {
                Directory.CreateDirectory(Path.Combine(dataset, split, "images"));
                Directory.CreateDirectory(Path.Combine(dataset, split, "labels"));
            }
            File.WriteAllBytes(Path.Combine(dataset, "train", "images", "a.png"), png);
            // a.png pairs with a.txt and b.npy with b.txt; unlabelled.png has no label and is left
            // out of the listing.
            File.WriteAllText(Path.Combine(dataset, "train", "labels", "a.txt"), "0 0.5 0.5 0.2 0.2");
            File.WriteAllText(Path.Combine(dataset, "train", "labels", "b.txt"), "1 0.5 0.5 0.2 0.2");
            File.WriteAllBytes(Path.Combine(dataset, "train", "images", "unlabelled.png"), png);
            // A 2x3 uint8 .npy image.
            var header = "{'descr': '|u1', 'fortran_order': False, 'shape': (2, 3), }".PadRight(117) + "\n";
            // The 10-byte prefix is the .npy magic, version 1.0 and a little-endian header length
            // of 118, which is the dictionary padded to 117 characters plus a newline, so the six
            // pixel bytes start at 128. Shape (2, 3) is 2 rows of 3, filled with 0 to 250.
            File.WriteAllBytes(Path.Combine(dataset, "train", "images", "b.npy"),
                new byte[] { 0x93, (byte)'N', (byte)'U', (byte)'M', (byte)'P', (byte)'Y', 1, 0, 118, 0 }.Concat(System.Text.Encoding.ASCII.GetBytes(header)).Concat(new byte[] { 0, 50, 100, 150, 200, 250 }).ToArray());
            Directory.CreateDirectory(Path.Combine(dataset, "annotations"));
            // The train split's COCO-style file gives a.png one polygon whose points include 4.
            File.WriteAllText(Path.Combine(dataset, "annotations", "instances_train2017.json"),
                "{\"images\":[{\"id\":1,\"file_name\":\"a.png\",\"width\":32,\"height\":32}],\"annotations\":[{\"id\":7,\"image_id\":1,\"category_id\":1,\"segmentation\":[[0,0,4,0,4,4]],\"bbox\":[0,0,4,4]}]}");
            var client = _server.Client();

            Assert.True((bool)Read(client.GetAsync($"api/Project/dataset_exists?projectId={id}").Result)["exists"]);
            Assert.Equal("paired", (string)Read(client.GetAsync($"api/Project/dataset_mode?projectId={id}").Result)["mode"]);
            // Only labelled images are listed, in sorted order; page 2 with page size 1 gives one
            // name.
            Assert.Equal(new[] { "a.png", "b.npy" }, Read(client.GetAsync($"api/Project/list_dataset?projectId={id}").Result)["names"].ToObject<string[]>());
            Assert.Equal(1, (int)Read(client.GetAsync($"api/Project/list_dataset?projectId={id}&page=2&pageSize=1").Result)["names"].Count());
            Assert.Equal(2, (int)Read(client.GetAsync($"api/Project/list_dataset_classes?projectId={id}").Result)["classes"][0]["count"]);
            // A test split is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, client.GetAsync($"api/Project/list_dataset?projectId={id}&split=test").Result.StatusCode);
            Assert.Equal(png, client.GetByteArrayAsync($"api/Project/dataset_file?projectId={id}&split=train&kind=image&name=a.png").Result);
            Assert.Equal("1 0.5 0.5 0.2 0.2", client.GetStringAsync($"api/Project/dataset_file?projectId={id}&split=train&kind=label&name=b.txt").Result);
            // A label name that climbs out of the dataset answers 404.
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync($"api/Project/dataset_file?projectId={id}&split=train&kind=label&name=../../../../../../appsettings.json").Result.StatusCode);

            // The .npy image is drawn by the analysis server, and by the server itself when that is down.
            var drawn = client.GetByteArrayAsync($"api/Project/dataset_file?projectId={id}&split=train&kind=image&name=b.npy").Result;
            PythonTasks.StopAll();
            var fallback = client.GetByteArrayAsync($"api/Project/dataset_file?projectId={id}&split=train&kind=image&name=b.npy").Result;
            PythonServer.StartForRestart();
            Assert.True(Eventually(AnalysisServerAnswers));
            // Both images decode as 3 by 2. The pixel at (2, 1) holds the last value, so it is at
            // least 250, and (0, 0) from 0 is darker than (1, 0) from 50.
            foreach (var image in new[] { drawn, fallback })
            {
                using var bitmap = SkiaSharp.SKBitmap.Decode(image);
                Assert.Equal((3, 2), (bitmap.Width, bitmap.Height));
                Assert.True(bitmap.GetPixel(2, 1).Red >= 250 && bitmap.GetPixel(0, 0).Red < bitmap.GetPixel(1, 0).Red);
            }

            var polygons = Read(client.GetAsync($"api/Project/dataset_annotations?projectId={id}&split=train&name=a.png").Result);
            Assert.Contains("4", polygons.ToString());
            // The batch route answers per name under items, and a.png's entry equals the single
            // answer.
            var batch = Read(client.PostAsync($"api/Project/dataset_annotations_batch?projectId={id}&split=train", Json(new[] { "a.png", "b.npy" })).Result);
            Assert.Equal(polygons.ToString(), batch["items"]["a.png"].ToString());
            // The valid split holds no annotations for a.png and answers 404.
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync($"api/Project/dataset_annotations?projectId={id}&split=valid&name=a.png").Result.StatusCode);

            // Deleting the dataset removes its whole folder.
            Assert.True((bool)Read(client.PostAsync($"api/Project/delete_dataset?projectId={id}", null).Result)["success"]);
            Assert.False(Directory.Exists(dataset));
        }
    }
}
