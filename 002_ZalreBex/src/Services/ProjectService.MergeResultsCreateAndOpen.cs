/*
 * Merges the Excel reports of several projects owned by one user into a single workbook, stacking
 * each sheet's rows under a job ID row. It also combines their scatter chart JSON into one chart
 * with merged series, a legend and distinct colours. Other methods create projects that link image
 * files per scene, load a project while moving annotations embedded in project.json into per-file
 * JSON files, and read or import those annotations for one structure. Most public methods call
 * UpdatePaths before building paths from BASE_DIR, PROJECTS_PATH or REPORTS_PATH, and database
 * lookups of a project filter on its owner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using ZalreBex.Database;
using ZalreBex.Database.Models;
using ZalreBex.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using NLog;

namespace ZalreBex.Services
{
	public partial class ProjectService : IProjectService
	{
		/// <summary>
		/// Checks write access for every id before touching the file system, then builds the merged
		/// report under REPORTS_PATH/mergedReports/&lt;guid&gt;. Ids whose report.xlsx is missing
		/// are skipped without notice, and at least two reports must remain. Returns an anonymous
		/// object that carries either an error or the folder name, which serves as the merged
		/// report id.
		/// </summary>
		public object MergeProjectResults(Guid[] projectIds, User user)
		{
			foreach (Guid projectId in projectIds)
			{
				EnsureModuleWritableForProject(projectId, user);
			}
			UpdatePaths();

			// The folder name is computed from the whole id array. If that folder already exists,
			// CreateDirectory leaves it as it is and the files written below replace the ones
			// already there.
			Guid mergedResultGuid = GenerateUniqueUUIDFromUUIDs(projectIds);
			string mergeResultsFolder = mergedResultGuid.ToString();

			string reportPath = Path.Combine(REPORTS_PATH, "mergedReports", mergeResultsFolder);
			Directory.CreateDirectory(reportPath);
			string reportFilePath = reportPath + "/report.xlsx";

			var projects = new List<Project>();

		

			foreach (Guid projectId in projectIds)
			{
				// First throws when the id does not exist or belongs to another owner, so one such
				// id aborts the whole merge before any workbook is written.
				Project project = _databaseContext.Projects.Include(c => c.ProjectFiles).First(c => c.Id == projectId && c.Owner.Id == user.Id);
				string xlsxPath = Path.Combine(PROJECTS_PATH, projectId.ToString(), "report.xlsx");
				if (File.Exists(xlsxPath))
				{
					projects.Add(project);
				}
			}

			// Reached when fewer than two of the requested projects have a report file; the
			// directory created above is left in place.
			if (projects.Count < 2)
			{
				return new { error = "Not enough projects to merge." };
			}

			using (var resultWorkbook = new XLWorkbook())
			{
				foreach (Project project in projects)
				{
					string xlsxPath = Path.Combine(PROJECTS_PATH, project.Id.ToString(), "report.xlsx");
					using (var projectWorkbook = new XLWorkbook(xlsxPath))
					{
						foreach (var projectWorksheet in projectWorkbook.Worksheets)
						{
							string worksheetName = projectWorksheet.Name;

							// The sheet name is already present from an earlier project, so the
							// rows are appended below it. Trace with last used row 10: a blank
							// separator row is inserted at 11, the job ID row at 12, and source
							// rows are copied from 13 on. RowsUsed skips empty rows, so blank rows
							// inside the source sheet are not carried over.
							if (resultWorkbook.Worksheets.TryGetWorksheet(worksheetName, out IXLWorksheet targetWorksheet))
							{
								var lastRowUsed = targetWorksheet.LastRowUsed()?.RowNumber() ?? 1;
								targetWorksheet.Row(lastRowUsed + 1).InsertRowsAbove(1);
								lastRowUsed++;
								// Add report id
								var reportIdRow = targetWorksheet.Row(lastRowUsed + 1).InsertRowsAbove(1).First();
								reportIdRow.Cell(1).Value = $"Job ID: {project.ReadableId.ToString()}";
								lastRowUsed += 2;

								foreach (var row in projectWorksheet.RowsUsed())
								{
									row.CopyTo(targetWorksheet.Row(lastRowUsed++));
								}

							}
							else
							{
								// For the first project with this sheet name, the whole sheet is
								// copied and shifted down one row so the job ID label sits in row
								// 1, cell 1.
								targetWorksheet = projectWorksheet.CopyTo(resultWorkbook, worksheetName);
								targetWorksheet.Row(1).InsertRowsAbove(1);
								targetWorksheet.Row(1).Cell(1).Value = $"Job ID: {project.ReadableId.ToString()}";

							}
						}
					}
				}
				resultWorkbook.SaveAs(reportFilePath);
				// The display name joins the ReadableIds with underscores. With more than five
				// projects, only the first two and the last two are kept around an ellipsis: seven
				// projects with ids 1 to 7 give 1_2_..._6_7, while three with ids 3, 8 and 9 give
				// 3_8_9 once the trailing underscore is cut.
				var reportName = "";
				var size = projects.Count;
				if (size > 5)
				{
					for (var i = 0; i < 2; i++)
					{
						reportName += projects[i].ReadableId.ToString() + "_";
					}
					reportName += "..._";
					for (var i = size - 2; i < size; i++)
					{
						reportName += projects[i].ReadableId.ToString() + "_";
					}
				}
				else
				{
					foreach (var project in projects)
					{
						reportName += project.ReadableId.ToString() + "_";
					}
				}
				if (reportName.EndsWith("_"))
				{
					reportName = reportName.Substring(0, reportName.Length - 1);
				}

				File.WriteAllText(reportPath + "/reportName.txt", reportName);
			}

			// Chart merging is optional: a failure is logged as a warning and the spreadsheet
			// report is still returned as created.
			try
			{
				MergeProjectCharts(projects, reportPath);
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, "Failed to merge project charts for merged report {0}", mergeResultsFolder);
			}

			return new { message = "Merged report created.", id = mergeResultsFolder };
		}

		/// <summary>
		/// Collects charts/scatter.json from each project in list order, skipping missing files,
		/// unparseable JSON and charts without a scatter series. When nothing usable remains, no
		/// charts folder is created, so the merged report then has no scatter.json.
		/// </summary>
		private void MergeProjectCharts(List<Project> projects, string outputDir)
		{
			string outputChartsDir = Path.Combine(outputDir, "charts");
			var chartsList = new List<JObject>();

			foreach (var project in projects)
			{
				string projectChartsDir = Path.Combine(PROJECTS_PATH, project.Id.ToString(), "charts");
				if (Directory.Exists(projectChartsDir))
				{
					string scatterPath = Path.Combine(projectChartsDir, "scatter.json");
					if (File.Exists(scatterPath))
					{
						try
						{
							var chart = JObject.Parse(File.ReadAllText(scatterPath));
							if (IsScatterChartOption(chart))
							{
								chartsList.Add(chart);
							}
						}
						catch (Exception ex)
						{
							Logger.Warn(ex, "Skipping invalid scatter chart for project {0}", project.Id);
						}
					}
				}
			}

			if (chartsList.Count == 0) return;

			Directory.CreateDirectory(outputChartsDir);
			var mergedChartOption = MergeScatterChartOptions(chartsList);

			File.WriteAllText(Path.Combine(outputChartsDir, "scatter.json"), mergedChartOption.ToString(Formatting.Indented));
		}

		/// <summary>
		/// True when series is a non-empty array holding at least one object whose type is scatter,
		/// compared without regard to case; other series types in the same array are allowed.
		/// </summary>
		private static bool IsScatterChartOption(JObject chart)
		{
			if (chart == null) return false;
			var series = chart["series"] as JArray;
			if (series == null || series.Count == 0) return false;
			return series.OfType<JObject>().Any(s => string.Equals(s["type"]?.ToString(), "scatter", StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// The result starts as a deep copy of the first chart, so its axes, title and other
		/// options are kept and only the series and legend data are rebuilt; the list must not be
		/// empty. Series are merged by name plus x and y axis index, so two projects' series named
		/// Control on axes 0/0 become one series whose data holds both point lists in project
		/// order.
		/// </summary>
		private static JObject MergeScatterChartOptions(List<JObject> charts)
		{
			var mergedOption = (JObject)charts[0].DeepClone();
			var seriesMap = new Dictionary<string, JObject>(StringComparer.Ordinal);
			var seriesOrder = new List<string>();

			foreach (var chart in charts)
			{
				var series = chart["series"] as JArray;
				if (series == null) continue;

				foreach (var s in series.OfType<JObject>())
				{
					string name = s["name"]?.ToString() ?? "Unknown";
					int xAxis = s["xAxisIndex"]?.Value<int>() ?? 0;
					int yAxis = s["yAxisIndex"]?.Value<int>() ?? 0;
					// The NUL separators keep keys distinct when a name ends in digits, for
					// example name A1 on x axis 0 versus name A on x axis 10, which would both
					// read A100 without them.
					string seriesKey = $"{name}\0{xAxis}\0{yAxis}";

					if (!seriesMap.TryGetValue(seriesKey, out var existing))
					{
						// The first series seen for a key is cloned, so appending points never
						// alters the input charts. A missing or non-array data field becomes an
						// empty array that later points are appended to.
						var copied = (JObject)s.DeepClone();
						if (!(copied["data"] is JArray))
						{
							copied["data"] = new JArray();
						}
						seriesMap[seriesKey] = copied;
						// Legend entries are tracked per name only, so a name used on several axes
						// appears once in the legend, in first-seen order.
						if (!seriesOrder.Any(n => string.Equals(n, name, StringComparison.Ordinal)))
						{
							seriesOrder.Add(name);
						}
					}
					else
					{
						// Later series with the same key contribute only their data points; their
						// other settings, such as symbol or colour, are ignored.
						var dataArray = existing["data"] as JArray ?? new JArray();
						existing["data"] = dataArray;
						var addData = s["data"] as JArray;
						if (addData != null)
						{
							foreach (var item in addData)
							{
								dataArray.Add(item.DeepClone());
							}
						}
					}
				}
			}

			var mergedSeries = new JArray();
			// Output order is by series name, then by x axis index; the y axis index takes no part
			// in the sort.
			foreach (var kv in seriesMap.OrderBy(kv => kv.Value["name"]?.ToString() ?? "").ThenBy(kv => kv.Value["xAxisIndex"]?.Value<int>() ?? 0))
			{
				mergedSeries.Add(kv.Value);
			}
			mergedOption["series"] = mergedSeries;

			var mergedLegend = mergedOption["legend"] as JObject;
			if (mergedLegend == null)
			{
				mergedLegend = new JObject();
				mergedOption["legend"] = mergedLegend;
			}
			mergedLegend["data"] = new JArray(seriesOrder);

			EnsureDistinctSeriesColors(mergedOption);
			return mergedOption;
		}

		/// <summary>
		/// Gives each distinct series name one colour and writes it into itemStyle.color of every
		/// series with that name, so series sharing a name across axes keep the same colour. A name
		/// keeps the colour of its first series unless that colour is empty or already taken by an
		/// earlier name, compared without regard to case.
		/// </summary>
		private static void EnsureDistinctSeriesColors(JObject chart)
		{
			if (chart == null) return;
			var series = chart["series"] as JArray;
			if (series == null || series.Count == 0) return;
			string[] palette = new[]
			{
				"#08306b", "#2171b5", "#41b6c4", "#41ab5d", "#a1d99b", "#fec44f", "#ec7014", "#8c2d04",
				"#737373", "#000000", "#6a3d9a", "#b15928", "#1f78b4", "#33a02c", "#e31a1c", "#ff7f00",
				"#cab2d6", "#fdbf6f"
			};

			var colorByLegend = new Dictionary<string, string>(StringComparer.Ordinal);
			var legendOrder = new List<string>();
			foreach (var s in series.OfType<JObject>())
			{
				string legendName = s["name"]?.ToString() ?? "Unknown";
				if (!colorByLegend.ContainsKey(legendName))
				{
					colorByLegend[legendName] = s["itemStyle"]?["color"]?.ToString() ?? "";
					legendOrder.Add(legendName);
				}
			}

			var usedColors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			int nextColorIndex = 0;
			foreach (string legendName in legendOrder)
			{
				string color = (colorByLegend[legendName] ?? "").Trim();
				string colorKey = color.ToLowerInvariant();
				bool clash = string.IsNullOrEmpty(colorKey) || usedColors.Contains(colorKey);
				if (clash)
				{
					// Palette entries are used in order and never revisited. Trace: names A and B
					// both have #2171b5 and C has none; A keeps it, B clashes and takes #08306b,
					// and C skips the used #2171b5 and takes #41b6c4. Once all eighteen entries
					// are passed, a colour is computed from the name's hash code, reduced modulo
					// 0xFFFFFF and written as six hex digits.
					while (nextColorIndex < palette.Length && usedColors.Contains(palette[nextColorIndex]))
					{
						nextColorIndex++;
					}
					color = nextColorIndex < palette.Length
						? palette[nextColorIndex++]
						: $"#{Math.Abs(legendName.GetHashCode()) % 0xFFFFFF:X6}";
					colorByLegend[legendName] = color;
				}
				usedColors.Add(color);
			}

			foreach (var s in series.OfType<JObject>())
			{
				string legendName = s["name"]?.ToString() ?? "Unknown";
				if (!colorByLegend.TryGetValue(legendName, out var color)) continue;
				var itemStyle = s["itemStyle"] as JObject;
				if (itemStyle == null)
				{
					itemStyle = new JObject();
					s["itemStyle"] = itemStyle;
				}
				itemStyle["color"] = color;
			}
		}

		/// <summary>
		/// Builds the project in memory, validates every path, then links one ProjectFile per scene
		/// of each file. No row is written before the single SaveChangesAsync at the end, which
		/// saves the project together with its new files and links.
		/// </summary>
		public async Task<Guid> CreateProject(ProjectCreationModel model, User user)
		{
			EnsureModuleWritable(model?.ProjectType);

			Project project = new Project
			{
				Id = Guid.NewGuid(),
				Name = model.Name,
				Type = model.ProjectType,
				State = "ready",
				CreationDateTime = DateTime.Now,
				ChangeDateTime = DateTime.Now,
				MetaData = JsonConvert.SerializeObject(model.MetaData, Formatting.Indented),
				Owner = user,
				ReadableId = NewReadableId(user),
				ProjectFiles = new List<ProjectFile>(),
			};
			UpdatePaths();

			foreach (var file in model.Files)
			{
				// Both forms are checked because the code below uses plain concatenation as well
				// as Path.Combine, and Path.Combine returns the second argument alone when it is
				// rooted. Every file is checked before any is processed, so one bad entry rejects
				// the whole request.
				if (!IsWithinBaseDir(BASE_DIR + file) || !IsWithinBaseDir(Path.Combine(BASE_DIR, file)))
				{
					throw new ArgumentException("Invalid file path.");
				}
			}

			foreach (var file in model.Files)
			{
				// The scene count comes from the Python service; a count of zero adds no
				// ProjectFile for that file. Only .lif files, matched without regard to case, get
				// scene names, which are indexed by scene number.
				int sizeS = await _pythonService.GetNumberOfScenes(BASE_DIR + file);

				string[] sceneNames = null;
				if (Path.GetExtension(file).ToLower() == ".lif")
				{
					sceneNames = await _pythonService.GetSceneNames(BASE_DIR + file);
				}

				string filePath = file;
				for (int s = 0; s < sizeS; s++)
				{

					// An ImageFile already registered for this path and scene is reused and only
					// linked again, so several projects can share one file row.
					ImageFile imageFile = _databaseContext.Files.FirstOrDefault(c => c.SourcePath == BASE_DIR + filePath && c.Scene == s);
					if (imageFile == null) //if file already exists --> don't add new file
					{
						// Names ending in (empty) produce a generated 1024 by 1024 blank image.
						// filePath is replaced by the returned path, so the lookup for any later
						// scene uses the path of the generated image.
						if (file.EndsWith(" (empty)"))
						{
							filePath = Utils.CreateEmptyImage(BASE_DIR, 1024, 1024);
							imageFile = new ImageFile
							{
								Id = Guid.NewGuid(),
								FileName = Path.GetFileName(file),
								SourcePath = filePath,
								ProjectFiles = new List<ProjectFile>(),
								Scene = 0, //empty image is no lif file
								SceneName = sceneNames != null ? sceneNames[s] : null,
							};
						}
						else
						{
							imageFile = new ImageFile
							{
								Id = Guid.NewGuid(),
								FileName = Path.GetFileName(filePath),
								SourcePath = Path.Combine(BASE_DIR, filePath),
								ProjectFiles = new List<ProjectFile>(),
								Scene = s,
								SceneName = sceneNames != null ? sceneNames[s] : null,
							};
						}
						_databaseContext.Files.Add(imageFile);
					}

					// Every scene gets its own link row, even when the ImageFile was reused; the
					// link points at the project object, which is added to the context after the
					// loop.
					var projectFile = new ProjectFile { Id = Guid.NewGuid(), File = imageFile, Project = project };

					_databaseContext.ProjectFiles.Add(projectFile);
				}

			}

			_databaseContext.Projects.Add(project);
			await _databaseContext.SaveChangesAsync();

			return project.Id;
		}

		/// <summary>
		/// Resolves both paths to absolute form and requires the candidate to start with the base
		/// plus a trailing separator, so /data/base2/x is not accepted for the base /data/base. The
		/// comparison is case-sensitive, and an empty BASE_DIR stands for the current directory.
		/// </summary>
		private bool IsWithinBaseDir(string path)
		{
			if (string.IsNullOrEmpty(path)) return false;
			string baseFull = Path.GetFullPath(string.IsNullOrEmpty(BASE_DIR) ? "." : BASE_DIR);
			if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				baseFull += Path.DirectorySeparatorChar;
			}
			string full = Path.GetFullPath(path);
			return full.StartsWith(baseFull, StringComparison.Ordinal);
		}

		/// <summary>
		/// Returns the owned project, a deferred no-tracking query of its files and the model read
		/// from project.json, or null as the model when that file does not exist. Before returning,
		/// it makes sure the project and Annotations folders exist and moves any annotations still
		/// embedded in project.json into separate files.
		/// </summary>
		public Tuple<Project, IQueryable<ImageFile>, ProjectModel> GetProject(Guid id, User user)
		{
			UpdatePaths();
			Project project = _databaseContext.Projects.AsNoTracking().First(c => c.Id == id && c.Owner.Id == user.Id);

			// The projection is an IQueryable that runs when enumerated: once in the loop below
			// and again each time the caller enumerates the returned value.
			var files = _databaseContext.ProjectFiles
				.Where(pf => pf.Project.Id == id)
				.Select(pf => new ImageFile
				{
					Id = pf.File.Id,
					FileName = pf.File.FileName,
					SourcePath = pf.File.SourcePath,
					Scene = pf.File.Scene,
					SceneName = pf.File.SceneName,
					State = pf.File.State,
					ProjectFiles = null, // Don't load navigation property to prevent N+1 queries
				})
				.AsNoTracking();

			// Blank images are generated again for placeholder files on every load; the returned
			// path is not used here.
			foreach (ImageFile _file in files)
			{
				if (_file.FileName.EndsWith(" (empty)"))
				{
					Utils.CreateEmptyImage(BASE_DIR, 1024, 1024);
				}
			}

			// Gallery folders are created only when the project folder itself is created here.
			if (!Directory.Exists(string.Format("{0}{1}", PROJECTS_PATH, project.Id)))
			{
				Directory.CreateDirectory(string.Format("{0}{1}", PROJECTS_PATH, project.Id));

				//Gallery Directory
				_galleryService.CreateProjectDirectories(project.Id);
			}

			if (!Directory.Exists(string.Format("{0}{1}/Annotations/", PROJECTS_PATH, project.Id)))
			{
				Directory.CreateDirectory(string.Format("{0}{1}/Annotations/", PROJECTS_PATH, project.Id));
			}

			ProjectModel projectModel = null;
			bool modelHasChanged = false;
			if (File.Exists(string.Format("{0}{1}/project.json", PROJECTS_PATH, id)))
			{
				using (StreamReader file = File.OpenText(string.Format("{0}{1}/project.json", PROJECTS_PATH, id)))
				{
					JsonSerializer serializer = new JsonSerializer();
					projectModel = (ProjectModel)serializer.Deserialize(file, typeof(ProjectModel));
				}

				for (int i = 0; i < projectModel.Files.Count(); i++)
				{
					// Each file's embedded annotations are written to Annotations/<fileId>.json,
					// replacing any file already there, and cleared in the model. project.json is
					// rewritten once afterwards if anything was moved.
					if (projectModel.Files[i].Annotations.Count() > 0) //Migrate Annotations to separated file
					{
						System.IO.File.WriteAllText(string.Format("{0}{1}/Annotations/{2}.json", PROJECTS_PATH, id, projectModel.Files[i].Id), JsonConvert.SerializeObject(projectModel.Files[i].Annotations, Newtonsoft.Json.Formatting.Indented));
						projectModel.Files[i].Annotations = new List<ProjectModel.File.Annotation>();
						modelHasChanged = true;
					}
				}
			}
			if (modelHasChanged)
			{
				// A failed rewrite is only logged, and the returned model still has its
				// annotations cleared. The next load then finds them again in the unchanged
				// project.json and moves them once more.
				try
				{
					System.IO.File.WriteAllText(string.Format("{0}{1}/project.json", PROJECTS_PATH, id), JsonConvert.SerializeObject(projectModel, Formatting.Indented));
					Logger.Debug("beltador", string.Format("{0}{1}/project.json", PROJECTS_PATH, projectModel.Id));
				}
				catch
				{
					Logger.Error("beltador", string.Format("{0}{1}/project.json", PROJECTS_PATH, projectModel.Id));
				}

			}

			return new Tuple<Project, IQueryable<ImageFile>, ProjectModel>(project, files, projectModel);
		}

		/// <summary>
		/// Gets annotations for a specific file as a JSON object.
		/// </summary>
		public object GetAnnotationsObject(Guid id, Guid fileId)
		{
			UpdatePaths();

			object file = new object();
			if (File.Exists(string.Format("{0}{1}/project.json", PROJECTS_PATH, id)))
			{
				string annotationFilePath = string.Format("{0}{1}/Annotations/{2}.json", PROJECTS_PATH, id, fileId);

				try
				{
					if (System.IO.File.Exists(annotationFilePath))
					{
						string json = System.IO.File.ReadAllText(annotationFilePath);
						file = JsonConvert.DeserializeObject<object>(json);
						if (file == null)
							file = new object();
					}
				}
				catch
				{
					Console.WriteLine("Error fetching annotation objects");
				}
			}
			return file;
		}

		public Stream ExportAnnotationsByStructure(Guid projectId, int structureId, User user)
		{
			// The structure id is passed to CreateAnnotationExport as its third argument.
			return CreateAnnotationExport(projectId, user, structureId);
		}

		/// <summary>
		/// Replaces, file by file, the annotations that belong to one structure with those from the
		/// payload, and leaves the annotations of other structures untouched. After the write
		/// check, every failure, including a missing or foreign project and malformed payload JSON,
		/// ends in the outer catch and comes back as an unsuccessful result with the exception
		/// message.
		/// </summary>
		public AnnotationImportResult ImportAnnotationsByStructure(Guid projectId, int structureId, string jsonPayload, User user)
		{
			EnsureModuleWritableForProject(projectId, user);
			UpdatePaths();

			try
			{
				// Load current project model and file list from disk
				var (_, _, projectModel) = GetProject(projectId, user);

				if (projectModel == null || projectModel.Files == null || projectModel.Files.Count == 0)
				{
					return new AnnotationImportResult
					{
						Success = false,
						Error = "Please save the project before importing annotations for all files.",
						ErrorCode = "ProjectNotSaved"
					};
				}

				// Determine the expected local structure index (list index) for this structure id, if it exists in project structures
				int expectedStructIndex = -1;
				// This is the structure's position in the project's structure list, or -1 when the
				// id is not listed. A value of -1 turns off the forced annotation ids and the
				// index fallback when existing annotations are matched.
				try
				{
					if (projectModel?.Structures != null)
					{
						expectedStructIndex = projectModel.Structures.FindIndex(s => s.Id == structureId);
					}
				}
				catch {}

				// Deserialize the incoming payload into a dictionary of fileKey -> JArray of annotations
				var incoming = JsonConvert.DeserializeObject<Dictionary<string, JArray>>(jsonPayload);
				if (incoming == null)
				{
					return new AnnotationImportResult
					{
						Success = false,
						Error = "Import payload is empty.",
						ErrorCode = "EmptyPayload"
					};
				}

				foreach (var file in projectModel.Files)
				{
					// Payload keys are the file name plus a one-based scene number, so scan.lif at
					// scene 0 is scan.lif_S1. Files with no key keep their annotations, and keys
					// that match no file are ignored.
					string key = string.Format("{0}_S{1}", file.FileName, file.Scene + 1);
					if (incoming.ContainsKey(key))
					{
						string annotationFilePath = string.Format("{0}{1}/Annotations/{2}.json", PROJECTS_PATH, projectId, file.Id);

						List<ProjectModel.File.Annotation> existing = new List<ProjectModel.File.Annotation>();
						if (File.Exists(annotationFilePath))
						{
							string json = File.ReadAllText(annotationFilePath);
							existing = JsonConvert.DeserializeObject<List<ProjectModel.File.Annotation>>(json) ?? new List<ProjectModel.File.Annotation>();
						}
						// Keep everything except annotations that match the same structure (supports both structID and structureId entries)
						int expectedStructId = structureId;
						int expectedStructIndexLocal = expectedStructIndex;
						// Existing annotations of this structure are dropped and the new ones
						// appended. Entries from the GeoJSON branch carry structID, so a repeated
						// import replaces them instead of adding duplicates.
						var filtered = existing.Where(a => !AnnotationMatchesStructure(a, expectedStructId, expectedStructIndexLocal >= 0 ? expectedStructIndexLocal : null)).ToList();

						var arr = incoming[key] ?? new JArray();
						var newOnes = new List<ProjectModel.File.Annotation>();
						foreach (var tok in arr)
						{
							// Tokens that are objects with a GeoJSON field are taken as full
							// annotations; anything else goes to BuildAnnotationFromCoordinates.
							// An object that fails to deserialize is dropped without notice.
							if (tok.Type == JTokenType.Object && tok["GeoJSON"] != null)
							{
								try
								{
									var anno = tok.ToObject<ProjectModel.File.Annotation>();
									// Force local structure id index so client computes the right color
									if (expectedStructIndex >= 0)
									{
										anno.Id = expectedStructIndex;
									}
									// Ensure root structID matches exported global id
									if (anno.GeoJSON != null)
									{
										// structID is set to the requested global id and
										// structureId is built again from the coordinates, so
										// AnnotationMatchesStructure finds these entries on the
										// next import.
										anno.GeoJSON["structID"] = structureId;
										// Ensure structureId array also contains the exported global structure id so client grouping matches
										var coordsTok = anno.GeoJSON["coordinates"];
										if (coordsTok != null)
										{
											anno.GeoJSON["structureId"] = BuildStructureIdArray(coordsTok, expectedStructId);
										}
									}
									newOnes.Add(anno);
								}
								catch { }
							}
							else
							{
								// Build an annotation from coordinates and force structure id
								var anno = BuildAnnotationFromCoordinates(tok, expectedStructId);
								if (anno != null && expectedStructIndex >= 0)
								{
									anno.Id = expectedStructIndex;
								}
								if (anno != null) newOnes.Add(anno);
							}
						}

						filtered.AddRange(newOnes);
						File.WriteAllText(annotationFilePath, JsonConvert.SerializeObject(filtered));
					}
				}

				return new AnnotationImportResult { Success = true };
			}
			catch (Exception ex)
			{
				Logger.Error<Exception>("Error importing annotations by structure", ex);
				return new AnnotationImportResult
				{
					Success = false,
					Error = ex.Message
				};
			}
		}

		/// <summary>
		/// Checks in order: a structID readable as an integer decides alone, even if structureId
		/// would match. Otherwise, any integer in the flattened structureId value that equals the
		/// id counts. Failing that, when an index is given, an annotation Id equal to it counts.
		/// Any exception counts as no match, so that annotation is kept.
		/// </summary>
		private static bool AnnotationMatchesStructure(ProjectModel.File.Annotation annotation, int expectedStructId, int? expectedStructIndex = null)
		{
			try
			{
				if (annotation == null || annotation.GeoJSON == null) return false;
				var structTok = annotation.GeoJSON["structID"];
				if (structTok != null && TryReadInt(structTok, out var val))
				{
					return val == expectedStructId;
				}
				var structureIdTok = annotation.GeoJSON["structureId"];
				if (structureIdTok != null)
				{
					foreach (var idVal in FlattenInts(structureIdTok))
					{
						if (idVal == expectedStructId) return true;
					}
				}
				// Fallback: match by local structure index when structID missing
				if (expectedStructIndex.HasValue && annotation.Id == expectedStructIndex.Value)
				{
					return true;
				}
			}
			catch {}
			return false;
		}
	}
}
