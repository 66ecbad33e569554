/*
 * Persists project data under a per-project folder: one JSON list of annotations per file in an
 * Annotations subfolder, the project model in project.json, and a scene_counts.json sidecar
 * holding per-file annotation and comment counts keyed by file id. Annotation writers save the
 * file list first and then update that file's entry in the sidecar; project saves rewrite the
 * sidecar's comment map. In this code only SaveSceneCountsFromAnnotationCounts can create the
 * sidecar, and every other update does nothing while it is absent. Readers accept older layouts
 * that use "counts", "commentCounts" or a flat count map. Module type files and screenshots are
 * written only after a check that their path stays inside the target folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ClosedXML.Excel;
using ZalreBex.Database;
using ZalreBex.Database.Models;
using ZalreBex.Helpers;
using ZalreBex.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace ZalreBex.Services
{
	public partial class ProjectService : IProjectService
	{
		/// <summary>
		/// Wraps a raw coordinates token in an annotation whose GeoJSON is a MultiPolygon tagged
		/// with structId, with Id 0 and zero intensity. A null token makes DeepClone throw, so the
		/// result is then null.
		/// </summary>
		private static ZalreBex.Models.ProjectModel.File.Annotation BuildAnnotationFromCoordinates(
			JToken coordsToken,
			int structId)
		{
			try
			{
				var geo = new JObject
				{
					["structID"] = structId,
					["type"] = "MultiPolygon",
					["coordinates"] = coordsToken.DeepClone(),
					["withHoles"] = true,
					["structureId"] = BuildStructureIdArray(coordsToken, structId),
				};

				return new ZalreBex.Models.ProjectModel.File.Annotation
				{
					Id = 0,
					GeoJSON = geo,
					GeoJSONArray = null,
					Intensity = 0f,
				};
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Adds one [structId] entry per outer polygon, so three polygons with structId 7 give
		/// [[7],[7],[7]]. A token that is not an array gives [[7]], and an empty array gives [].
		/// </summary>
		private static JArray BuildStructureIdArray(JToken coordsToken, int structId)
		{
			var structureIds = new JArray();

			if (coordsToken is JArray outerPolygons)
			{
				foreach (var polygon in outerPolygons)
				{
					var polygonIds = new JArray();
					polygonIds.Add(structId);
					structureIds.Add(polygonIds);
				}
			}
			else
			{
				structureIds.Add(new JArray(structId));
			}

			return structureIds;
		}

		/// <summary>
		/// Lazy depth-first walk that yields every integer leaf in document order. Numeric strings
		/// are parsed, while floats, objects, nulls and non-numeric strings are skipped, so
		/// [[1,"2"],[3.5,["4"]]] yields 1, 2, 4.
		/// </summary>
		private static System.Collections.Generic.IEnumerable<int> FlattenInts(JToken token)
		{
			if (token == null) yield break;
			if (token.Type == JTokenType.Integer)
			{
				yield return token.Value<int>();
				yield break;
			}
			if (token.Type == JTokenType.String)
			{
				// sometimes the coordinate values can appear as string
				if (int.TryParse(token.Value<string>(), out var i))
				{
					yield return i;
				}
				yield break;
			}
			if (token is JArray arr)
			{
				foreach (var child in arr)
				{
					foreach (var val in FlattenInts(child))
					{
						yield return val;
					}
				}
			}
		}

		/// <summary>
		/// Applies the integer-or-numeric-string rule of FlattenInts to a single token. value is 0
		/// whenever false is returned, which covers arrays, floats and any swallowed conversion
		/// exception.
		/// </summary>
		private static bool TryReadInt(JToken token, out int value)
		{
			value = 0;
			try
			{
				if (token == null) return false;
				if (token.Type == JTokenType.Integer)
				{
					value = token.Value<int>();
					return true;
				}
				if (token.Type == JTokenType.String)
				{
					return int.TryParse(token.Value<string>(), out value);
				}
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Saves the project and its annotations using Newtonsoft Json
		/// </summary>
		/// <param name="model"></param>
		/// <param name="user"></param>
		/// <returns></returns>
		public bool SaveProject(ProjectModel model, ZalreBex.Database.Models.User user)
		{
			// Runs before any disk access, and UpdatePaths runs before PROJECTS_PATH is read. A
			// failure on one file is logged and turns the result false, but the remaining files
			// and project.json are still attempted.
			EnsureModuleWritableForProject(model.Id, user);
			UpdatePaths();

			bool saveSuccess = true;

			if (!Directory.Exists($"{PROJECTS_PATH}{model.Id}/Annotations"))
			{
				Directory.CreateDirectory($"{PROJECTS_PATH}{model.Id}/Annotations");
			}

			for (int i = 0; i < model.Files.Count(); i++)
			{
				if (model.Files[i].Annotations == null)
				{
					model.Files[i].Annotations = new List<ProjectModel.File.Annotation>();
				}

				var annotationPath = $"{PROJECTS_PATH}{model.Id}/Annotations/{model.Files[i].Id}.json";
				// An empty list is written only when no stored file exists yet. A file whose
				// incoming list is empty therefore never overwrites annotations already on disk.
				if (model.Files[i].Annotations.Count() > 0 || !File.Exists(annotationPath))
				{

					try
					{
						File.WriteAllText($"{PROJECTS_PATH}{model.Id}/Annotations/{model.Files[i].Id}.json",
							JsonConvert.SerializeObject(model.Files[i].Annotations));
						Logger.Debug("beltador", $"{PROJECTS_PATH}{model.Id}/Annotations/{i}.json");
						// Emptying the list after a successful write keeps the annotations out of
						// the project.json serialized below. If the write failed, the list stays
						// on the model and is serialized with it.
						model.Files[i].Annotations = new List<ProjectModel.File.Annotation>();
					}
					catch (Exception e)
					{
						saveSuccess = false;
						Logger.Error(e, $"Error Saving Project: {model.Name} - ({model.Id.ToString()})");
					}
				}
			}

			if (!model.OnlyAnnotations)
			{
				// Runs before project.json is serialized, so any change it makes to model is
				// saved.
				ApplyModuleTemplateOnSave(model, model.Id);

				try
				{
					File.WriteAllText($"{PROJECTS_PATH}{model.Id}/project.json", JsonConvert.SerializeObject(model, Formatting.Indented));
					Logger.Debug("beltador", $"{PROJECTS_PATH}{model.Id}/project.json");
					// Comment counts are refreshed only after project.json was written. The call
					// does nothing when scene_counts.json does not exist.
					UpdateSceneCountComments(model.Id, model);
				}
				catch (Exception e)
				{
					saveSuccess = false;
					Logger.Error(e, $"Error Saving Project: {model.Name} - ({model.Id.ToString()})");
				}
				// The date update runs even if writing project.json failed. It uses its own
				// short-lived context, and the owner is notified only when one is loaded.
				using (DatabaseContext _context = DatabaseContext.Create())
				{
					var project = _context.Projects
							.Include(c => c.ProjectFiles)
							.Include(c => c.Owner)
							.FirstOrDefault(c => c.Id == model.Id);
					if (project != null)
					{
						project.ChangeDateTime = ProjectChangeDateHelper.ForUserSave(_context, project.Id, project.Owner?.Id);
						_context.SaveChanges();
						if (project.Owner != null)
						{
							ProjectListNotifier.NotifyUpdated(project.Owner.Id, project);
						}
					}
				}
			}
			return saveSuccess;
		}

		/// <summary>
		/// Used on the web
		/// </summary>
		/// <param name="projectId"></param>
		/// <param name="fileId"></param>
		/// <param name="files"></param>
		/// <param name="user"></param>
		/// <returns></returns>
		public bool SaveAnnotations(Guid projectId, Guid fileId, List<ProjectModel.File> files, ZalreBex.Database.Models.User user)
		{
			// Merges incoming lists with the stored ones position by position. For fileId, the
			// file open in the session, every incoming annotation wins. For other files, an
			// incoming annotation wins only when its coordinates are non-empty; otherwise the
			// stored entry at the same index is kept. A file is rewritten only if at least one
			// entry won.
			EnsureModuleWritableForProject(projectId, user);
			UpdatePaths();
			bool saveSuccess = true;

			if (!Directory.Exists($"{PROJECTS_PATH}{projectId}/Annotations"))
			{
				Directory.CreateDirectory($"{PROJECTS_PATH}{projectId}/Annotations");
			}

			for (int i = 0; i < files.Count; i++)
			{
				var annotationPath = $"{PROJECTS_PATH}{projectId}/Annotations/{files[i].Id}.json";
				if (files[i].Annotations == null)
				{
					files[i].Annotations = new List<ProjectModel.File.Annotation>();
				}
				if (files[i].Annotations.Count > 0 || !File.Exists(annotationPath))
				{
					try
					{
						List<ProjectModel.File.Annotation> existingAnnotations = new List<ProjectModel.File.Annotation>();
						List<ProjectModel.File.Annotation> resultAnnotations = new List<ProjectModel.File.Annotation>();
						if (File.Exists(annotationPath))
						{
							var fileInfo = new FileInfo(annotationPath);
							// Stored files over 10,000,000 bytes are neither read nor rewritten
							// unless they belong to the session file.
							if (fileInfo.Length > 10000000 && fileId != files[i].Id)
							{
								continue;
							}
							var txt = File.ReadAllText(annotationPath);

							existingAnnotations = JsonConvert.DeserializeObject<List<ProjectModel.File.Annotation>>(txt);
						}

						bool changed = false;
						for (int j = 0; j < files[i].Annotations.Count; j++)
						{
							bool hasChanged = false;
							if (files[i].Annotations[j].GeoJSON != null)
							{
								// Coordinates of [] count as unchanged, so such an entry falls
								// through to the stored copy.
								hasChanged = files[i].Annotations[j].GeoJSON["coordinates"].Count() > 0;
							}
							//if currently in session file is loaded override
							if (hasChanged || fileId == files[i].Id)
							{
								resultAnnotations.Add(files[i].Annotations[j]);
								changed = true;
							}
							else
							{
								// Pairing is by index. With 2 stored entries and a third incoming
								// entry that has empty coordinates, index 2 has no stored partner,
								// so the incoming entry is kept.
								if (existingAnnotations.Count <= j)
								{
									resultAnnotations.Add(files[i].Annotations[j]);
								}
								else
								{
									var currentAnnotation = existingAnnotations[j];
									resultAnnotations.Add(currentAnnotation);
								}
							}
						}

						// With nothing won, both the stored file and the sidecar stay untouched,
						// and the caller's list is not cleared.
						if (!changed)
						{
							continue;
						}

						File.WriteAllText(annotationPath,
							JsonConvert.SerializeObject(resultAnnotations));
						// The sidecar gets the polygon count of the list actually written, and
						// only if the sidecar exists.
						UpdateSceneCountAnnotationEntry(projectId, files[i].Id, CountAnnotationPolygons(resultAnnotations));
						Logger.Debug("beltador", $"{PROJECTS_PATH}{projectId}/Annotations/{i}.json");
						files[i].Annotations = new List<ProjectModel.File.Annotation>();
					}
					catch (Exception e)
					{
						Logger.Error(e, "Exception:");
						saveSuccess = false;
					}
				}
			}
			return saveSuccess;
		}

		/// <summary>
		/// Sidecar file with per-file annotation and comment counts.
		/// </summary>
		private string GetSceneCountsPath(Guid projectId)
		{
			return Path.Combine(PROJECTS_PATH, projectId.ToString(), "scene_counts.json");
		}

		/// <summary>
		/// Sums the non-empty top-level coordinate groups across all annotations. Entries with
		/// coordinates [[ring],[ring]] and [] give 2 + 0 = 2, and a null list, annotation or
		/// GeoJSON counts as 0.
		/// </summary>
		private static int CountAnnotationPolygons(List<ProjectModel.File.Annotation> annotations)
		{
			if (annotations == null)
			{
				return 0;
			}

			return annotations.Sum(annotation =>
			{
				return CountAnnotationCoordinates(annotation?.GeoJSON);
			});
		}

		private static int CountAnnotationCoordinates(JObject geoJson)
		{
			var coordinates = geoJson?["coordinates"] as JArray;
			if (coordinates == null)
			{
				return 0;
			}

			// HasValues is false for empty arrays and for scalars, so [[...],[],null] counts 1.
			return coordinates.Count(group => group != null && group.Type != JTokenType.Null && group.HasValues);
		}

		/// <summary>
		/// Returns { annotations, comments } maps, or null if sidecar missing.
		/// </summary>
		public object TryReadSceneCounts(Guid projectId)
		{
			// Returns both maps under two names each (areaCounts/annotations and
			// commentCounts/comments), and each pair shares one dictionary. The result is null
			// when the file is missing, cannot be parsed as an object, or has neither an
			// "annotations" nor a "counts" key.
			UpdatePaths();
			var countsPath = GetSceneCountsPath(projectId);
			if (!File.Exists(countsPath))
			{
				return null;
			}
			try
			{
				var root = JObject.Parse(File.ReadAllText(countsPath));
				if (root == null)
				{
					return null;
				}
				if (root["annotations"] == null && root["counts"] == null)
				{
					return null;
				}
				var annotationCounts = NormalizeCountMap(root["annotations"] ?? root["counts"]);
				// When neither comment key exists, NormalizeCountMap receives null and returns an
				// empty map.
				var commentCounts = NormalizeCountMap(root["comments"] ?? root["commentCounts"]);
				return new
				{
					areaCounts = annotationCounts,
					annotations = annotationCounts,
					commentCounts = commentCounts,
					comments = commentCounts
				};
			}
			catch (Exception ex)
			{
				ZalreBex.Services.ProjectService.Logger.Error(ex, "Failed to read scene_counts.json");
				return null;
			}
		}

		/// <summary>
		/// Persists annotation counts from the Python annotation count map and refreshes comment counts from project.json.
		/// </summary>
		public object SaveSceneCountsFromAnnotationCounts(Guid projectId, object pythonPayload)
		{
			// The payload's counts replace the stored annotation map entirely. Comment counts are
			// reread from project.json on disk, not from memory, and the sidecar is created if
			// absent.
			UpdatePaths();
			var annotationCounts = ExtractAnnotationCountsFromPythonPayload(pythonPayload);
			var commentCounts = LoadCommentCountsFromProjectJson(projectId);
			WriteSceneCounts(projectId, annotationCounts, commentCounts);
			return new
			{
				areaCounts = annotationCounts,
				annotations = annotationCounts,
				commentCounts = commentCounts,
				comments = commentCounts
			};
		}

		/// <summary>
		/// Keys are compared case-insensitively, so keys differing only in case collapse and the
		/// later one wins. A value is kept only when its string form parses as an int: 5 and "5"
		/// are kept, while 2.5 and null are dropped. A token that is not an object gives an empty
		/// map.
		/// </summary>
		private static Dictionary<string, int> NormalizeCountMap(JToken token)
		{
			var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			var payload = token as JObject;
			if (payload == null)
			{
				return dict;
			}
			foreach (var p in payload.Properties())
			{
				if (int.TryParse(p.Value?.ToString(), out var n))
				{
					dict[p.Name] = n;
				}
			}
			return dict;
		}

		private static Dictionary<string, int> ExtractAnnotationCountsFromPythonPayload(object pythonPayload)
		{
			var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			if (pythonPayload == null)
			{
				return dict;
			}
			// Any other object is converted through Json.NET, so a dictionary or an anonymous
			// object works too.
			JToken payload = pythonPayload as JToken ?? JToken.FromObject(pythonPayload);
			// Accepts a wrapped map or a flat one: {"counts":{"a":3}} and {"a":3} both give a → 3.
			var countsToken = payload["counts"] ?? payload["annotations"] ?? payload;
			return NormalizeCountMap(countsToken);
		}

		/// <summary>
		/// Counts comment regions per file from project.json on disk. On a read or parse failure
		/// the error is logged and whatever had been collected so far is returned.
		/// </summary>
		private Dictionary<string, int> LoadCommentCountsFromProjectJson(Guid projectId)
		{
			var comments = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			var projectJsonPath = Path.Combine(PROJECTS_PATH, projectId.ToString(), "project.json");
			if (!File.Exists(projectJsonPath))
			{
				return comments;
			}
			try
			{
				var project = JsonConvert.DeserializeObject<ProjectModel>(File.ReadAllText(projectJsonPath));
				if (project?.Files == null)
				{
					return comments;
				}
				foreach (var file in project.Files)
				{
					if (file == null)
					{
						continue;
					}
					// A null CommentRois counts 0, and a repeated file id keeps its last value.
					comments[file.Id.ToString()] = file.CommentRois?.Count ?? 0;
				}
			}
			catch (Exception ex)
			{
				ZalreBex.Services.ProjectService.Logger.Error(ex, "Failed to load comment counts from project.json");
			}
			return comments;
		}

		/// <summary>
		/// The returned root always has "annotations" and "comments". Legacy layouts are migrated
		/// in memory only, and a missing or unparsable file gives a fresh empty root.
		/// </summary>
		private JObject ReadOrCreateSceneCountsRoot(Guid projectId)
		{
			var countsPath = GetSceneCountsPath(projectId);
			if (!File.Exists(countsPath))
			{
				return new JObject
				{
					["annotations"] = new JObject(),
					["comments"] = new JObject(),
				};
			}
			try
			{
				var root = JObject.Parse(File.ReadAllText(countsPath)) ?? new JObject();
				if (root["annotations"] == null)
				{
					// The old "counts" object is reused under "annotations", and the "counts" key
					// itself is left in place.
					if (root["counts"] is JObject legacyCounts)
					{
						root["annotations"] = legacyCounts;
					}
					else if (root.Properties().Any(p =>
						         p.Name != "comments" && p.Name != "commentCounts" &&
						         (p.Value.Type == JTokenType.Integer || p.Value.Type == JTokenType.Float || p.Value.Type == JTokenType.String)))
					{
						// A top-level scalar other than the comment keys marks a flat legacy map,
						// so every other property moves under "annotations". For example,
						// {"f1":3,"comments":{}} becomes {"comments":{},"annotations":{"f1":3}}.
						var migrated = new JObject();
						// The snapshot is needed because prop.Remove() changes the collection
						// being iterated.
						foreach (var prop in root.Properties().ToList())
						{
							if (prop.Name == "comments" || prop.Name == "commentCounts")
							{
								continue;
							}
							migrated[prop.Name] = prop.Value;
							prop.Remove();
						}
						root["annotations"] = migrated;
					}
					else
					{
						root["annotations"] = new JObject();
					}
				}
				if (root["comments"] == null)
				{
					// An existing "commentCounts" object is reused. If that key is not an object,
					// comments start empty.
					root["comments"] = root["commentCounts"] as JObject ?? new JObject();
				}
				return root;
			}
			catch
			{
				return new JObject
				{
					["annotations"] = new JObject(),
					["comments"] = new JObject(),
				};
			}
		}

		/// <summary>
		/// Overwrites the whole sidecar with just these two maps, so any other key is dropped. A
		/// null map is written as {}, and the project folder is created if needed.
		/// </summary>
		private void WriteSceneCounts(Guid projectId, Dictionary<string, int> annotations, Dictionary<string, int> comments)
		{
			var projectDir = Path.Combine(PROJECTS_PATH, projectId.ToString());
			if (!Directory.Exists(projectDir))
			{
				Directory.CreateDirectory(projectDir);
			}
			var payload = new JObject
			{
				["annotations"] = JObject.FromObject(annotations ?? new Dictionary<string, int>()),
				["comments"] = JObject.FromObject(comments ?? new Dictionary<string, int>()),
			};
			File.WriteAllText(GetSceneCountsPath(projectId), payload.ToString(Formatting.None));
		}

		/// <summary>
		/// Sets a single file's count and keeps every other entry and the comments. Errors are
		/// logged and never thrown, so the annotation save that called it still counts as
		/// successful.
		/// </summary>
		private void UpdateSceneCountAnnotationEntry(Guid projectId, Guid fileId, int count)
		{
			try
			{
				if (!File.Exists(GetSceneCountsPath(projectId)))
				{
					return;
				}
				var root = ReadOrCreateSceneCountsRoot(projectId);
				// If "annotations" is not an object, a new one replaces it and its old content is
				// lost.
				var annotations = root["annotations"] as JObject ?? new JObject();
				annotations[fileId.ToString()] = count;
				root["annotations"] = annotations;
				if (root["comments"] == null)
				{
					root["comments"] = new JObject();
				}
				File.WriteAllText(GetSceneCountsPath(projectId), root.ToString(Formatting.None));
			}
			catch (Exception ex)
			{
				ZalreBex.Services.ProjectService.Logger.Error(ex, "Failed to update scene_counts.json annotation entry");
			}
		}

		private void UpdateSceneCountComments(Guid projectId, ProjectModel model)
		{
			try
			{
				if (!File.Exists(GetSceneCountsPath(projectId)))
				{
					return;
				}
				// Comment counts come from the in-memory model. The annotation map is passed
				// through NormalizeCountMap, so non-integer values are dropped when it is
				// rewritten.
				var comments = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
				if (model?.Files != null)
				{
					foreach (var file in model.Files)
					{
						if (file == null)
						{
							continue;
						}
						comments[file.Id.ToString()] = file.CommentRois?.Count ?? 0;
					}
				}
				var root = ReadOrCreateSceneCountsRoot(projectId);
				var annotations = NormalizeCountMap(root["annotations"]);
				WriteSceneCounts(projectId, annotations, comments);
			}
			catch (Exception ex)
			{
				ZalreBex.Services.ProjectService.Logger.Error(ex, "Failed to update scene_counts.json comment counts");
			}
		}

		/// <summary>
		/// Replaces only listed layer IDs in the annotation file (by value `id` in each JSON object).
		/// Other layers are kept. Without <paramref name="updates"/>, every layer in
		/// <paramref name="layerIds"/> is set to an empty MultiPolygon placeholder. Otherwise
		/// listed layers found in <paramref name="updates"/> replace those layer entries.
		/// </summary>
		public bool ReplaceAnnotationLayers(Guid projectId, Guid fileId, List<int> layerIds,
			List<ProjectModel.File.Annotation> updates, ZalreBex.Database.Models.User user)
		{
			// Each call builds a new placeholder, so no two layers share one GeoJSON instance.
			JObject EmptyGeoJson()
			{
				return JObject.FromObject(new
				{
					type = "MultiPolygon",
					coordinates = new object[] { },
					withHoles = true
				});
			}

			EnsureModuleWritableForProject(projectId, user);
			UpdatePaths();
			if (!Directory.Exists($"{PROJECTS_PATH}{projectId}/Annotations"))
			{
				Directory.CreateDirectory($"{PROJECTS_PATH}{projectId}/Annotations");
			}
			var annotationPath = $"{PROJECTS_PATH}{projectId}/Annotations/{fileId}.json";

			var existingList = new List<ProjectModel.File.Annotation>();
			if (File.Exists(annotationPath))
			{
				try
				{
					var json = File.ReadAllText(annotationPath);
					// A file containing JSON null becomes an empty list. A read or parse failure
					// returns false before anything is written.
					existingList = JsonConvert.DeserializeObject<List<ProjectModel.File.Annotation>>(json)
						?? new List<ProjectModel.File.Annotation>();
				}
				catch (Exception ex)
				{
					Logger.Error(ex, "ReplaceAnnotationLayers: failed reading " + annotationPath);
					return false;
				}
			}

			// Stored entries are keyed by Id, so duplicate Ids collapse to the last one.
			var byId = new Dictionary<int, ProjectModel.File.Annotation>();
			foreach (var a in existingList)
			{
				if (a != null)
				{
					byId[a.Id] = a;
				}
			}

			var ids = new HashSet<int>(layerIds ?? new List<int>());
			var updateById = new Dictionary<int, ProjectModel.File.Annotation>();
			foreach (var u in updates ?? new List<ProjectModel.File.Annotation>())
			{
				if (u != null)
				{
					updateById[u.Id] = u;
				}
			}

			// Having no usable updates (null, or only null entries) means deletion. Each listed id
			// becomes a placeholder, even one not on disk: stored 1,2,3 with layerIds [2,5] gives
			// 1, empty 2, 3, empty 5.
			if (updateById.Count == 0)
			{
				// Delete: clear geometry for all listed ids
				foreach (var id in ids)
				{
					byId[id] = new ProjectModel.File.Annotation { Id = id, GeoJSON = EmptyGeoJson() };
				}
			}
			else
			{
				// Keep full objects in updates; replace only these ids
				foreach (var id in ids)
				{
					// A listed id missing from updates keeps its stored entry, and an update whose
					// Id is not listed is ignored. The caller's own object is stored, and it is
					// given a placeholder if its GeoJSON is null.
					if (updateById.TryGetValue(id, out var a))
					{
						if (a.GeoJSON == null)
						{
							a.GeoJSON = EmptyGeoJson();
						}
						byId[id] = a;
					}
				}
			}

			// Output is sorted by Id ascending, not in the stored order.
			var merged = byId.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
			try
			{
				File.WriteAllText(annotationPath, JsonConvert.SerializeObject(merged));
				UpdateSceneCountAnnotationEntry(projectId, fileId, CountAnnotationPolygons(merged));
				return true;
			}
			catch (Exception e)
			{
				Logger.Error(e, "ReplaceAnnotationLayers: failed writing " + annotationPath);
				return false;
			}
		}

		/// <summary>
		/// Legacy, used to upload from WS Screen - fat client
		/// </summary>
		/// <param name="name"></param>
		/// <param name="imgBytes"></param>
		public void CreateProjectModuleTypeImage(string name, byte[] imgBytes)
		{
			UpdatePaths();
			// A name that resolves outside APP_DIR/projects, such as "../x", throws
			// ArgumentException before anything is written.
			System.IO.File.WriteAllBytes(ResolvePathInFolder(APP_DIR + @"projects/", APP_DIR + @"projects/" + name + ".png"), imgBytes);
		}

		/// <summary>
		/// Both paths are made absolute. A trailing separator is added to the root so that a
		/// sibling such as /app/projects2/a.png fails against /app/projects/. The comparison is
		/// ordinal, so a path that differs only in letter case also throws.
		/// </summary>
		private static string ResolvePathInFolder(string baseDir, string path)
		{
			var root = Path.GetFullPath(baseDir);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				root += Path.DirectorySeparatorChar;
			}
			var fullPath = Path.GetFullPath(path);
			if (!fullPath.StartsWith(root, StringComparison.Ordinal))
			{
				throw new ArgumentException("Path is outside of its folder.");
			}
			return fullPath;
		}

		/// <summary>
		/// Writes into folderPath/ANS, or BASE_DIR/ANS when folderPath is empty, using the first
		/// free name among name-01.jpg, name-02.jpg and so on. If 01 and 02 exist, num reaches 3
		/// and gives "03", and numbers from 100 up have three digits. Returns the path written.
		/// </summary>
		public string SaveScreenshotImage(string fileName, string folderPath, byte[] imgBytes)
		{
			UpdatePaths();
			if (String.IsNullOrEmpty(folderPath))
			{
				folderPath = BASE_DIR;
			}
			var dir = Path.Combine(folderPath, "ANS");
			if (!Directory.Exists(dir))
			{
				Directory.CreateDirectory(dir);
			}
			int num = 1;
			string val = @"01";
			string filePath = Path.Combine(dir, fileName + @"-" + val + ".jpg");
			// Only the exception matters here: a fileName that leads outside dir throws before any
			// write.
			ResolvePathInFolder(dir, filePath);
			while (File.Exists(filePath))
			{
				num++;
				val = num < 10 ? @"0" : "";
				val += num.ToString();
				filePath = Path.Combine(dir, fileName + @"-" + val + ".jpg");
			}
			System.IO.File.WriteAllBytes(filePath, imgBytes);
			return filePath;
		}

		/// <summary>
		/// Legacy, used to upload from WS Screen - fat client
		/// </summary>
		/// <param name="name"></param>
		/// <param name="projectJson"></param>
		public void CreateProjectModuleTypeJsonFile(string name, string projectJson)
		{
			UpdatePaths();
			// Applies the same folder check as the image upload before the JSON text is written.
			System.IO.File.WriteAllText(ResolvePathInFolder(APP_DIR + @"projects/", APP_DIR + @"projects/" + name + ".json"), projectJson);
		}

		/// <summary>
		/// Legacy, ws used to upload projects
		/// </summary>
		/// <param name="name"></param>
		public void DeleteProjectModuleType(string name)
		{
			// Deletes the .json and then the .png. If the first path check throws, the .png is
			// left in place.
			UpdatePaths();
			System.IO.File.Delete(ResolvePathInFolder(APP_DIR + @"projects/", APP_DIR + @"projects/" + name + ".json"));
			System.IO.File.Delete(ResolvePathInFolder(APP_DIR + @"projects/", APP_DIR + @"projects/" + name + ".png"));
		}

		/// <summary>
		/// Only the project's owner may clear annotations; otherwise the result is false. Unlike
		/// SaveProject, this uses the service's shared _databaseContext.
		/// </summary>
		public bool DeleteAllAnnotations(Guid projectId, ZalreBex.Database.Models.User user)
		{
			EnsureModuleWritableForProject(projectId, user);
			UpdatePaths();

			var project = _databaseContext.Projects
				.Include(p => p.ProjectFiles)
				.FirstOrDefault(p => p.Id == projectId && p.Owner.Id == user.Id);

			if (project == null)
			{
				return false;
			}

			try
			{
				var annotationsFolder = Path.Combine(PROJECTS_PATH, projectId.ToString(), "Annotations");

				// Delete all annotation files
				if (Directory.Exists(annotationsFolder))
				{
					// The whole folder is deleted recursively and then recreated empty. Any other
					// files kept in it are removed too.
					Directory.Delete(annotationsFolder, true);
				}

				// Recreate empty Annotations folder
				Directory.CreateDirectory(annotationsFolder);

				// The change date is set only after the folder reset succeeded. Any exception
				// before this point is logged and returns false.
				project.ChangeDateTime = ProjectChangeDateHelper.ForNonProgressUpdate(_databaseContext, project.Id, user.Id);
				_databaseContext.SaveChanges();

				return true;
			}
			catch (Exception ex)
			{
				Logger.Error(ex, $"Error deleting annotations for project {projectId}");
				return false;
			}
		}
	}
}
