# STAND-IN for the analysis server modules/beltador/main.py, which is outside this repository
# and cannot be had. Python 3 standard library only (it runs on python3.7 and later).
#   main.py server                  HTTP server on 127.0.0.1:8051 with the /api/v1 routes the C#
#                                   server calls, each answer computed from the request and the
#                                   files it names.
#   main.py import --file_id= --filename= --scene=
#                                   writes TempPath/files/<id>/ as the viewer reads it.
# It learns TempPath from appsettings.json two folders up (or BELTADOR_APPSETTINGS), as the real one,
# and logs each request to logs_python/<yyyy-MM-dd>.log beside that file.
# What it does not do: microscopy formats (.nd2, .zvi, .czi, ...), pyramids, AI training and 3D
# reconstruction (a training walks its epochs and writes the files the server reads; a 3D object
# is the annotations extruded). Without an image library it reads sizes from PNG, JPEG, GIF and TIFF headers and
# serves the source image's own bytes as its one tile and its thumbnail; any other format ends in
# a clear error.
import cgi
import glob
import json
import os
import shutil
import struct
import sys
import threading
import time
import urllib.parse
import urllib.request
import zlib
from http.server import BaseHTTPRequestHandler, HTTPServer
from socketserver import ThreadingMixIn

HERE = os.path.dirname(os.path.abspath(__file__))
FORMATS = ["png", "jpg", "jpeg", "gif", "tif", "tiff"]


# ---------- settings ----------

def settings_file():
    return os.environ.get("BELTADOR_APPSETTINGS") or os.path.join(HERE, "..", "..", "appsettings.json")


def load_settings():
    path = settings_file()
    with open(path, encoding="utf-8-sig") as f:
        settings = json.load(f).get("AppSettings", {})
    base = os.path.dirname(os.path.abspath(path))
    for key in ("TempPath", "StoragePath", "AppPath", "GalleryOutputPath"):
        if settings.get(key):
            settings[key] = os.path.join(os.path.abspath(os.path.join(base, settings[key])), "")
    return settings


SETTINGS = {}


def temp_path(*parts):
    return os.path.join(SETTINGS["TempPath"], *parts)


# ---------- images ----------

def image_size(fn):
    """(width, height, bit depth, channels) read from the file header."""
    with open(fn, "rb") as f:
        head = f.read(32)
        if head.startswith(b"\x89PNG\r\n\x1a\n"):
            w, h, depth, color = struct.unpack(">IIBB", head[16:26])
            return w, h, depth, {0: 1, 2: 3, 3: 3, 4: 2, 6: 4}.get(color, 3)
        if head[:6] in (b"GIF87a", b"GIF89a"):
            w, h = struct.unpack("<HH", head[6:10])
            return w, h, 8, 3
        if head[:2] == b"\xff\xd8":
            f.seek(2)
            while True:
                marker = f.read(2)
                if len(marker) < 2 or marker[0] != 0xFF:
                    break
                length = struct.unpack(">H", f.read(2))[0]
                if 0xC0 <= marker[1] <= 0xCF and marker[1] not in (0xC4, 0xC8, 0xCC):
                    depth, h, w, comps = struct.unpack(">BHHB", f.read(6))
                    return w, h, depth, comps
                f.seek(length - 2, 1)
        if head[:4] in (b"II*\x00", b"MM\x00*"):
            end = "<" if head[:2] == b"II" else ">"
            f.seek(struct.unpack(end + "I", head[4:8])[0])
            tags = {}
            for _ in range(struct.unpack(end + "H", f.read(2))[0]):
                tag, typ, count, value = struct.unpack(end + "HHI4s", f.read(12))
                tags[tag] = struct.unpack(end + ("H" if typ == 3 else "I"), value[:2 if typ == 3 else 4])[0]
            return tags[256], tags[257], tags.get(258, 8), tags.get(277, 1)
    raise ValueError("Unsupported image format: " + os.path.basename(fn))


