#!/usr/bin/env python3
"""Stand-in for the PrinoDor product repository, which can't be had here.

Serves a folder DIR on 127.0.0.1 (standard library only):
  GET /php/<token>/, GET /dotnet/<token>/  the Product of that family, built from the files at
      DIR/<family>/<version>/<subversion>/<file>; 401 when <token> is not a line of DIR/tokens
      (this server never writes that file: whoever lays out DIR sets which tokens it accepts)
  GET /files/<family>/<version>/<subversion>/<file>  the file's bytes, 404 where there is none
Usage: repository.py DIR [--port 8765]
"""
import argparse
import hashlib
import json
import os
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def folders(path):
    return sorted(n for n in os.listdir(path) if os.path.isdir(os.path.join(path, n))) if os.path.isdir(path) else []


def sha256(path):
    digest = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(1 << 16), b""):
            digest.update(block)
    return digest.hexdigest()


def product(root, family, base):
    family_dir = os.path.join(root, family)
    versions = []
    for version in folders(family_dir):
        subversions = []
        for subversion in folders(os.path.join(family_dir, version)):
            folder = os.path.join(family_dir, version, subversion)
            files = []
            for name in sorted(os.listdir(folder)):
                if os.path.isfile(os.path.join(folder, name)):
                    relative = f"{version}/{subversion}/{name}"
                    files.append({"Name": name, "Url": f"{base}/files/{family}/{urllib.parse.quote(relative)}",
                                  "Hash": sha256(os.path.join(folder, name)), "RelativePath": relative})
            subversions.append({"Version": subversion, "Files": files})
        versions.append({"Version": version, "SubVersions": subversions})
    return {"Name": family, "Versions": versions}


def tokens(root):
    try:
        with open(os.path.join(root, "tokens"), encoding="utf-8") as f:
            return {line.strip() for line in f if line.strip()}
    except FileNotFoundError:
        return set()


class Handler(BaseHTTPRequestHandler):
    root = "."

    def answer(self, status, body=b"", kind="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        parts = [urllib.parse.unquote(p) for p in urllib.parse.urlparse(self.path).path.split("/") if p]
        if len(parts) == 2 and parts[0] in ("php", "dotnet"):
            if parts[1] not in tokens(self.root):
                return self.answer(401, b'{"error": "unknown token"}')
            base = f"http://{self.headers['Host']}"
            return self.answer(200, json.dumps(product(self.root, parts[0], base)).encode())
        if len(parts) >= 2 and parts[0] == "files" and ".." not in parts:
            path = os.path.join(self.root, *parts[1:])
            if os.path.isfile(path):
                with open(path, "rb") as f:
                    return self.answer(200, f.read(), "application/octet-stream")
        self.answer(404, b'{"error": "not found"}')


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("dir")
    parser.add_argument("--port", type=int, default=8765)
    args = parser.parse_args()
    Handler.root = os.path.abspath(args.dir)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"Serving {Handler.root} on http://127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
