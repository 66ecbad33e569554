/*
 * Rewrites annotation JSON files and an AI settings JSON after a project's structure list changes.
 * It uses a map from old structure ids to new ids, where a null target means the structure is
 * removed. ReindexDirectory loads each file and calls ReindexAnnotations, which finds each
 * annotation's old id and buckets it under its new structure. It then emits one merged annotation
 * per new structure through MergeGeos, which joins the shared arrays and frames; PatchStructureIds
 * then rewrites the ids inside. RemapAiConfig separately re-keys a JSON object whose keys are
 * structure ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Structure = ZalreBex.Models.ProjectModel.Structure;
using Annotation = ZalreBex.Models.ProjectModel.File.Annotation;

namespace ZalreBex.Services
{
    public static class StructureAnnotationReindex
    {
        /// <summary>
        /// Rewritten files get camelCase property names and indented layout.
        /// </summary>
        private static readonly JsonSerializerSettings CamelCaseSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Formatting = Formatting.Indented
        };

        /// <summary>
        /// These geo properties are joined end to end when annotations merge, both at the top level
        /// and inside each idframeArray frame. Joining all of them keeps entry i of each array
        /// about the same item, provided every input was aligned. Properties that are not listed
        /// keep the first geo's value.
        /// </summary>
        private static readonly string[] ParallelArrayProperties =
        {
            "coordinates",
            "color1",
            "subtype",
            "name",
            "aiAnnotated",
            "isAnnotated",
            "isLabeled",
            "isSelObj",
            "isSaved",
            "z",
            "comment",
            "tileName",
            "structureId",
            "isObject",
            "frequencyClass",
            "confidence"
        };

        public static void ReindexDirectory(
            string annotationsDir,
            List<Structure> oldStructures,
            List<Structure> newStructures,
            Dictionary<int, int?> idMap)
        {
            // A blank or missing directory is a no-op. Only *.json files directly inside it are
            // visited, not subfolders.
            if (string.IsNullOrWhiteSpace(annotationsDir) || !Directory.Exists(annotationsDir))
            {
                return;
            }

            foreach (string file in Directory.EnumerateFiles(annotationsDir, "*.json"))
            {
                List<Annotation> existing;
                try
                {
                    // A file whose text is JSON null becomes an empty list and is still rewritten,
                    // as one empty annotation per new structure. A file that fails to read or
                    // parse is skipped and left as it was. Every other file is overwritten in
                    // place, even when nothing changed.
                    existing = JsonConvert.DeserializeObject<List<Annotation>>(File.ReadAllText(file)) ?? new List<Annotation>();
                }
                catch
                {
                    continue;
                }

                List<Annotation> reindexed = ReindexAnnotations(existing, oldStructures, newStructures, idMap);
                File.WriteAllText(file, JsonConvert.SerializeObject(reindexed, CamelCaseSettings));
            }
        }

        public static string RemapAiConfig(
            string formDataAICockpit,
            Dictionary<int, int?> idMap,
            HashSet<int> validStructureIds)
        {
            // Blank input is returned as is.
            if (string.IsNullOrWhiteSpace(formDataAICockpit))
            {
                return formDataAICockpit;
            }

            try
            {
                // Text that is not a JSON object, such as an array, is returned unchanged. Any
                // exception below also returns the input untouched.
                JObject root = JToken.Parse(formDataAICockpit) as JObject;
                if (root == null)
                {
                    return formDataAICockpit;
                }

                idMap = idMap ?? new Dictionary<int, int?>();
                validStructureIds = validStructureIds ?? new HashSet<int>();
                JObject result = new JObject();

                // The first pass keeps keys that stay in place. Non-integer keys are copied. Keys
                // absent from the map are kept only if they are a valid id. Mapped keys are kept
                // only if they map to themselves and are valid.
                foreach (JProperty property in root.Properties())
                {
                    if (!int.TryParse(property.Name, out int sourceId))
                    {
                        result[property.Name] = property.Value.DeepClone();
                        continue;
                    }

                    if (idMap.TryGetValue(sourceId, out int? targetId))
                    {
                        if (targetId.HasValue && targetId.Value == sourceId)
                        {
                            if (validStructureIds.Contains(sourceId))
                            {
                                result[property.Name] = property.Value.DeepClone();
                            }
                        }
                    }
                    else if (validStructureIds.Contains(sourceId))
                    {
                        result[property.Name] = property.Value.DeepClone();
                    }
                }

                // The second pass moves the values of keys mapped to a different id, but never
                // overwrites. A target already filled by the first pass or by an earlier move
                // wins, and an invalid target is dropped. Example: input {"1":a,"2":b,"x":c}, map
                // {1->2, 2->null}, valid {2}. Pass one keeps only "x", and pass two writes a under
                // "2", giving compact {"x":c,"2":a}.
                foreach (JProperty property in root.Properties())
                {
                    if (!int.TryParse(property.Name, out int sourceId) ||
                        !idMap.TryGetValue(sourceId, out int? targetId) ||
                        !targetId.HasValue ||
                        targetId.Value == sourceId)
                    {
                        continue;
                    }

                    string targetKey = targetId.Value.ToString();
                    if (result[targetKey] == null && validStructureIds.Contains(targetId.Value))
                    {
                        result[targetKey] = property.Value.DeepClone();
                    }
                }

                return result.ToString(Formatting.None);
            }
            catch
            {
                return formDataAICockpit;
            }
        }

        private static List<Annotation> ReindexAnnotations(
            List<Annotation> existing,
            List<Structure> oldStructures,
            List<Structure> newStructures,
            Dictionary<int, int?> idMap)
        {
            // With no map, each annotation keeps its id when the new list still contains it.
            oldStructures = oldStructures ?? new List<Structure>();
            newStructures = newStructures ?? new List<Structure>();
            idMap = idMap ?? new Dictionary<int, int?>();

            // This makes one bucket per new structure id. Duplicate ids in newStructures make
            // ToDictionary throw.
            Dictionary<int, List<Annotation>> grouped = newStructures.ToDictionary(
                structure => structure.Id,
                _ => new List<Annotation>());

            foreach (Annotation annotation in existing ?? new List<Annotation>())
            {
                if (annotation == null)
                {
                    continue;
                }

                int sourceId = ResolveSourceStructureId(annotation, oldStructures);
                // An id missing from the map keeps its value if a new structure has it, and is
                // otherwise dropped. A null map entry, or a target with no bucket, also drops the
                // annotation. Example: map {4->9}, new ids {1,9}. Source 4 goes to 9, source 1
                // stays 1, and source 6 is discarded.
                if (!idMap.TryGetValue(sourceId, out int? targetId))
                {
                    targetId = newStructures.Any(structure => structure.Id == sourceId) ? sourceId : null;
                }

                if (targetId.HasValue && grouped.ContainsKey(targetId.Value))
                {
                    grouped[targetId.Value].Add(annotation);
                }
            }

            List<Annotation> result = new List<Annotation>();
            // Each new structure gets exactly one annotation, in new-list order, with Id set to
            // its position. A structure without sources gets an empty geo, and its intensity is 0;
            // otherwise intensity is the highest among its sources.
            for (int index = 0; index < newStructures.Count; index++)
            {
                Structure structure = newStructures[index];
                List<Annotation> sources = grouped[structure.Id];
                // A source with no GeoJSON adds no shapes but still counts toward the intensity
                // maximum.
                JObject geo = MergeGeos(
                    sources.Select(annotation => annotation.GeoJSON).Where(geoJson => geoJson != null).ToList(),
                    structure.Id,
                    idMap);
                float intensity = sources.Count == 0 ? 0f : sources.Max(annotation => annotation.Intensity);

                result.Add(new Annotation
                {
                    Id = index,
                    GeoJSON = geo,
                    GeoJSONArray = null,
                    Intensity = intensity
                });
            }

            return result;
        }

        private static int ResolveSourceStructureId(Annotation annotation, List<Structure> oldStructures)
        {
            // A readable structID wins; otherwise the first nonzero integer in structureId is
            // used. Zero means unknown, so a structID of 0 skips structureId and goes straight to
            // the last resort, which treats the annotation Id as a position in the old list. For
            // example, Id 2 gives oldStructures[2].Id. If every step fails, the result is 0.
            JObject geo = annotation?.GeoJSON;
            int sourceId = 0;

            if (geo?["structID"] != null && TryReadInt(geo["structID"], out int structId))
            {
                sourceId = structId;
            }
            else
            {
                sourceId = FirstInt(geo?["structureId"]);
            }

            if (sourceId == 0 &&
                annotation != null &&
                annotation.Id >= 0 &&
                annotation.Id < oldStructures.Count &&
                oldStructures[annotation.Id] != null)
            {
                sourceId = oldStructures[annotation.Id].Id;
            }

            return sourceId;
        }

        private static JObject MergeGeos(List<JObject> geos, int targetStructureId, Dictionary<int, int?> idMap)
        {
            // With no sources, the result is a fresh empty MultiPolygon carrying the target id.
            if (geos == null || geos.Count == 0)
            {
                return EmptyGeo(targetStructureId);
            }

            // Working on a copy of the first geo leaves the inputs unaltered. Example: coordinates
            // [p1] followed by [p2,p3] become [p1,p2,p3]. A listed property that exists but is not
            // an array contributes nothing.
            JObject result = (JObject)geos[0].DeepClone();
            for (int geoIndex = 1; geoIndex < geos.Count; geoIndex++)
            {
                JObject next = geos[geoIndex];
                foreach (string propertyName in ParallelArrayProperties)
                {
                    if (result[propertyName] == null && next?[propertyName] == null)
                    {
                        continue;
                    }

                    result[propertyName] = ConcatArrays(result[propertyName], next?[propertyName]);
                }

                // From the second geo on, idframeArray is always set, and becomes an empty object
                // if neither side had one.
                result["idframeArray"] = MergeFrames(result["idframeArray"] as JObject, next?["idframeArray"] as JObject);
            }

            PatchStructureIds(result, targetStructureId, idMap);
            return result;
        }

        private static JObject EmptyGeo(int targetStructureId)
        {
            return new JObject
            {
                ["structID"] = targetStructureId,
                ["type"] = "MultiPolygon",
                ["coordinates"] = new JArray(),
                ["withHoles"] = true,
                ["idframeArray"] = new JObject()
            };
        }

        private static void PatchStructureIds(JObject geo, int targetStructureId, Dictionary<int, int?> idMap)
        {
            if (geo == null)
            {
                return;
            }

            // The top-level structID is always set to the target, but a frame's structID is set
            // only if it already exists. structureId values are mapped item by item: [3,3,5] with
            // map {3->7, 5->null} becomes [7,7,5].
            geo["structID"] = targetStructureId;
            RemapStructureIdToken(geo, "structureId", idMap);

            if (geo["idframeArray"] is JObject frames)
            {
                foreach (JProperty frameProperty in frames.Properties())
                {
                    if (!(frameProperty.Value is JObject frame))
                    {
                        continue;
                    }

                    if (frame["structID"] != null)
                    {
                        frame["structID"] = targetStructureId;
                    }

                    RemapStructureIdToken(frame, "structureId", idMap);
                }
            }
        }

        private static void RemapStructureIdToken(JObject owner, string propertyName, Dictionary<int, int?> idMap)
        {
            if (owner == null || owner[propertyName] == null)
            {
                return;
            }

            owner[propertyName] = RemapToken(owner[propertyName], idMap);
        }

        private static JToken RemapToken(JToken token, Dictionary<int, int?> idMap)
        {
            // Arrays are rebuilt recursively. An integer, or a string that parses as one, is
            // replaced by its mapped id as a JSON number, so "3" can become 7. Unmapped values and
            // null mappings keep a copy of the original.
            if (token is JArray array)
            {
                JArray result = new JArray();
                foreach (JToken item in array)
                {
                    result.Add(RemapToken(item, idMap));
                }
                return result;
            }

            if (TryReadInt(token, out int sourceId) && idMap != null && idMap.TryGetValue(sourceId, out int? targetId) && targetId.HasValue)
            {
                return targetId.Value;
            }

            return token?.DeepClone();
        }

        private static JToken ConcatArrays(JToken left, JToken right)
        {
            JArray result = new JArray();
            AppendArray(result, left);
            AppendArray(result, right);
            return result;
        }

        private static void AppendArray(JArray result, JToken token)
        {
            if (!(token is JArray array))
            {
                return;
            }

            foreach (JToken item in array)
            {
                result.Add(item.DeepClone());
            }
        }

        private static JObject MergeFrames(JObject left, JObject right)
        {
            // Frames are matched by name. A frame present only on the right is added. If either
            // side's frame is not an object, the right value replaces the left. Only when both are
            // objects are their listed arrays joined, left first, into the copied left frame.
            JObject result = left != null ? (JObject)left.DeepClone() : new JObject();
            if (right == null)
            {
                return result;
            }

            foreach (JProperty rightFrame in right.Properties())
            {
                if (!(result[rightFrame.Name] is JObject leftFrame) || !(rightFrame.Value is JObject rightFrameObject))
                {
                    result[rightFrame.Name] = rightFrame.Value?.DeepClone();
                    continue;
                }

                foreach (string propertyName in ParallelArrayProperties)
                {
                    if (leftFrame[propertyName] == null && rightFrameObject[propertyName] == null)
                    {
                        continue;
                    }

                    leftFrame[propertyName] = ConcatArrays(leftFrame[propertyName], rightFrameObject[propertyName]);
                }
            }

            return result;
        }

        private static int FirstInt(JToken token)
        {
            // This does a depth-first search for the first nonzero integer, with zero counting as
            // absent. For example, [0,[0,4],9] gives 4, while null or an all-zero array gives 0.
            if (token == null)
            {
                return 0;
            }

            if (TryReadInt(token, out int value))
            {
                return value;
            }

            if (token is JArray array)
            {
                foreach (JToken item in array)
                {
                    int candidate = FirstInt(item);
                    if (candidate != 0)
                    {
                        return candidate;
                    }
                }
            }

            return 0;
        }

        private static bool TryReadInt(JToken token, out int value)
        {
            value = 0;
            // Integers are read directly, and other tokens are parsed from their text form. So the
            // string "12" reads as 12, while true or an object fails.
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Array)
            {
                return false;
            }

            if (token.Type == JTokenType.Integer)
            {
                value = token.Value<int>();
                return true;
            }

            return int.TryParse(token.ToString(), out value);
        }
    }
}