def meta_data(fn, file_id, scene):
    w, h, depth, channels = image_size(fn)
    names = ["Red", "Green", "Blue", "Alpha"] if channels >= 3 else ["Gray", "Alpha"]
    colors = ["#ff0000", "#00ff00", "#0000ff", "#ffffff"] if channels >= 3 else ["#ffffff", "#ffffff"]
    return {
        "FileName": os.path.basename(fn), "Scene": int(scene), "ImporterVersion": 1, "MaxLevel": 0,
        "SizeX": w, "SizeY": h, "SizeZ": 1, "SizeC": channels, "SizeT": 1, "SizeS": 1, "BitDepth": depth,
        "Channels": [{"Name": names[i], "Color": colors[i], "High": float(2 ** depth - 1), "Low": 0.0,
                      "Gamma": 1.0, "Type": "brightfield"} for i in range(channels)],
        "PhysicalSizeX": 1.0, "PhysicalSizeY": 1.0, "PhysicalSizeXUnit": "px", "PhysicalSizeYUnit": "px",
    }


def import_image(file_id, filename, scene):
    """Lays out TempPath/files/<id>/ for the viewer; the one tile is the image itself."""
    print('[MESSAGE]{"Progress": 0.0}', flush=True)
    meta = meta_data(filename, file_id, scene)
    folder = temp_path("files", file_id)
    for sub in ("region", "region_raw"):
        os.makedirs(os.path.join(folder, sub), exist_ok=True)
        shutil.copyfile(filename, os.path.join(folder, sub, "0_0_0_0.jpg"))
    print('[MESSAGE]{"Progress": 0.5}', flush=True)
    for name in ("thumbnail.jpg", "label.jpg"):
        shutil.copyfile(filename, os.path.join(folder, name))
    with open(os.path.join(folder, "meta.json"), "w") as f:
        json.dump(meta, f)
    with open(os.path.join(folder, "IMPORTED"), "w") as f:
        f.write(filename)
    print('[MESSAGE]{"Progress": 1.0}', flush=True)


def npy_to_png(path):
    """A 2D or 3D uint8/bool/float .npy array as an 8-bit PNG."""
    with open(path, "rb") as f:
        if f.read(6) != b"\x93NUMPY":
            raise ValueError("not a .npy file")
        major = f.read(2)[0]
        header_len = struct.unpack("<H" if major == 1 else "<I", f.read(2 if major == 1 else 4))[0]
        header = eval(f.read(header_len).decode("latin1"), {"__builtins__": {}}, {"True": True, "False": False})
        data = f.read()
    shape, descr = header["shape"], header["descr"]
    fmt = {"|u1": "B", "|b1": "?", "<f4": "f", "<f8": "d", "<u2": "H", "<i4": "i", "<i8": "q"}[descr]
    values = struct.unpack("<%d%s" % (len(data) // struct.calcsize(fmt), fmt), data)
    top = max(values) or 1
    if fmt != "B":
        values = [int(255 * v / top) if top > 255 or fmt in "fd?" else int(v) for v in values]
    h, w = shape[0], shape[1]
    channels = shape[2] if len(shape) > 2 else 1
    color = {1: 0, 3: 2, 4: 6}[channels]
    rows = b"".join(b"\x00" + bytes(values[y * w * channels:(y + 1) * w * channels]) for y in range(h))

    def chunk(kind, body):
        return struct.pack(">I", len(body)) + kind + body + struct.pack(">I", zlib.crc32(kind + body) & 0xFFFFFFFF)
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, color, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


# ---------- annotations ----------

def annotation_files(job_id):
    return glob.glob(os.path.join(temp_path("projects", job_id, "Annotations"), "*.json"))


def read_annotations(job_id, file_id):
    path = temp_path("projects", job_id, "Annotations", file_id + ".json")
    if not os.path.exists(path):
        return []
    with open(path, encoding="utf-8-sig") as f:
        return json.load(f) or []


def polygons(annotation):
    geo = annotation.get("GeoJSON") or {}
    coords = geo.get("coordinates") or []
    return [c for c in coords if c] if geo.get("type") == "MultiPolygon" else ([coords] if coords else [])


def bounds(points):
    xs = [p[0] for ring in points for p in ring]
    ys = [p[1] for ring in points for p in ring]
    return {"minX": min(xs), "minY": min(ys), "maxX": max(xs), "maxY": max(ys)}


# ---------- webhooks ----------

def webhook(url, **values):
    if url:
        query = urllib.parse.urlencode({k: v if isinstance(v, str) else json.dumps(v) for k, v in values.items()})
        try:
            urllib.request.urlopen(url + ("&" if "?" in url else "?") + query, timeout=30).read()
        except Exception as error:
            print("webhook failed:", error, file=sys.stderr)


# ---------- server ----------

class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        """A line a request, as the server's own logs: logs_python/<yyyy-MM-dd>.log beside its settings."""
        line = "%s|INFO|beltador|%s\n" % (time.strftime("%Y-%m-%d %H:%M:%S"), fmt % args)
        sys.stderr.write(line)
        folder = os.path.join(os.path.dirname(os.path.abspath(settings_file())), "logs_python")
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, time.strftime("%Y-%m-%d") + ".log"), "a") as f:
            f.write(line)

    def answer(self, body, status=200, kind="application/json"):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def form(self):
        kind = self.headers.get("Content-Type", "")
        length = int(self.headers.get("Content-Length") or 0)
        if kind.startswith("multipart/"):
            fields = cgi.FieldStorage(fp=self.rfile, headers=self.headers, environ={"REQUEST_METHOD": "POST"})
            return {k: fields.getvalue(k) for k in fields.keys()}
        raw = self.rfile.read(length).decode() if length else ""
        if kind.startswith("application/json"):
            return json.loads(raw or "{}")
        return {k: v[0] for k, v in urllib.parse.parse_qs(raw, keep_blank_values=True).items()}

    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        self.route(url.path, {k: v[0] for k, v in urllib.parse.parse_qs(url.query, keep_blank_values=True).items()})

    def do_POST(self):
        self.route(urllib.parse.urlparse(self.path).path, self.form())

    def route(self, path, args):
        handler = ROUTES.get(path[len("/api/v1/"):] if path.startswith("/api/v1/") else None)
        if handler is None:
            return self.answer({"Error": "Unknown route " + path}, 404)
        try:
            result = handler(args)
        except Exception as error:
            return self.answer({"Payload": "", "Error": "%s: %s" % (type(error).__name__, error)}, 500)
        if isinstance(result, tuple):
            self.answer(*result)
        else:
            self.answer(result)


