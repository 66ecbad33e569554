# STAND-IN for the batch analysis module that the CellCount module type names as its Job
# (outside this repository). Python 3 standard library only. JobScheduler runs it as
#   main.py <projectId> <version> <True|False>
# from modules/CellCount/. It reads TempPath/projects/<id>/project.json and Annotations/*.json,
# counts the annotated objects per structure and writes report.xlsx (a real workbook) and
# charts/scatter.json (an ECharts option with a scatter series); it exits non-zero with the reason
# when the project is missing. No image analysis runs here.
import glob
import json
import os
import sys
import zipfile
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))


def temp_path():
    path = os.environ.get("BELTADOR_APPSETTINGS") or os.path.join(HERE, "..", "..", "appsettings.json")
    with open(path, encoding="utf-8-sig") as f:
        temp = json.load(f)["AppSettings"]["TempPath"]
    return os.path.abspath(os.path.join(os.path.dirname(os.path.abspath(path)), temp))


def load_project(project_id):
    folder = os.path.join(temp_path(), "projects", project_id)
    if not os.path.exists(os.path.join(folder, "project.json")):
        raise SystemExit("Project not found: " + os.path.join(folder, "project.json"))
    with open(os.path.join(folder, "project.json"), encoding="utf-8-sig") as f:
        return folder, json.load(f)


def annotations(folder, file_id):
    path = os.path.join(folder, "Annotations", file_id + ".json")
    if not os.path.exists(path):
        return []
    with open(path, encoding="utf-8-sig") as f:
        return json.load(f) or []


def objects(annotation):
    geo = annotation.get("GeoJSON") or {}
    coords = geo.get("coordinates") or []
    return len([c for c in coords if c]) if geo.get("type") == "MultiPolygon" else (1 if coords else 0)


def write_xlsx(path, rows):
    def cell(value):
        if isinstance(value, (int, float)):
            return "<c><v>%s</v></c>" % value
        return '<c t="inlineStr"><is><t>%s</t></is></c>' % escape(str(value))
    sheet = "".join("<row>%s</row>" % "".join(cell(v) for v in row) for row in rows)
    parts = {
        "[Content_Types].xml": '<?xml version="1.0" encoding="UTF-8"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/xl/workbook.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"/><Override PartName="/xl/worksheets/sheet1.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/></Types>',
        "_rels/.rels": '<?xml version="1.0" encoding="UTF-8"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="xl/workbook.xml"/></Relationships>',
        "xl/workbook.xml": '<?xml version="1.0" encoding="UTF-8"?><workbook xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main" xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"><sheets><sheet name="Counts" sheetId="1" r:id="rId1"/></sheets></workbook>',
        "xl/_rels/workbook.xml.rels": '<?xml version="1.0" encoding="UTF-8"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet" Target="worksheets/sheet1.xml"/></Relationships>',
        "xl/worksheets/sheet1.xml": '<?xml version="1.0" encoding="UTF-8"?><worksheet xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main"><sheetData>%s</sheetData></worksheet>' % sheet,
    }
    with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as z:
        for name, text in parts.items():
            z.writestr(name, text)


def run(project_id, version, eval_only):
    folder, project = load_project(project_id)
    structures = {s.get("Id"): s.get("Label") for s in project.get("Structures") or []}
    files = project.get("Files") or []
    rows = [["File"] + [structures[k] for k in sorted(structures)]]
    points = []
    for index, entry in enumerate(files):
        counts = dict.fromkeys(structures, 0)
        for annotation in annotations(folder, entry["Id"]):
            counts[annotation.get("Id")] = counts.get(annotation.get("Id"), 0) + objects(annotation)
        rows.append([entry.get("FileName") or entry["Id"]] + [counts[k] for k in sorted(structures)])
        points.append([index, sum(counts.values())])
        print("%s: %s" % (entry.get("FileName"), counts), flush=True)
        print('[MESSAGE]{"Progress": %.3f}' % ((index + 1) / max(len(files), 1)), flush=True)
    write_xlsx(os.path.join(folder, "report.xlsx"), rows)
    os.makedirs(os.path.join(folder, "charts"), exist_ok=True)
    with open(os.path.join(folder, "charts", "scatter.json"), "w") as f:
        json.dump({"title": {"text": "Objects per file"}, "xAxis": {"type": "value"}, "yAxis": {"type": "value"},
                   "series": [{"type": "scatter", "name": project.get("Name") or project_id, "data": points}]}, f)
    print("Report written for %d files (version %s, evaluation only %s)" % (len(files), version, eval_only), flush=True)


if __name__ == "__main__":
    if len(sys.argv) != 4:
        sys.exit("usage: main.py <projectId> <version> <True|False>")
    run(*sys.argv[1:])
