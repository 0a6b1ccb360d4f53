#!/usr/bin/env python3
"""Stand-in for the Google Photos Picker API, as GooglePhotosPicker calls it.

The files of --folder are the picked items of any session: GET v1/mediaItems lists
them in pages, each item's bytes are served at its baseUrl (with the =d / =dv suffix),
and DELETE v1/sessions/{id} deletes the session. Only --token is accepted as the
Bearer token; anything else is answered 401.

    python3 google-photos-picker.py --port 8765 --folder ./picked --token secret
"""
import argparse
import datetime
import json
import mimetypes
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlparse

PAGE_SIZE = 2

args = None


def items():
    names = sorted(n for n in os.listdir(args.folder) if os.path.isfile(os.path.join(args.folder, n)))
    result = []
    for name in names:
        mime = mimetypes.guess_type(name)[0] or "application/octet-stream"
        mtime = os.path.getmtime(os.path.join(args.folder, name))
        result.append({
            "id": name,
            "createTime": datetime.datetime.fromtimestamp(mtime, datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"),
            "type": "VIDEO" if mime.startswith("video/") else "PHOTO",
            "mediaFile": {
                "baseUrl": f"http://127.0.0.1:{args.port}/media/{quote(name)}",
                "mimeType": mime,
                "filename": name,
            },
        })
    return result


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, content_type="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorized(self):
        if self.headers.get("Authorization") == "Bearer " + args.token:
            return True
        self.send(401, {"error": {"code": 401, "status": "UNAUTHENTICATED"}})
        return False

    def do_GET(self):
        if not self.authorized():
            return
        url = urlparse(self.path)
        query = parse_qs(url.query)
        if url.path == "/v1/mediaItems":
            if not query.get("sessionId"):
                return self.send(400, {"error": {"code": 400, "message": "sessionId is required"}})
            start = int(query.get("pageToken", ["0"])[0])
            all_items = items()
            page = {"mediaItems": all_items[start:start + PAGE_SIZE]}
            if start + PAGE_SIZE < len(all_items):
                page["nextPageToken"] = str(start + PAGE_SIZE)
            return self.send(200, page)
        if url.path.startswith("/media/"):
            name = unquote(url.path[len("/media/"):])
            for suffix in ("=dv", "=d"):
                if name.endswith(suffix):
                    name = name[:-len(suffix)]
                    break
            path = os.path.join(args.folder, os.path.basename(name))
            if not os.path.isfile(path):
                return self.send(404, {"error": {"code": 404}})
            with open(path, "rb") as f:
                return self.send(200, f.read(), mimetypes.guess_type(name)[0] or "application/octet-stream")
        self.send(404, {"error": {"code": 404}})

    def do_DELETE(self):
        if not self.authorized():
            return
        if urlparse(self.path).path.startswith("/v1/sessions/"):
            return self.send(200, {})
        self.send(404, {"error": {"code": 404}})


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--folder", required=True)
    parser.add_argument("--token", required=True)
    args = parser.parse_args()
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