def source_bytes(args):
    file_id, fn = args.get("id", ""), args.get("fn", "")
    if fn and os.path.exists(fn):
        image_size(fn)
        with open(fn, "rb") as f:
            return f.read(), 200, "image/jpeg"
    cached = temp_path("files", file_id, "thumbnail.jpg")
    if os.path.exists(cached):
        with open(cached, "rb") as f:
            return f.read(), 200, "image/jpeg"
    return {"Error": "File not found: " + fn}, 404


def render_region(args):
    if int(args.get("level", 0)) or int(args.get("x", 0)) or int(args.get("y", 0)) or int(args.get("page", 0)):
        return {"Error": "The stand-in serves one tile (0_0_0_0) per image"}, 404
    return source_bytes(args)


def reload_settings(args):
    SETTINGS.clear()
    SETTINGS.update(load_settings())
    return {"Success": True, "TempPath": SETTINGS.get("TempPath"), "StoragePath": SETTINGS.get("StoragePath")}


def init_python_modules(args):
    modules = sorted(os.path.basename(os.path.dirname(p)) for p in glob.glob(os.path.join(HERE, "..", "*", "main.py")))
    return {"Success": True, "Modules": modules}


def annotation_counts(args):
    wanted = set(filter(None, (args.get("fileIds") or "").split(",")))
    counts = {}
    for path in annotation_files(args["jobId"]):
        file_id = os.path.splitext(os.path.basename(path))[0]
        if not wanted or file_id in wanted:
            counts[file_id] = sum(len(polygons(a)) for a in read_annotations(args["jobId"], file_id))
    return {"counts": counts}


def get_annotations(args):
    box = [int(args.get(k, 0)) for k in ("minX", "maxX", "minY", "maxY")]
    limit = int(args.get("maxResults", 0))
    found = []
    for annotation in read_annotations(args["jobId"], args["fileId"]):
        kept = [p for p in polygons(annotation)
                if box[1] <= box[0] or (lambda b: b["maxX"] >= box[0] and b["minX"] <= box[1] and b["maxY"] >= box[2] and b["minY"] <= box[3])(bounds(p))]
        if kept:
            found.append(dict(annotation, GeoJSON={"type": "MultiPolygon", "coordinates": kept}))
        if limit and len(found) >= limit:
            break
    return found


