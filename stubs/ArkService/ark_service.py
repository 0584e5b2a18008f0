#!/usr/bin/env python3
"""Stand-in for the Volcengine Ark AI image and video service (the part of it PriviRo calls).

Serves over HTTPS, under /api/v3: GET ping (key probe), GET models (model list),
POST images/generations (draws real PNGs and serves them), and the video tasks
POST/GET/DELETE contents/generations/tasks[/id] (writes a small file that starts as an MP4 does).
Keys, their request rates and the models come from accounts.json beside this file.
Started by start.sh, which also makes and trusts the certificate.
"""
import argparse
import base64
import hashlib
import json
import os
import ssl
import struct
import threading
import time
import uuid
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PREFIX = "/api/v3"
RATIOS = {"16:9", "4:3", "1:1", "3:4", "9:16", "21:9", "adaptive"}
RESOLUTIONS = {"480p", "720p", "1080p"}


class ApiError(Exception):
    def __init__(self, status, code, message):
        super().__init__(message)
        self.status, self.code, self.message = status, code, message


class Service:
    def __init__(self, accounts, media_dir, video_seconds):
        self.keys = accounts["keys"]
        self.models = {m["id"]: m for m in accounts["models"]}
        self.media_dir = media_dir
        self.video_seconds = video_seconds
        self.blocked_words = accounts.get("blockedWords", [])
        self.tasks = {}
        self.calls = {}
        self.lock = threading.Lock()

    def account(self, headers):
        auth = headers.get("Authorization", "")
        key = auth[7:].strip() if auth.startswith("Bearer ") else ""
        if key not in self.keys:
            raise ApiError(401, "AuthenticationError", "The API key in the request is missing or invalid.")
        return key

    def count_request(self, key):
        # Generation calls are limited per key to requestsPerMinute over a sliding minute.
        now = time.monotonic()
        with self.lock:
            recent = [t for t in self.calls.get(key, []) if now - t < 60]
            if len(recent) >= self.keys[key].get("requestsPerMinute", 60):
                self.calls[key] = recent
                raise ApiError(429, "RateLimitExceeded", "Too many requests for this API key; try again later.")
            self.calls[key] = recent + [now]

    def model(self, model_id, domain):
        model = self.models.get(model_id or "")
        if model is None:
            raise ApiError(404, "InvalidEndpointOrModel.NotFound", f"The model {model_id} does not exist.")
        if model["domain"] != domain:
            raise ApiError(400, "InvalidParameter", f"The model {model_id} does not support this API.")
        if not model.get("activated", True):
            raise ApiError(403, "ModelNotOpen", f"The account has not activated the model {model_id}.")
        if model.get("status") == "Overloaded":
            raise ApiError(503, "ServerOverloaded", "The service is overloaded; try again later.")
        return model

    def blocked(self, prompt):
        return any(word in prompt for word in self.blocked_words)

    def save_media(self, data, extension, host):
        name = uuid.uuid4().hex + extension
        with open(os.path.join(self.media_dir, name), "wb") as f:
            f.write(data)
        return f"https://{host}/files/{name}"

    def models_list(self):
        return {"data": [{"id": m["id"]} for m in self.models.values()]}

    def generate_images(self, key, body, host):
        self.count_request(key)
        self.model(body.get("model"), "ImageGeneration")
        prompt = body.get("prompt")
        if not isinstance(prompt, str) or not prompt.strip():
            raise ApiError(400, "MissingParameter", "The prompt is required.")
        width, height = parse_size(body.get("size"))
        images = body.get("image") or []
        inputs = [decode_image(uri) for uri in ([images] if isinstance(images, str) else images)]
        count = 1
        if body.get("sequential_image_generation") == "auto":
            count = max(1, min(15, int((body.get("sequential_image_generation_options") or {}).get("max_images", 1))))
        seed = hashlib.sha256(prompt.encode("utf-8") + b"".join(hashlib.sha256(i).digest() for i in inputs)).digest()
        data = []
        for index in range(count):
            if self.blocked(prompt):
                # The output review withholds a flagged image; its entry carries the error instead.
                data.append({"error": {"code": "OutputImageSensitiveContentDetected",
                                       "message": "The generated image may contain sensitive content."}})
                continue
            png = make_png(width, height, seed[index % 16: index % 16 + 6])
            data.append({"url": self.save_media(png, ".png", host), "size": f"{width}x{height}"})
        return {"data": data}

    def create_video(self, key, body):
        self.count_request(key)
        self.model(body.get("model"), "VideoGeneration")
        content = body.get("content") or []
        text = next((c.get("text") for c in content if c.get("type") == "text"), None)
        frame = next((c for c in content if c.get("type") == "image_url" and c.get("role") == "first_frame"), None)
        if not text or frame is None:
            raise ApiError(400, "MissingParameter", "A text prompt and a first_frame image are required.")
        first_frame = decode_image((frame.get("image_url") or {}).get("url"))
        duration = body.get("duration")
        if not isinstance(duration, int) or not 1 <= duration <= 15:
            raise ApiError(400, "InvalidParameter", "duration must be a whole number of seconds from 1 to 15.")
        if body.get("ratio") not in RATIOS or body.get("resolution") not in RESOLUTIONS:
            raise ApiError(400, "InvalidParameter", "ratio or resolution is not supported.")
        task = {"id": "cgt-" + uuid.uuid4().hex[:20], "key": key, "prompt": text,
                "first_frame": first_frame, "created": time.time(), "state": None}
        with self.lock:
            self.tasks[task["id"]] = task
        return {"id": task["id"]}

    def find_task(self, key, task_id):
        task = self.tasks.get(task_id)
        if task is None or task["key"] != key:
            raise ApiError(404, "ResourceNotFound", f"The task {task_id} does not exist.")
        return task

    def video_status(self, key, task_id, host):
        with self.lock:
            task = self.find_task(key, task_id)
            elapsed = time.time() - task["created"]
            if task["state"] is None and elapsed >= self.video_seconds:
                # The video is made once, when its render time is over.
                if self.blocked(task["prompt"]):
                    task["state"] = "failed"
                    task["error"] = {"code": "OutputVideoSensitiveContentDetected",
                                     "message": "The generated video may contain sensitive content."}
                else:
                    task["state"] = "succeeded"
                    task["video_url"] = self.save_media(make_mp4(task), ".mp4", host)
            status = task["state"] or ("queued" if elapsed < self.video_seconds * 0.3 else "running")
            reply = {"id": task["id"], "status": status}
            if status == "succeeded":
                reply["content"] = {"video_url": task["video_url"]}
            if status == "failed":
                reply["error"] = task["error"]
            return reply

    def cancel_video(self, key, task_id):
        with self.lock:
            task = self.find_task(key, task_id)
            if task["state"] in ("succeeded", "failed"):
                # A finished task cannot be cancelled; its record is deleted instead.
                del self.tasks[task_id]
            else:
                task["state"] = "cancelled"
        return {}


