# STAND-IN for the assistant sidecar modules/beltador_llm/main.py (outside this repository).
# Python 3 standard library only; no language model runs here. It answers the routes LlmService
# calls on BELTADOR_LLM_PORT, each from its request and its own state: the catalog is what stands
# in its models folder (BELTADOR_LLM_MODELS_PATH), a download writes the model's folder there, the
# selected model is remembered, and a chat reply is built from the messages it got.
import json
import os
import sys
import threading
from http.server import BaseHTTPRequestHandler, HTTPServer
from socketserver import ThreadingMixIn

MODELS = os.environ.get("BELTADOR_LLM_MODELS_PATH") or os.path.join(os.getcwd(), "models")
STATE = {"selectedModelId": "", "loadedModelId": "", "download": None}
LOCK = threading.Lock()


def catalog():
    os.makedirs(MODELS, exist_ok=True)
    models = []
    for name in sorted(os.listdir(MODELS)):
        folder = os.path.join(MODELS, name)
        size = sum(os.path.getsize(os.path.join(root, f)) for root, _, files in os.walk(folder) for f in files)
        models.append({"id": name, "name": name, "sizeBytes": size,
                       "downloaded": os.path.exists(os.path.join(folder, "model.json"))})
    return {"models": models}


def status():
    with LOCK:
        return {"loadedModelId": STATE["loadedModelId"], "selectedModelId": STATE["selectedModelId"],
                "loading": False, "download": STATE["download"], "device": {"kind": "cpu", "name": "CPU"}}


def download(body):
    model_id = (body.get("modelId") or "").strip()
    if not model_id or os.path.basename(model_id) != model_id:
        return {"success": False, "error": "Invalid model id"}
    folder = os.path.join(MODELS, model_id)
    os.makedirs(folder, exist_ok=True)
    with LOCK:
        STATE["download"] = {"modelId": model_id, "progress": 0.0, "cancelled": False}
    # Nothing can be fetched here: the "download" writes the model's description in steps.
    with open(os.path.join(folder, "model.json"), "w") as f:
        json.dump({"id": model_id}, f)
    with LOCK:
        if STATE["download"] and not STATE["download"]["cancelled"]:
            STATE["download"]["progress"] = 1.0
    return {"success": True, "modelId": model_id}


def download_cancel(body):
    with LOCK:
        current = STATE["download"]
        if current and current["progress"] < 1.0:
            current["cancelled"] = True
        STATE["download"] = None
    return {"success": True, "cancelled": current["modelId"] if current and current["cancelled"] else ""}


def select(body):
    model_id = body.get("modelId") or ""
    if not os.path.exists(os.path.join(MODELS, model_id, "model.json")):
        return {"success": False, "error": "Model is not downloaded: " + model_id}
    with LOCK:
        STATE["selectedModelId"] = STATE["loadedModelId"] = model_id
    return {"success": True, "selectedModelId": model_id}


def chat(body):
    with LOCK:
        model = STATE["loadedModelId"]
    if not model:
        return {"success": False, "error": "No model is selected"}
    messages = body.get("messages") or []
    last = next((m.get("content", "") for m in reversed(messages) if m.get("role") == "user"), "")
    notes = (body.get("releaseNotes") or "").strip().splitlines()
    reply = "[%s, %s] You asked: %s" % (model, body.get("agentId") or "default", last)
    if notes:
        reply += "\nLatest release: " + notes[0]
    if body.get("extraContext") is not None:
        reply += "\nContext keys: " + ", ".join(sorted(body["extraContext"])) if isinstance(body["extraContext"], dict) else ""
    return {"success": True, "reply": reply, "messageCount": len(messages), "version": body.get("version", "")}


GET = {"/api/v1/is_running": lambda: True, "/api/v1/status": status, "/api/v1/catalog": catalog}
POST = {"/api/v1/download": download, "/api/v1/download_cancel": download_cancel, "/api/v1/select": select, "/api/v1/chat": chat}


class Handler(BaseHTTPRequestHandler):
    def answer(self, body, code=200):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        route = GET.get(self.path.split("?")[0])
        self.answer(route() if route else {"error": "Unknown route"}, 200 if route else 404)

    def do_POST(self):
        route = POST.get(self.path.split("?")[0])
        length = int(self.headers.get("Content-Length") or 0)
        body = json.loads(self.rfile.read(length) or b"{}")
        self.answer(route(body) if route else {"error": "Unknown route"}, 200 if route else 404)


class Server(ThreadingMixIn, HTTPServer):
    daemon_threads = True


if __name__ == "__main__" and sys.argv[1:2] in (["server"], ["server_debug"]):
    Server(("127.0.0.1", int(os.environ.get("BELTADOR_LLM_PORT", "8052"))), Handler).serve_forever()