def object_polygon_bounds(args):
    for annotation in read_annotations(args["jobId"], args["fileId"]):
        if annotation.get("Id") == int(args["structureId"]):
            return bounds(polygons(annotation)[int(args["polygonIndex"])])
    return {"Error": "No such polygon"}, 404


def export_gallery(args):
    project_dir = temp_path("projects", args["id"])
    with open(os.path.join(project_dir, "project.json"), encoding="utf-8-sig") as f:
        project = json.load(f)
    target = os.path.join(project_dir, "gallery", args["file_id"])
    os.makedirs(target, exist_ok=True)
    entry = next(f for f in project.get("Files", []) if f.get("Id") == args["file_id"])
    summary = {}
    for annotation in read_annotations(args["id"], args["file_id"]):
        summary.setdefault(str(annotation.get("Id")), []).extend(bounds(p) for p in polygons(annotation))
    if entry.get("SourcePath") and os.path.exists(entry["SourcePath"]):
        shutil.copyfile(entry["SourcePath"], os.path.join(target, os.path.basename(entry["SourcePath"])))
    write_json(os.path.join(target, "objects.json"), summary)
    return {"Payload": target, "Error": ""}


def catalog_path():
    return temp_path("custom_models", "unverified_models", "data.json")


def read_catalog():
    if not os.path.exists(catalog_path()):
        return []
    with open(catalog_path(), encoding="utf-8-sig") as f:
        return json.load(f)


def get_model_metadata(args):
    """The catalog entry of the model whose folder model_path names."""
    name = os.path.basename(os.path.normpath(args["model_path"]))
    entry = next((m for m in read_catalog() if m.get("name") == name), None)
    return {"Payload": json.dumps(entry), "Error": ""} if entry else {"Payload": "", "Error": "Model not in the catalog: " + name}


def update_model(args, key, value):
    catalog = read_catalog()
    entry = next((m for m in catalog if m.get("name") == args["model_name"]), None)
    if entry is None:
        return {"Payload": "", "Error": "Model not in the catalog: " + args["model_name"]}
    version = next((v for v in entry.setdefault("versions", []) if v.get("version") == args["version_label"]), None)
    if version is None:
        return {"Payload": "", "Error": "No version %s of %s" % (args["version_label"], args["model_name"])}
    version[key] = value
    write_json(catalog_path(), catalog)
    return {"Payload": json.dumps(version), "Error": ""}


# ---------- analyses ----------

def rect_polygon(rect):
    x, y, w, h = (int(rect.get(k) or rect.get(k.lower()) or 0) for k in ("X", "Y", "W", "H"))
    return [[[x, y], [x + w, y], [x + w, y + h], [x, y + h], [x, y]]]


def iam(args):
    """Instant analysis: marks the analysed rectangle as an object of the selected structure."""
    config = json.loads(args["config"])
    project = config.get("Project") or {}
    structure = project.get("SelStructureId") or 0
    polygon = rect_polygon(config.get("Rect") or {})
    files = [f for f in project.get("Files") or [] if f.get("Id") in (config.get("FileIds") or [])]
    for index, entry in enumerate(files):
        webhook(args.get("webhookUrl"), jobId=args["jobId"], progress=str((index + 1) / len(files)))
        entry["Annotations"] = (entry.get("Annotations") or []) + [
            {"Id": structure, "GeoJSON": {"type": "MultiPolygon", "coordinates": [polygon]}, "Intensity": 0}]
    stdout = "%s: %d object(s) added to structure %s" % (config.get("Name"), len(files), structure)
    return {"Stdout": stdout, "Error": None if files else "No file of the project was selected", "Project": project if files else None}


