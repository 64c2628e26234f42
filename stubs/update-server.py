#!/usr/bin/env python3
"""Stand-in for the Supper update server (a host that is not part of this project).

Given a folder and a release number, it lists every file in the folder, builds the manifest that
UpdateCore.Parse reads, signs it with its own RSA key through openssl (PKCS#1 v1.5, SHA-256) and
serves, on 127.0.0.1 only:
  /latest.json      the envelope {"manifest", "signature"}, both base64
  /files/<sha256>   a file's bytes; Range with a matching If-Range gives a 206
It prints SUPPER_CHANNEL=... and SUPPER_MODULUS=... lines for the launcher's settings.

usage: update-server.py FOLDER RELEASE [--port N] [--key FILE]   (the key is made when missing)
"""
import argparse, base64, hashlib, http.server, json, os, subprocess

parser = argparse.ArgumentParser()
parser.add_argument("folder")
parser.add_argument("release", type=int)
parser.add_argument("--port", type=int, default=0)
parser.add_argument("--key", default="update-key.pem")
args = parser.parse_args()

if not os.path.exists(args.key):
    subprocess.run(["openssl", "genrsa", "-out", args.key, "2048"], check=True, capture_output=True)
modulus = subprocess.run(["openssl", "rsa", "-in", args.key, "-noout", "-modulus"],
                         check=True, capture_output=True, text=True).stdout.strip().split("=", 1)[1]

blobs, files = {}, []
for folder, _, names in os.walk(args.folder):
    for name in names:
        full = os.path.join(folder, name)
        with open(full, "rb") as handle:
            sha = hashlib.sha256(handle.read()).hexdigest()
        blobs[sha] = full
        files.append({"path": os.path.relpath(full, args.folder).replace(os.sep, "/"),
                      "sha256": sha, "size": os.path.getsize(full)})
manifest = json.dumps({"schema": 1, "product": "Supper", "release": args.release,
                       "files": sorted(files, key=lambda item: item["path"])}).encode()
signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", args.key], input=manifest,
                           check=True, capture_output=True).stdout
envelope = json.dumps({"manifest": base64.b64encode(manifest).decode(),
                       "signature": base64.b64encode(signature).decode()}).encode()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/latest.json":
            return self.reply(200, envelope)
        sha = self.path[len("/files/"):] if self.path.startswith("/files/") else None
        if sha not in blobs:
            return self.reply(404, b"not found")
        with open(blobs[sha], "rb") as handle:
            data = handle.read()
        wanted = self.headers.get("Range", "")
        if wanted.startswith("bytes=") and self.headers.get("If-Range", '"%s"' % sha) == '"%s"' % sha:
            first, _, last = wanted[len("bytes="):].partition("-")
            start, end = int(first), min(int(last or len(data) - 1), len(data) - 1)
            if start > end:
                return self.reply(416, b"", {"Content-Range": "bytes */%d" % len(data)})
            return self.reply(206, data[start:end + 1], {"Content-Range": "bytes %d-%d/%d" % (start, end, len(data))})
        self.reply(200, data)

    def reply(self, status, body, headers={}):
        self.send_response(status)
        for name, value in headers.items():
            self.send_header(name, value)
        if self.path.startswith("/files/"):
            self.send_header("ETag", '"%s"' % self.path[len("/files/"):])
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
print("SUPPER_CHANNEL=http://127.0.0.1:%d/" % server.server_port)
print("SUPPER_MODULUS=" + base64.b64encode(bytes.fromhex(modulus)).decode(), flush=True)
server.serve_forever()