def parse_size(value):
    try:
        width, height = (int(part) for part in str(value).lower().split("x"))
    except ValueError:
        raise ApiError(400, "InvalidParameter", "size must be WIDTHxHEIGHT.")
    if not (64 <= width <= 4096 and 64 <= height <= 4096):
        raise ApiError(400, "InvalidParameter", "size is out of range.")
    return width, height


def decode_image(uri):
    # Inputs arrive as data URIs; the bytes must be a PNG, JPEG or WebP image.
    if not isinstance(uri, str) or not uri.startswith("data:image/") or ";base64," not in uri:
        raise ApiError(400, "InvalidParameter.Image", "Images must be base64 data URIs.")
    try:
        data = base64.b64decode(uri.split(",", 1)[1], validate=True)
    except ValueError:
        raise ApiError(400, "InvalidParameter.Image", "The image data is not valid base64.")
    if not (data.startswith(b"\x89PNG\r\n\x1a\n") or data.startswith(b"\xff\xd8\xff")
            or (data[:4] == b"RIFF" and data[8:12] == b"WEBP")):
        raise ApiError(400, "InvalidParameter.Image", "The image could not be decoded.")
    return data


def make_png(width, height, colors):
    # A vertical gradient between two colours taken from the request's digest.
    top, bottom = colors[:3], colors[3:6]
    rows = []
    for y in range(height):
        t = y / max(1, height - 1)
        pixel = bytes(int(a + (b - a) * t) for a, b in zip(top, bottom))
        rows.append(b"\x00" + pixel * width)

    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xffffffff)
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(b"".join(rows), 6)) + chunk(b"IEND", b""))