def spectral_analysis(args):
    """Mean and range of each spectrum the settings carry."""
    settings = json.loads(args.get("spectralSettings") or "{}")
    spectra = settings.get("Spectra") or settings.get("spectra") or []
    result = [{"Mean": sum(s) / len(s), "Min": min(s), "Max": max(s)} for s in spectra if s]
    webhook(args.get("webhookUrl"), jobId=str(settings.get("JobId") or settings.get("jobId") or ""), progress="1")
    return {"Success": True, "Spectra": result}


def tile_export(args):
    """One tile per annotated object of the requested files: its bounds and the image it lies on."""
    export = json.loads(args["exportObject"])
    project_id = export.get("ProjectId") or export.get("projectId")
    file_ids = export.get("FileIds") or export.get("fileIds") or [export.get("FileId") or export.get("fileId")]
    structures = export.get("StructureIds") or export.get("structureIds")
    target = os.path.join(SETTINGS.get("GalleryOutputPath") or temp_path("gallery"), "tiles", project_id)
    os.makedirs(target, exist_ok=True)
    tiles = []
    for index, file_id in enumerate(file_ids):
        for annotation in read_annotations(project_id, file_id):
            if structures is None or annotation.get("Id") in structures:
                tiles += [dict(bounds(p), fileId=file_id, structureId=annotation.get("Id")) for p in polygons(annotation)]
        webhook(args.get("webhookUrl"), jobId=args["jobId"], progress=str((index + 1) / len(file_ids)))
    with open(os.path.join(target, "tiles.json"), "w") as f:
        json.dump(tiles, f)
    webhook(args.get("webhookUrl"), jobId=args["jobId"], output="Exported %d tiles to %s" % (len(tiles), target))
    return {"Success": True, "Count": len(tiles), "Path": target}


