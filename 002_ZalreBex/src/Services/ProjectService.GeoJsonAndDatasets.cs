/*
 * Turns GeoJSON FeatureCollections into polygon coordinate tokens and structure-tagged
 * annotations, merges those annotations per structure into MultiPolygon GeoJSON, lists a project's
 * dataset images for a split, and renders NumPy .npy arrays as PNG. Polygon geometries are wrapped
 * in an extra array so every collected entry has MultiPolygon nesting (a list of polygons).
 * ConvertGeoJsonToAnnotations resolves each feature's structure through
 * TryResolveFeatureStructureId and stamps each annotation with that structure's index, which
 * ConsolidateAnnotationsByStructure later groups by. NPY rendering asks the Python service first
 * and otherwise runs a local chain: header parsing, ReadNpyValues, per-channel min-max scaling to
 * bytes, RGB packing, then SkiaSharp PNG encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using System.IO.Compression;
using ZalreBex.Models;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using SkiaSharp;
using static ZalreBex.Models.ProjectModel;
using static ZalreBex.Models.ProjectModel.File;



namespace ZalreBex.Services;

public partial class ProjectService : IProjectService
{
    /// <summary>
    /// Returns a cloned coordinate token for each feature whose classification key equals
    /// classificationKey, ignoring case, and whose geometry is a Polygon or MultiPolygon. Blank
    /// input or a non-FeatureCollection root gives an empty list. JObject.Parse throws on malformed
    /// JSON or a non-object root.
    /// </summary>
    private static List<JToken> ExtractGeoJsonPolygonsByClassification(string geoJsonContent, string classificationKey)
    {
        var result = new List<JToken>();
        if (string.IsNullOrWhiteSpace(geoJsonContent) || string.IsNullOrWhiteSpace(classificationKey))
        {
            return result;
        }

        var root = JObject.Parse(geoJsonContent);
        var geoType = root.Value<string>("type") ?? string.Empty;
        if (!string.Equals(geoType, "FeatureCollection", StringComparison.OrdinalIgnoreCase))
        {
            return result;
        }

        // A missing or non-array "features" member is treated as having no features, not as an
        // error.
        if (root["features"] is not JArray features)
        {
            return result;
        }

        foreach (var feature in features)
        {
            var key = GetGeoJsonClassificationKey(feature);
            if (!string.Equals(key, classificationKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (feature?["geometry"] is not JObject geometry)
            {
                continue;
            }

            var geometryType = geometry.Value<string>("type") ?? string.Empty;
            var coordinates = geometry["coordinates"];
            if (coordinates == null)
            {
                continue;
            }

            if (string.Equals(geometryType, "Polygon", StringComparison.OrdinalIgnoreCase))
            {
                // A Polygon's coordinates are a list of rings, so wrapping them in one more array
                // turns them into a one-polygon MultiPolygon. This matches the MultiPolygon branch
                // below, which adds its coordinates unwrapped.
                result.Add(new JArray(coordinates.DeepClone()));
            }
            else if (string.Equals(geometryType, "MultiPolygon", StringComparison.OrdinalIgnoreCase))
            {
                result.Add(coordinates.DeepClone());
            }
        }

        return result;
    }

    /// <summary>
    /// Same walk as ExtractGeoJsonPolygonsByClassification without the classification filter. Every
    /// Polygon or MultiPolygon feature contributes one MultiPolygon-shaped token, and other
    /// geometry types are skipped.
    /// </summary>
    private static List<JToken> ExtractAllGeoJsonPolygons(string geoJsonContent)
    {
        var result = new List<JToken>();
        if (string.IsNullOrWhiteSpace(geoJsonContent))
        {
            return result;
        }

        var root = JObject.Parse(geoJsonContent);
        var geoType = root.Value<string>("type") ?? string.Empty;
        if (!string.Equals(geoType, "FeatureCollection", StringComparison.OrdinalIgnoreCase))
        {
            return result;
        }

        if (root["features"] is not JArray features)
        {
            return result;
        }

        foreach (var feature in features)
        {
            if (feature?["geometry"] is not JObject geometry)
            {
                continue;
            }

            var geometryType = geometry.Value<string>("type") ?? string.Empty;
            var coordinates = geometry["coordinates"];
            if (coordinates == null)
            {
                continue;
            }

            if (string.Equals(geometryType, "Polygon", StringComparison.OrdinalIgnoreCase))
            {
                result.Add(new JArray(coordinates.DeepClone()));
            }
            else if (string.Equals(geometryType, "MultiPolygon", StringComparison.OrdinalIgnoreCase))
            {
                result.Add(coordinates.DeepClone());
            }
        }

        return result;
    }

    /// <summary>
    /// Builds annotations from a FeatureCollection and sets reason only when nothing could be built
    /// or the input is rejected. Each annotation's Id is the structure's position from
    /// structureIndexById, not the structure id. TryGetValue leaves the index at 0 when a structure
    /// has no entry there.
    /// </summary>
    private static List<Annotation> ConvertGeoJsonToAnnotations(
        string geoJsonContent,
        Dictionary<int, Structure> structureById,
        Dictionary<string, Structure> structureByKey,
        Dictionary<int, int> structureIndexById,
        out string reason)
    {
        reason = string.Empty;
        var annotations = new List<Annotation>();
        if (string.IsNullOrWhiteSpace(geoJsonContent))
        {
            reason = "GeoJSON file is empty.";
            return annotations;
        }

        var root = JObject.Parse(geoJsonContent);
        var geoType = root.Value<string>("type") ?? string.Empty;
        if (!string.Equals(geoType, "FeatureCollection", StringComparison.OrdinalIgnoreCase))
        {
            reason = "GeoJSON is not a FeatureCollection.";
            return annotations;
        }

        if (root["features"] is not JArray features)
        {
            reason = "GeoJSON FeatureCollection has no features array.";
            return annotations;
        }

        // These counters only choose the failure message at the end. They never stop processing of
        // the remaining features.
        var skippedNoStructure = 0;
        var skippedNoGeometry = 0;

        foreach (var feature in features)
        {
            if (feature?["geometry"] is not JObject geometry)
            {
                skippedNoGeometry++;
                continue;
            }

            var geometryType = geometry.Value<string>("type") ?? string.Empty;
            var coordinates = geometry["coordinates"];
            if (coordinates == null)
            {
                skippedNoGeometry++;
                continue;
            }

            // Features whose structure cannot be resolved are dropped before their geometry type
            // is looked at, so they count only toward skippedNoStructure.
            if (!TryResolveFeatureStructureId(feature, structureById, structureByKey, out var structureId))
            {
                skippedNoStructure++;
                continue;
            }

            structureIndexById.TryGetValue(structureId, out var annotationIndex);

            if (string.Equals(geometryType, "Polygon", StringComparison.OrdinalIgnoreCase))
            {
                var annotation = BuildAnnotationFromCoordinates(new JArray(coordinates.DeepClone()), structureId);
                if (annotation != null)
                {
                    annotation.Id = annotationIndex;
                    annotations.Add(annotation);
                }
            }
            else if (string.Equals(geometryType, "MultiPolygon", StringComparison.OrdinalIgnoreCase))
            {
                // Each polygon of a MultiPolygon becomes its own annotation, wrapped as a
                // one-polygon MultiPolygon. For example, three polygons give three annotations
                // that all share one structure index.
                if (coordinates is JArray multipolygons)
                {
                    foreach (var poly in multipolygons)
                    {
                        var annotation = BuildAnnotationFromCoordinates(new JArray(poly.DeepClone()), structureId);
                        if (annotation != null)
                        {
                            annotation.Id = annotationIndex;
                            annotations.Add(annotation);
                        }
                    }
                }
                else
                {
                    // Non-array MultiPolygon coordinates are passed to
                    // BuildAnnotationFromCoordinates as they are, and a null result is dropped
                    // without being counted.
                    var annotation = BuildAnnotationFromCoordinates(coordinates.DeepClone(), structureId);
                    if (annotation != null)
                    {
                        annotation.Id = annotationIndex;
                        annotations.Add(annotation);
                    }
                }
            }
            else
            {
                // Geometry types other than Polygon and MultiPolygon, such as LineString, are
                // counted together with missing geometry.
                skippedNoGeometry++;
            }
        }

        // A missing structure reference outranks missing geometry in the message. For example, two
        // unresolved features plus one LineString and no annotations yield the structure-reference
        // message.
        if (annotations.Count == 0)
        {
            if (skippedNoStructure > 0)
            {
                reason = "Features do not contain a valid structure reference (structureId/structID/classification).";
            }
            else if (skippedNoGeometry > 0)
            {
                reason = "No Polygon/MultiPolygon annotations found.";
            }
            else
            {
                reason = "No valid annotations found in GeoJSON.";
            }
        }

        return annotations;
    }

    /// <summary>
    /// Resolves a feature's structure in two steps. First it tries a numeric
    /// properties.structureId, or structID when structureId is absent, which must exist in
    /// structureById. Then it falls back to the feature's classification key looked up in
    /// structureByKey. The out value should be read only when true is returned.
    /// </summary>
    private static bool TryResolveFeatureStructureId(
        JToken? featureToken,
        Dictionary<int, Structure> structureById,
        Dictionary<string, Structure> structureByKey,
        out int structureId)
    {
        structureId = 0;

        var properties = featureToken?["properties"] as JObject;
        if (properties != null)
        {
            // The ?? picks structureId whenever that token exists, so structID is consulted only
            // when structureId is absent.
            var structureToken = properties["structureId"] ?? properties["structID"];
            if (structureToken != null && TryReadInt(structureToken, out structureId))
            {
                // A numeric id unknown to structureById does not fail the feature, because control
                // falls through to the classification lookup.
                if (structureById.ContainsKey(structureId))
                {
                    return true;
                }
            }
        }

        var classificationKey = GetGeoJsonClassificationKey(featureToken);
        if (!string.IsNullOrWhiteSpace(classificationKey) && structureByKey.TryGetValue(classificationKey, out var structure))
        {
            structureId = structure.Id;
            return true;
        }

        return false;
    }

    // COLLECT POLYGONS
    /// <summary>
    /// Konvertiert alle Annotationen auf STRUCUTURE-EBENE.
    /// Jede Struktur erhält eine MultiPolygon-ID
    /// </summary>
    private static List<Annotation> ConsolidateAnnotationsByStructure(
    List<Annotation> annotations)
    {
        // Merges annotations that share Annotation.Id (the structure index set during conversion)
        // into one MultiPolygon annotation per Id, in ascending Id order. Null annotations and
        // annotations without GeoJSON are filtered out first.
        var result = new List<Annotation>();

        if (annotations == null || annotations.Count == 0)
            return result;

        // Pro Struktur gruppieren
        var groups = annotations
            .Where(a => a != null && a.GeoJSON != null)
            .GroupBy(a => a.Id)
            .OrderBy(g => g.Key);

        foreach (var group in groups)
        {
            var first = group.FirstOrDefault();
            if (first == null || first.GeoJSON == null)
                continue;

            // ------------------------------------------------------------------
            // structID extrahieren
            // ------------------------------------------------------------------
            int structId = ResolveAnnotationStructureId(first.GeoJSON);

            // ------------------------------------------------------------------
            // Alle Polygone sammeln
            // JEDES Polygon zählt als eigenes Polygon
            // ------------------------------------------------------------------
            var allPolygons = new JArray();

            foreach (var ann in group)
            {
                var coords = ann?.GeoJSON?["coordinates"] as JArray;
                if (coords == null)
                    continue;

                // Each element of an annotation's coordinates is one polygon, so appending element
                // by element flattens the group. For example, two annotations holding one and two
                // polygons give a three-polygon MultiPolygon.
                foreach (var token in coords)
                {
                    // Jedes Polygon 1:1 übernehmen
                    allPolygons.Add(token.DeepClone());
                }
            }

            // A group whose annotations carry no coordinate arrays produces no output annotation.
            if (allPolygons.Count == 0)
                continue;

            // ------------------------------------------------------------------
            // Korrektes MultiPolygon im GeoJSON-Format
            // ------------------------------------------------------------------
            var geo = new JObject
            {
                ["structID"] = structId,
                ["type"] = "MultiPolygon",
                ["coordinates"] = allPolygons,

                ["withHoles"] = true,
                ["structureId"] = BuildStructureIdArray(allPolygons, structId)
            };
        
            // The merged annotation keeps the group's index as Id, with GeoJSONArray cleared and
            // Intensity set to 0.
            result.Add(new Annotation
            {
                Id = group.Key,
                GeoJSON = geo,
                GeoJSONArray = null,
                Intensity = 0f
            });
        }

        return result;
    }

    /// <summary>
    /// Reads a structure id from annotation GeoJSON, preferring a numeric structID. Otherwise it
    /// uses the first value that FlattenInts yields from structureId, or 0 when it yields nothing
    /// or neither key reads.
    /// </summary>
    private static int ResolveAnnotationStructureId(JObject geoJson)
    {
        if (geoJson == null)
        {
            return 0;
        }

        var sidToken = geoJson["structID"];
        if (sidToken != null && TryReadInt(sidToken, out var sid))
        {
            return sid;
        }

        var idsToken = geoJson["structureId"];
        if (idsToken != null)
        {
            return FlattenInts(idsToken).FirstOrDefault();
        }

        return 0;
    }

    /// <summary>
    /// Lists image names for a split by probing three layouts in order: images/labels folders, COCO
    /// train2017/val2017 folders with an annotations JSON, and a plain split folder. Any I/O error
    /// inside a layout returns an empty array instead of trying the next layout.
    /// </summary>
    public string[] ListDataset(Guid projectId, string split)
    {
        UpdatePaths();

        // Split names are normalized before paths are built. An empty split means "train", case is
        // lowered, and "validation" maps to the "valid" folder.
        if (string.IsNullOrWhiteSpace(split)) split = "train";
        split = split.ToLowerInvariant();
        if (split == "validation") split = "valid";
        var normalizedSplit = split;

        var datasetRoot = Path.Combine(PROJECTS_PATH, projectId.ToString(), "dataset");
        var splitDir = Path.Combine(datasetRoot, split);
        var imagesDir = Path.Combine(splitDir, "images");
        var labelsDir = Path.Combine(splitDir, "labels");

        // Both folders must exist for this layout. If only one exists, the COCO and plain-folder
        // probes run instead.
        bool standardExists = Directory.Exists(imagesDir) && Directory.Exists(labelsDir);

        if (standardExists)
        {
            try
            {
                // This layout applies no extension filter. An image is listed only when a label
                // file with the same name stem exists; for example, a.jpg is listed when labels
                // holds a.txt.
                var images = Directory.GetFiles(imagesDir)
                    .Select(p => new { Name = Path.GetFileName(p), Stem = Path.GetFileNameWithoutExtension(p) });
                var labelStems = new HashSet<string>(
                    Directory.GetFiles(labelsDir).Select(p => Path.GetFileNameWithoutExtension(p)));

                var names = images
                    .Where(x => labelStems.Contains(x.Stem))
                    .Select(x => x.Name)
                    .OrderBy(n => n)
                    .ToArray();

                return names;
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        var coco_root = Path.Combine(PROJECTS_PATH, projectId.ToString(), "dataset");
        var coco_train_dir = Path.Combine(coco_root, "train2017");
        var coco_val_dir = Path.Combine(coco_root, "val2017");
        var coco_ann_dir = Path.Combine(coco_root, "annotations");
        // Every split except "train" (for example "valid" or "test") maps to the val2017 folder
        // and its instances file. The JSON only has to exist and is not read here.
        var coco_ann_json = Path.Combine(coco_ann_dir, normalizedSplit == "train" ? "instances_train2017.json" : "instances_val2017.json");
        var coco_images_dir = normalizedSplit == "train" ? coco_train_dir : coco_val_dir;

        if (Directory.Exists(coco_images_dir) && System.IO.File.Exists(coco_ann_json))
        {
            try
            {
                var names = Directory.GetFiles(coco_images_dir)
                    .Where(p => DatasetImageExtensions.Contains(Path.GetExtension(p)))
                    .Select(p => Path.GetFileName(p))
                    .OrderBy(n => n)
                    .ToArray();

                return names;
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        if (Directory.Exists(splitDir))
        {
            try
            {
                // The fallback searches recursively and returns paths relative to the split folder
                // with forward slashes, sorted ignoring case. A name can therefore look like
                // "sub/img.png".
                var names = Directory.GetFiles(splitDir, "*", SearchOption.AllDirectories)
                    .Where(p => DatasetImageExtensions.Contains(Path.GetExtension(p)))
                    .Select(p => Path.GetRelativePath(splitDir, p).Replace('\\', '/'))
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                return names;
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Tries the Python service for up to 30 seconds and uses its bytes only when it finishes in
    /// time with a non-empty result. Exceptions, a timeout or an empty result fall through to
    /// ConvertNpyToPngLocal, whose own exceptions reach the caller.
    /// </summary>
    public byte[] ConvertNpyToPng(string npyPath)
    {
        try
        {
            var pythonTask = _pythonService.ConvertDatasetNpyToPng(npyPath);
            if (pythonTask.Wait(TimeSpan.FromSeconds(30)))
            {
                var pythonPng = pythonTask.Result;
                if (pythonPng != null && pythonPng.Length > 0)
                {
                    return pythonPng;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Python dataset npy conversion failed for {0}", npyPath);
        }

        return ConvertNpyToPngLocal(npyPath);
    }

    /// <summary>
    /// Parses an NPY file directly. It checks the magic bytes, reads the version and header length,
    /// takes dtype and shape from the header text, reads the values in row-major order, scales each
    /// channel to 0..255 and encodes an RGB PNG that is cols wide and rows high.
    /// </summary>
    private byte[] ConvertNpyToPngLocal(string npyPath)
    {
        using var fs = System.IO.File.OpenRead(npyPath);
        using var br = new BinaryReader(fs);

        var magic = br.ReadBytes(6);
        if (magic.Length != 6 || magic[0] != 0x93 || magic[1] != (byte)'N' || magic[2] != (byte)'U' || magic[3] != (byte)'M' || magic[4] != (byte)'P' || magic[5] != (byte)'Y')
            throw new InvalidDataException("Invalid NPY file");

        var major = br.ReadByte();
        var minor = br.ReadByte();
        // Version 1 headers store their length in 2 bytes and later versions in 4 bytes.
        // BinaryReader reads both little-endian, as the format requires.
        int headerLen = major == 1 ? br.ReadUInt16() : br.ReadInt32();
        var headerBytes = br.ReadBytes(headerLen);
        var headerStr = Encoding.ASCII.GetString(headerBytes);
        // For a header such as {'descr': '<f4', 'fortran_order': False, 'shape': (2, 3), } the
        // text up to the next comma gives " '<f4'", which the trims reduce to "<f4".
        var descrPart = ExtractBetween(headerStr, "'descr':", ",").Trim();
        if (descrPart.StartsWith("'")) descrPart = descrPart.Trim(' ', '\'', '"');

        // The array is treated as Fortran-ordered, and rejected below, when the header contains
        // the fortran_order key and the text True anywhere.
        bool fortran = headerStr.IndexOf("'fortran_order':", StringComparison.OrdinalIgnoreCase) >= 0 && headerStr.Contains("True");
        var shapePart = ExtractBetween(headerStr, "'shape':", ")");
        // The shape text " (2, 3" loses its parenthesis and spaces and splits to [2, 3]. A 1-D
        // shape such as (5,) gives one dimension and is rejected by the length check.
        var dims = shapePart.Replace("(", string.Empty).Replace(" ", string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(int.Parse).ToArray();
        if (dims.Length < 2 || dims.Length > 3) throw new InvalidDataException("Only 2D or 3D (HxWxC) arrays are supported");
        int rows = dims[0];
        int cols = dims[1];
        int ch = dims.Length == 3 ? dims[2] : 1;
        if (rows <= 0 || cols <= 0 || ch <= 0) throw new InvalidDataException("Invalid array shape");
        if (fortran) throw new NotSupportedException("Fortran-ordered arrays are not supported");

        // checked makes an oversized shape throw OverflowException instead of wrapping into a
        // wrong buffer size.
        int plane = checked(cols * rows);
        int count = checked(plane * ch);
        var values = ReadNpyValues(br, descrPart, count);

        var gray = new byte[3][];
        if (ch == 1)
        {
            // A single channel is scaled once and reused for red, green and blue, which gives a
            // gray image.
            gray[0] = MinMaxChannelToGray8(values, plane);
            gray[1] = gray[0];
            gray[2] = gray[0];
        }
        else
        {
            // Values are interleaved HxWxC, so channel c of pixel i is at i*ch+c. Only the first
            // three channels are used, and a two-channel array gets an all-zero third (blue)
            // plane.
            int n = ch == 2 ? 2 : Math.Min(ch, 3);
            for (int c = 0; c < n; c++)
            {
                var channel = new double[plane];
                for (int i = 0; i < plane; i++)
                {
                    channel[i] = values[i * ch + c];
                }
                gray[c] = MinMaxChannelToGray8(channel, plane);
            }
            if (ch == 2)
            {
                gray[2] = new byte[plane];
            }
        }

        var rgb = new byte[checked(plane * 3)];
        for (int i = 0; i < plane; i++)
        {
            int p = i * 3;
            rgb[p] = gray[0][i];
            rgb[p + 1] = gray[1][i];
            rgb[p + 2] = gray[2][i];
        }

        return EncodeRgb8Png(rgb, cols, rows);
    }

    /// <summary>
    /// Reads count values and widens them to double. The dtype is chosen by substring, tested in
    /// order: f8, f4, u2, i2, u1, then i1 or b1. Floating NaN becomes 0, while infinities are kept
    /// for MinMaxChannelToGray8 to handle. An unknown dtype throws.
    /// </summary>
    private static double[] ReadNpyValues(BinaryReader br, string descr, int count)
    {
        var values = new double[count];
        if (descr.Contains("f8"))
        {
            for (int i = 0; i < count; i++)
            {
                var v = br.ReadDouble();
                values[i] = double.IsNaN(v) ? 0d : v;
            }
        }
        else if (descr.Contains("f4"))
        {
            for (int i = 0; i < count; i++)
            {
                var v = br.ReadSingle();
                values[i] = float.IsNaN(v) ? 0d : v;
            }
        }
        else if (descr.Contains("<u2") || descr.Contains("|u2"))
        {
            // Only little-endian ("<") and byte-order-free ("|") 16-bit codes match, so big-endian
            // ">u2" reaches the unsupported-dtype exception.
            for (int i = 0; i < count; i++) values[i] = br.ReadUInt16();
        }
        else if (descr.Contains("<i2") || descr.Contains("|i2"))
        {
            for (int i = 0; i < count; i++) values[i] = br.ReadInt16();
        }
        else if (descr.Contains("<u1") || descr.Contains("|u1"))
        {
            var bt = br.ReadBytes(count);
            if (bt.Length != count) throw new EndOfStreamException();
            for (int i = 0; i < count; i++) values[i] = bt[i];
        }
        else if (descr.Contains("i1") || descr.Contains("b1"))
        {
            var bt = br.ReadBytes(count);
            if (bt.Length != count) throw new EndOfStreamException();
            // The bytes are reinterpreted as signed, so 0xFF reads as -1. Booleans match here too
            // and read as 0 or 1.
            for (int i = 0; i < count; i++) values[i] = unchecked((sbyte)bt[i]);
        }
        else
        {
            throw new NotSupportedException("Unsupported dtype in NPY: " + descr);
        }

        return values;
    }

    /// <summary>
    /// Clamps a scaled value into a byte. NaN, infinity and values at or below 0 give 0, and values
    /// at or above 255 give 255. Anything between is rounded, to even on halves, so 127.5 becomes
    /// 128 and 0.4 becomes 0.
    /// </summary>
    private static byte ToGray8Byte(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0d)
        {
            return 0;
        }

        if (value >= 255d)
        {
            return 255;
        }

        int asInt = (int)Math.Round(value);
        if (asInt <= 0)
        {
            return 0;
        }

        return (byte)(asInt >= 255 ? 255 : asInt);
    }

    /// <summary>
    /// Stretches finite values linearly so the minimum maps to 0 and the maximum to 255. For
    /// example, with min 10 and max 20, a value of 15 gives 127.5, which becomes 128. A constant
    /// channel, or one with no finite values, leaves every byte at 0.
    /// </summary>
    private static byte[] MinMaxChannelToGray8(double[] values, int count)
    {
        var gray = new byte[count];
        double min = double.PositiveInfinity;
        double max = double.NegativeInfinity;

        for (int i = 0; i < count; i++)
        {
            var v = values[i];
            if (double.IsNaN(v) || double.IsInfinity(v))
            {
                continue;
            }

            if (v < min) min = v;
            if (v > max) max = v;
        }

        if (max <= min)
        {
            return gray;
        }

        var range = max - min;
        for (int i = 0; i < count; i++)
        {
            var v = values[i];
            if (double.IsNaN(v) || double.IsInfinity(v))
            {
                // Non-finite values are set to the minimum, so they render as 0.
                v = min;
            }
            gray[i] = ToGray8Byte(((v - min) * 255d) / range);
        }

        return gray;
    }

    /// <summary>
    /// Returns the text between the first startToken and the next endToken after it. A missing
    /// start gives an empty string, and a missing end extends the result to the end of the text.
    /// </summary>
    private static string ExtractBetween(string text, string startToken, string endToken)
    {
        int start = text.IndexOf(startToken, StringComparison.Ordinal);
        if (start < 0) return string.Empty;
        start += startToken.Length;
        int end = text.IndexOf(endToken, start, StringComparison.Ordinal);
        if (end < 0) end = text.Length;
        return text.Substring(start, end - start);
    }

    /// <summary>
    /// Builds a one-byte-per-pixel gray bitmap by copying the buffer straight into pixel memory,
    /// then encodes it as PNG.
    /// </summary>
    private static byte[] EncodeGray8Png(byte[] gray, int width, int height)
    {
        var info = new SKImageInfo(width, height, SKColorType.Gray8, SKAlphaType.Opaque);
        using var bmp = new SKBitmap(info);
        var ptr = bmp.GetPixels();
        Marshal.Copy(gray, 0, ptr, gray.Length);

        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Rgb888x uses four bytes per pixel, so the three-byte input is repacked with a filler byte of
    /// 255. Each destination row starts at RowBytes, which can exceed width*4, so rows are placed
    /// by stride. For example, with width 3 a source row spans 9 bytes and a destination row at
    /// least 12.
    /// </summary>
    private static byte[] EncodeRgb8Png(byte[] rgb, int width, int height)
    {
        var info = new SKImageInfo(width, height, SKColorType.Rgb888x, SKAlphaType.Opaque);
        using var bmp = new SKBitmap(info);
        var rowBytes = bmp.RowBytes;
        var tmp = new byte[rowBytes * height];

        for (int y = 0; y < height; y++)
        {
            int src = y * width * 3;
            int dst = y * rowBytes;
            for (int x = 0; x < width; x++)
            {
                int sp = src + x * 3;
                int dp = dst + x * 4;
                tmp[dp] = rgb[sp];
                tmp[dp + 1] = rgb[sp + 1];
                tmp[dp + 2] = rgb[sp + 2];
                tmp[dp + 3] = 255;
            }
        }

        var ptr = bmp.GetPixels();
        Marshal.Copy(tmp, 0, ptr, tmp.Length);

        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Chooses the name to show for an imported GeoJSON file: FileName if set, otherwise the last
    /// segment of RelativePath, otherwise "-".
    /// </summary>
    private static string BuildGeoJsonDisplayPath(GeoJsonImportFilePayload? geoJsonFile)
    {
        if (geoJsonFile == null)
        {
            return "-";
        }

        if (!string.IsNullOrWhiteSpace(geoJsonFile.FileName))
        {
            return geoJsonFile.FileName;
        }

        if (!string.IsNullOrWhiteSpace(geoJsonFile.RelativePath))
        {
            return Path.GetFileName(geoJsonFile.RelativePath);
        }

        return "-";
    }
}
