# STAND-IN for an active-learning (ALM) module <AppPath>modules/active_learning/ (outside this
# repository). Python 3 standard library only. AnalysisController runs it as
#   main.py <configFile>
# It reads the InstantAnalysisConfig JSON in that file and rewrites the same file as an ALModel:
# one coordinate per annotated object of the config's project whose centre lies in its rectangle,
# labelled with the object's structure. No model runs here.
import json
import sys


def main(path):
    with open(path, encoding="utf-8-sig") as f:
        config = json.load(f)
    rect = config.get("Rect") or {}
    x0, y0 = rect.get("X", 0), rect.get("Y", 0)
    x1, y1 = x0 + rect.get("W", 0), y0 + rect.get("H", 0)
    project = config.get("Project") or {}
    structures = {s.get("Id"): s for s in project.get("Structures") or []}
    labels = {k: s.get("Label") for k, s in structures.items()}
    coordinates = []
    for entry in project.get("Files") or []:
        if config.get("FileIds") and entry.get("Id") not in config["FileIds"]:
            continue
        for annotation in entry.get("Annotations") or []:
            geo = annotation.get("GeoJSON") or {}
            shapes = geo.get("coordinates") or []
            for polygon in (shapes if geo.get("type") == "MultiPolygon" else [shapes]):
                ring = polygon[0] if polygon else []
                if not ring:
                    continue
                cx = sum(p[0] for p in ring) / len(ring)
                cy = sum(p[1] for p in ring) / len(ring)
                if x0 <= cx <= x1 and y0 <= cy <= y1:
                    structure = structures.get(annotation.get("Id")) or {}
                    coordinates.append({"X": int(cx), "Y": int(cy), "Id": annotation.get("Id"), "Label": labels.get(annotation.get("Id")),
                                        "Acc": "%.2f" % (1.0 / (1 + len(coordinates))), "ParentLabel": labels.get(structure.get("ParentId")), "StopAL": False})
    print('[MESSAGE]{"Progress": 1.0}', flush=True)
    if not coordinates:
        coordinates.append({"X": x0, "Y": y0, "Id": 0, "Label": None, "Acc": "1.00", "ParentLabel": None, "StopAL": True})
    with open(path, "w") as f:
        json.dump({"Coordinates": coordinates}, f)


if __name__ == "__main__":
    main(sys.argv[1])