def glb(triangles):
    """A binary glTF holding one mesh of the given triangles (lists of three xyz points)."""
    points = [c for t in triangles for p in t for c in p]
    data = struct.pack("<%df" % len(points), *points)
    lows = [min(points[i::3]) for i in range(3)] if points else [0, 0, 0]
    highs = [max(points[i::3]) for i in range(3)] if points else [0, 0, 0]
    gltf = json.dumps({
        "asset": {"version": "2.0"}, "scene": 0, "scenes": [{"nodes": [0]}], "nodes": [{"mesh": 0}],
        "meshes": [{"primitives": [{"attributes": {"POSITION": 0}}]}],
        "buffers": [{"byteLength": len(data)}], "bufferViews": [{"buffer": 0, "byteLength": len(data)}],
        "accessors": [{"bufferView": 0, "componentType": 5126, "count": len(points) // 3, "type": "VEC3", "min": lows, "max": highs}],
    }).encode()
    gltf += b" " * (-len(gltf) % 4)
    data += b"\0" * (-len(data) % 4)
    chunks = struct.pack("<I4s", len(gltf), b"JSON") + gltf + struct.pack("<I4s", len(data), b"BIN\0") + data
    return struct.pack("<4sII", b"glTF", 2, 12 + len(chunks)) + chunks


def object_path(args):
    return temp_path("projects", args["project_id"], "Object3DModels", args["file_id"] + ".glb")


def generate_3dobject(args):
    """Each annotated polygon extruded over zRange ("min,max") as triangles of its walls."""
    low, high = (float(v) for v in (args.get("zRange") or "0,1").split(","))
    triangles = []
    for annotation in read_annotations(args["project_id"], args["file_id"]):
        for polygon in polygons(annotation):
            ring = polygon[0]
            for (x1, y1), (x2, y2) in zip(ring, ring[1:]):
                triangles += [[(x1, y1, low), (x2, y2, low), (x2, y2, high)], [(x1, y1, low), (x2, y2, high), (x1, y1, high)]]
    body = glb(triangles)
    os.makedirs(os.path.dirname(object_path(args)), exist_ok=True)
    with open(object_path(args), "wb") as f:
        f.write(body)
    return body, 200, "model/gltf-binary"


# ---------- AI training ----------
# Nothing is learnt here: a "training" walks the requested epochs (EPOCH_SECONDS each), with a loss
# computed from the dataset it built from the project's annotations, and writes the files the
# server reads: training_status.json, the dataset, the model folder and its catalog entry.

EPOCH_SECONDS = 0.2
TRAINING = {"jobId": None, "projectId": None, "stop": False, "abortDataset": False}
TRAINING_LOCK = threading.Lock()
TRAINING_DONE = threading.Condition(TRAINING_LOCK)
WAITING = []  # job ids that arrived while a training ran, in order


def now():
    return time.strftime("%Y-%m-%dT%H:%M:%S%z")


def write_json(path, value):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path + ".tmp", "w") as f:
        json.dump(value, f, indent=2)
    os.replace(path + ".tmp", path)


def scheduler_update(job_id, active, **fields):
    """Keeps the job's entry in the training queue file the server shows (custom_models/training_scheduler.json)."""
    path = temp_path("custom_models", "training_scheduler.json")
    if not os.path.exists(path):
        return
    with open(path, encoding="utf-8-sig") as f:
        state = json.load(f)
    for item in state.get("items") or []:
        if item.get("jobId") == job_id:
            item.update(fields, lastUpdatedAt=now())
    state["activeTrainingJobId"] = job_id if active else None
    write_json(path, state)


def project_files(project_id):
    with open(temp_path("projects", project_id, "project.json"), encoding="utf-8-sig") as f:
        project = json.load(f)
    return project, project.get("Files") or []


def selected_structures(params, project):
    chosen = [s.get("id", s.get("Id")) for s in params.get("selStructures") or [] if isinstance(s, dict)]
    return [s for s in project.get("Structures") or [] if s.get("Id") in chosen or (not chosen and s.get("Id") != 0)]


def build_dataset(project_id, project, files, structures, status):
    """Each file's image and a label file of its objects' normalised outlines, per split."""
    root = temp_path("projects", project_id, "dataset")
    classes = {s["Id"]: index for index, s in enumerate(structures)}
    counts = {"train": 0, "valid": 0}
    for index, entry in enumerate(files):
        if TRAINING["abortDataset"]:
            return None
        width, height = image_size(entry["SourcePath"])[:2]
        lines = ["%d %s" % (classes[a["Id"]], " ".join("%.5f %.5f" % (x / width, y / height) for x, y in p[0]))
                 for a in read_annotations(project_id, entry["Id"]) if a.get("Id") in classes for p in polygons(a)]
        for split in (["train", "valid"] if len(files) == 1 else ["valid" if index % 5 == 4 else "train"]):
            os.makedirs(os.path.join(root, split, "images"), exist_ok=True)
            os.makedirs(os.path.join(root, split, "labels"), exist_ok=True)
            shutil.copyfile(entry["SourcePath"], os.path.join(root, split, "images", entry["Id"] + os.path.splitext(entry["SourcePath"])[1]))
            with open(os.path.join(root, split, "labels", entry["Id"] + ".txt"), "w") as f:
                f.write("\n".join(lines))
            counts[split] += len(lines)
        status["dataset"] = {"creating": True, "overallProgress": 100.0 * (index + 1) / len(files)}
        write_json(temp_path("projects", project_id, "training_status.json"), status)
    write_json(os.path.join(root, "annotation_classes.json"), {str(index): s.get("Label") for s, index in zip(structures, range(len(structures)))})
    return counts


def ai_train(args):
    params = json.loads(args["parameterCfg"])
    project_id, job_id = args["projectId"], args["jobId"]
    with TRAINING_LOCK:
        # One training at a time: a later one waits for those before it, then runs.
        WAITING.append(job_id)
        TRAINING_DONE.wait_for(lambda: not TRAINING["jobId"] and WAITING[0] == job_id)
        WAITING.pop(0)
        TRAINING.update(jobId=job_id, projectId=project_id, stop=False, abortDataset=False)
    status_path = temp_path("projects", project_id, "training_status.json")
    model_name = "Custom - " + params.get("metaData", {}).get("modelName", "model")
    scheduler_update(job_id, True, status="preparing_dataset")
    status = {"jobId": job_id, "projectId": project_id, "modelName": params.get("metaData", {}).get("modelName"),
              "modelType": params.get("modelType"), "datasetOnly": bool(params.get("datasetOnly")), "phase": "creating_dataset",
              "startedAt": now(), "heartbeatAt": now(), "trainingFinished": False, "trainingSuccessful": False}
    try:
        project, files = project_files(project_id)
        structures = selected_structures(params, project)
        counts = build_dataset(project_id, project, files, structures, status)
        status["dataset"] = {"creating": False, "overallProgress": 100.0}
        if counts is None or params.get("datasetOnly"):
            status.update(phase="aborted" if counts is None else "finished", aborted=counts is None,
                          trainingFinished=True, trainingSuccessful=counts is not None, heartbeatAt=now())
            write_json(status_path, status)
            scheduler_update(job_id, False, status="completed" if counts is not None else "failed", finishedAt=now())
            return {"Success": counts is not None}
        epochs = int(params.get("advancedSettings", {}).get("epochs") or 3)
        losses = []
        for epoch in range(1, epochs + 1):
            if TRAINING["stop"]:
                break
            losses.append(round((1.0 + 1.0 / (1 + counts["train"])) / (1 + epoch), 4))
            status.update(phase="training", heartbeatAt=now(), training={"epochs": "%d/%d" % (epoch, epochs), "loss": losses[-1]})
            write_json(status_path, status)
            scheduler_update(job_id, True, status="training", currentEpoch=epoch, epochsProgress="%d/%d" % (epoch, epochs))
            webhook(args.get("webhookUrl"), jobId=job_id, progress=str(epoch / epochs))
            time.sleep(EPOCH_SECONDS)
        if TRAINING["stop"]:
            status.update(phase="stopped", trainingFinished=True, trainingSuccessful=False, heartbeatAt=now())
            write_json(status_path, status)
            scheduler_update(job_id, False, status="failed", finishedAt=now())
            return {"Success": False, "Stopped": True}
        folder = temp_path("custom_models", "unverified_models", model_name)
        weights = os.path.join(folder, "best_model.pt")
        write_json(weights, {"model": model_name, "losses": losses, "classes": [s.get("Label") for s in structures]})
        write_json(os.path.join(folder, "metrics", "training_results.json"), {"epochs": len(losses), "loss": losses})
        catalog = [m for m in read_catalog() if m.get("name") != model_name] + [{"name": model_name, "verified": False, "versions": [
            {"modeltype": params.get("modelType"), "version": "001", "structures": [s.get("Label") for s in structures], "epochs": len(losses)}]}]
        write_json(catalog_path(), catalog)
        webhook(args.get("webhookUrl"), jobId=job_id, data={
            "Model": model_name, "WeightsName": "001", "SourcePath": weights, "TrainingObjectsCount": counts["train"],
            "ValidationObjectsCount": counts["valid"], "ValidationLoss": losses[-1], "ValidationMeanIoU": round(1 - losses[-1], 4),
            "Epochs": len(losses), "CustomerName": "", "Structure": ",".join(s.get("Label") or "" for s in structures),
            "BaseWeights": params.get("baseWeights") or "", "Files": {f["Id"]: f.get("FileName") for f in files}, "Datetime": now()})
        status.update(phase="finished", trainingFinished=True, trainingSuccessful=True, heartbeatAt=now())
        write_json(status_path, status)
        scheduler_update(job_id, False, status="completed", finishedAt=now())
        return {"Success": True}
    finally:
        if not status["trainingFinished"]:
            scheduler_update(job_id, False, status="failed", finishedAt=now())
        with TRAINING_LOCK:
            TRAINING.update(jobId=None, projectId=None)
            TRAINING_DONE.notify_all()


def stop_ai_train(args):
    with TRAINING_LOCK:
        active = bool(TRAINING["jobId"])
        TRAINING["stop"] = active
        TRAINING["abortDataset"] = active and args.get("abort_dataset") == "true"
    return {"Success": True, "Active": active}


def finalize_discontinued_train(args):
    """A run that ended without finishing: its staged weights are promoted when they exist."""
    status_path = temp_path("projects", args["projectId"], "training_status.json")
    if not os.path.exists(status_path) or TRAINING["projectId"] == args["projectId"]:
        return {"mode": "offline", "result": False, "alreadyFinished": False}
    with open(status_path) as f:
        status = json.load(f)
    folder = temp_path("custom_models", "unverified_models", "Custom - %s" % status.get("modelName"))
    staged = os.path.exists(os.path.join(folder, "best_model.pt")) or bool(glob.glob(os.path.join(folder, "[0-9][0-9][0-9].pt")))
    already = bool(status.get("trainingFinished"))
    if staged:
        status.update(trainingFinished=True, trainingSuccessful=True, discontinued=False, phase="finished", finalizedAt=now())
        write_json(status_path, status)
    return {"mode": "offline", "result": staged, "alreadyFinished": already}


def ai_train_preflight(args):
    """Counts the objects a training of the selected structures would learn from."""
    params = json.loads(args.get("parameterCfg") or "{}")
    project, files = project_files(args["projectId"])
    structures = selected_structures(params, project)
    counts = {str(s["Id"]): 0 for s in structures}
    for entry in files:
        for annotation in read_annotations(args["projectId"], entry["Id"]):
            if str(annotation.get("Id")) in counts:
                counts[str(annotation.get("Id"))] += len(polygons(annotation))
    write_json(temp_path("projects", args["projectId"], "preflight_cache.json"), {"files": len(files), "objects": counts})
    write_json(temp_path("projects", args["projectId"], "preflight_status.json"), {
        "state": "done", "done": True, "ratio": 1, "message": "%d objects in %d files" % (sum(counts.values()), len(files))})
    return {"Success": True}


ROUTES = {
    "is_running": lambda a: True,
    "supported_image_formats": lambda a: FORMATS,
    "count_scenes": lambda a: (image_size(a["fn"]), {"Count": 1})[1],
    "scene_names": lambda a: (image_size(a["fn"]), {"Data": [os.path.splitext(os.path.basename(a["fn"]))[0]]})[1],
    "meta_data": lambda a: meta_data(a["fn"], a.get("id"), a.get("scene", 0)),
    "render_thumbnail": source_bytes,
    "render_region": render_region,
    "render_slide_attachment": lambda a: source_bytes(a) if a.get("attachmentType") in ("label", "macro", "thumbnail")
    else ({"Error": "Unknown attachment " + str(a.get("attachmentType"))}, 404),
    "reload_settings": reload_settings,
    "init_python_modules": init_python_modules,
    "scan": lambda a: {"Scanners": []},
    "cuda_status": lambda a: {"CudaAvailable": False, "Devices": [], "Message": "No CUDA device on this machine"},
    "annotation_counts": annotation_counts,
    "get_annotations": get_annotations,
    "object_polygon_bounds": object_polygon_bounds,
    "convert_npy_to_png": lambda a: (npy_to_png(a["npy_path"]), 200, "image/png"),
    "export_gallery": export_gallery,
    "get_model_metadata": get_model_metadata,
    "update_model_structure_indices": lambda a: update_model(a, "structure_indices", json.loads(a["structure_indices"])),
    "update_model_inference_option": lambda a: update_model(a, a["option"], a["value"] == "true"),
    "iam": iam,
    "spectral_analysis": spectral_analysis,
    "tileExport": tile_export,
    "generate_3dobject": generate_3dobject,
    "check_3dobject": lambda a: os.path.exists(object_path(a)),
    "ai_train": ai_train,
    "stop_ai_train": stop_ai_train,
    "ai_training_alive": lambda a: {"active": bool(TRAINING["jobId"]), "jobId": TRAINING["jobId"], "projectId": TRAINING["projectId"]},
    "finalize_discontinued_train": finalize_discontinued_train,
    "ai_train_preflight": ai_train_preflight,
}


class Server(ThreadingMixIn, HTTPServer):
    daemon_threads = True


def main(argv):
    SETTINGS.update(load_settings())
    if argv and argv[0] in ("server", "server_debug"):
        Server(("127.0.0.1", int(os.environ.get("BELTADOR_PORT", "8051"))), Handler).serve_forever()
    elif argv and argv[0] == "import":
        args = dict(a[2:].split("=", 1) for a in argv[1:])
        try:
            import_image(args["file_id"], args["filename"], int(args.get("scene", 0)))
        except Exception as error:
            print("Import failed: %s" % error, file=sys.stderr)
            return 1
    else:
        print("usage: main.py server | import --file_id= --filename= --scene=", file=sys.stderr)
        return 2
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