def make_mp4(task):
    # ftyp box, then an mdat box holding the first frame and the prompt the video was made from.
    ftyp = b"ftyp" + b"isom" + struct.pack(">I", 512) + b"isomiso2avc1mp41"
    payload = task["first_frame"] + task["prompt"].encode("utf-8")
    return struct.pack(">I", 8 + len(ftyp)) + ftyp + struct.pack(">I", 8 + len(payload)) + b"mdat" + payload


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    service = None

    def log_message(self, fmt, *args):
        print("%s %s" % (self.address_string(), fmt % args), flush=True)

    def send_json(self, status, payload, request_id=None):
        data = json.dumps(payload, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        if request_id:
            self.send_header("X-Request-Id", request_id)
        self.end_headers()
        self.wfile.write(data)

    def handle_api(self, method):
        request_id = uuid.uuid4().hex
        try:
            length = int(self.headers.get("Content-Length") or 0)
            raw = self.rfile.read(length) if length else b""
            if self.path.startswith("/files/") and method == "GET":
                return self.send_file(os.path.basename(self.path))
            if not self.path.startswith(PREFIX + "/"):
                raise ApiError(404, "NotFound", "Unknown path.")
            route = self.path[len(PREFIX):].split("?")[0].rstrip("/")
            key = self.service.account(self.headers)
            host = self.headers.get("Host", "localhost")
            try:
                body = json.loads(raw) if raw else {}
            except ValueError:
                raise ApiError(400, "InvalidParameter", "The body is not valid JSON.")
            tasks = "/contents/generations/tasks"
            if method == "GET" and route == "/ping":
                result = {"status": "ok"}
            elif method == "GET" and route == "/models":
                result = self.service.models_list()
            elif method == "POST" and route == "/images/generations":
                result = self.service.generate_images(key, body, host)
            elif method == "POST" and route == tasks:
                result = self.service.create_video(key, body)
            elif method == "GET" and route.startswith(tasks + "/"):
                result = self.service.video_status(key, route[len(tasks) + 1:], host)
            elif method == "DELETE" and route.startswith(tasks + "/"):
                result = self.service.cancel_video(key, route[len(tasks) + 1:])
            else:
                raise ApiError(404, "NotFound", "Unknown path.")
            self.send_json(200, result, request_id)
        except ApiError as error:
            self.send_json(error.status, {"error": {"code": error.code, "message": error.message}}, request_id)

    def send_file(self, name):
        path = os.path.join(self.service.media_dir, name)
        if not os.path.isfile(path):
            raise ApiError(404, "NotFound", "No such file.")
        with open(path, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "video/mp4" if name.endswith(".mp4") else "image/png")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.handle_api("GET")

    def do_POST(self):
        self.handle_api("POST")

    def do_DELETE(self):
        self.handle_api("DELETE")


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--media", required=True)
    parser.add_argument("--accounts", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "accounts.json"))
    parser.add_argument("--video-seconds", type=float, default=3.0)
    args = parser.parse_args()
    os.makedirs(args.media, exist_ok=True)
    with open(args.accounts, encoding="utf-8") as f:
        Handler.service = Service(json.load(f), args.media, args.video_seconds)
    server = ThreadingHTTPServer(("localhost", args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"Ark service stand-in on https://localhost:{args.port}{PREFIX}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
