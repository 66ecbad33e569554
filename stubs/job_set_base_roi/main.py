# STAND-IN for the base-ROI batch module job_set_base_roi (outside this repository). Python 3
# standard library only. JobScheduler runs it for projects queued as pending_baseroi, as
#   main.py <projectId> <version> False
# For every file of the project it sets the base ROI (structure 0) to the bounding box of the
# file's other annotations, in Annotations/<fileId>.json.
import importlib.util
import json
import os
import sys

spec = importlib.util.spec_from_file_location("cellcount", os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "CellCount", "main.py"))
cellcount = importlib.util.module_from_spec(spec)
spec.loader.exec_module(cellcount)


def run(project_id):
    folder, project = cellcount.load_project(project_id)
    files = project.get("Files") or []
    for index, entry in enumerate(files):
        annotations = [a for a in cellcount.annotations(folder, entry["Id"]) if a.get("Id") != 0]
        points = [p for a in annotations for polygon in (a.get("GeoJSON") or {}).get("coordinates") or [] for ring in polygon for p in ring]
        if points:
            x0, y0 = min(p[0] for p in points), min(p[1] for p in points)
            x1, y1 = max(p[0] for p in points), max(p[1] for p in points)
            roi = [[[x0, y0], [x1, y0], [x1, y1], [x0, y1], [x0, y0]]]
            annotations.insert(0, {"Id": 0, "GeoJSON": {"type": "MultiPolygon", "coordinates": [roi]}, "Intensity": 0})
        with open(os.path.join(folder, "Annotations", entry["Id"] + ".json"), "w") as f:
            json.dump(annotations, f)
        print("%s: base ROI %s" % (entry.get("FileName"), "set" if points else "not set, no annotations"), flush=True)
        print('[MESSAGE]{"Progress": %.3f}' % ((index + 1) / max(len(files), 1)), flush=True)


if __name__ == "__main__":
    if len(sys.argv) != 4:
        sys.exit("usage: main.py <projectId> <version> False")
    run(sys.argv[1])
