#!/usr/bin/env python3
"""Stand-in for the update server (the real one can't be reached here).
Serves the release in stubs/release: python3 update_server.py PORT [RELEASE_DIR]
GET /api/version/v2            JSON: version, downloadUrl, changelog_html, changelog_text
GET /api/version/v2/changelog  the changelog text
GET /update.zip                a zip of the release folder, its files at the zip's root"""
import html, io, json, os, sys, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(sys.argv[1])
RELEASE = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "release")


def changelog():
    with open(os.path.join(RELEASE, "changelog.txt"), encoding="utf-8") as f:
        return f.read()


def release_zip():
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        for folder, _, files in os.walk(RELEASE):
            for name in files:
                path = os.path.join(folder, name)
                z.write(path, os.path.relpath(path, RELEASE))
    return buf.getvalue()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/api/version/v2":
            with open(os.path.join(RELEASE, "resources", "app", "package.json"), encoding="utf-8") as f:
                version = json.load(f)["version"]
            text = changelog()
            body = json.dumps({"version": version, "downloadUrl": f"http://127.0.0.1:{PORT}/update.zip",
                               "changelog_html": "<pre>" + html.escape(text) + "</pre>", "changelog_text": text},
                              ensure_ascii=False).encode("utf-8")
            self.answer(body, "application/json; charset=utf-8")
        elif self.path == "/api/version/v2/changelog":
            self.answer(changelog().encode("utf-8"), "text/plain; charset=utf-8")
        elif self.path == "/update.zip":
            self.answer(release_zip(), "application/zip")
        else:
            self.send_error(404)

    def answer(self, body, kind):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
