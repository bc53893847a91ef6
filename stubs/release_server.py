"""A stand-in for the release server the updater asks (GitHub's releases API), bound to 127.0.0.1.

    python3 release_server.py serve --folder DIR --tag v1.1.0 [--port 0] [--notes TEXT] [--wrong-digest]
    python3 release_server.py manifest DIR

`serve` builds the release's zip from DIR, laid out as an installed copy is (the program, and files/ with the
builder's scripts): every file under "GARVALIA Recompiled/", and files/release-manifest.txt listing
"<sha256> <size> <path>" for each. It answers GET /releases/latest in the API's format (tag_name, html_url, body, and an
asset with its browser_download_url, size and sha256 digest) and serves the zip. Its first line of output is the
address to put in GARVALIA_UPDATE_URL. --wrong-digest announces a digest that doesn't match the zip, as a damaged
download would. `manifest` writes DIR/files/release-manifest.txt, the list an installed copy keeps of its own files.
"""
import argparse
import hashlib
import http.server
import io
import json
import os
import sys
import zipfile

ZIP_NAME = "GARVALIA-Recompiled-Windows.zip"
MANIFEST = "files/release-manifest.txt"
TOP = "GARVALIA Recompiled/"


def files_of(folder):
    """Every file under folder but its manifest, as paths with forward slashes."""
    for base, _, names in os.walk(folder):
        for name in names:
            path = os.path.relpath(os.path.join(base, name), folder).replace(os.sep, "/")
            if path != MANIFEST:
                yield path


def manifest_of(folder):
    lines = []
    for path in sorted(files_of(folder)):
        with open(os.path.join(folder, path), "rb") as f:
            data = f.read()
        lines.append(f"{hashlib.sha256(data).hexdigest()} {len(data)} {path}")
    return "\n".join(lines) + "\n"


def zip_of(folder):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as bundle:
        for path in sorted(files_of(folder)):
            bundle.write(os.path.join(folder, path), TOP + path)
        bundle.writestr(TOP + MANIFEST, manifest_of(folder))
    return buffer.getvalue()


def serve(args):
    bundle = zip_of(args.folder)
    digest = hashlib.sha256(bundle + (b"damaged" if args.wrong_digest else b"")).hexdigest()

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            base = f"http://127.0.0.1:{self.server.server_port}"
            if self.path == "/releases/latest":
                body = json.dumps({
                    "tag_name": args.tag,
                    "html_url": f"{base}/releases/tag/{args.tag}",
                    "body": args.notes,
                    "assets": [{
                        "name": ZIP_NAME,
                        "browser_download_url": f"{base}/download/{ZIP_NAME}",
                        "size": len(bundle),
                        "digest": "sha256:" + digest,
                    }],
                }).encode()
                kind = "application/json"
            elif self.path == f"/download/{ZIP_NAME}":
                body, kind = bundle, "application/zip"
            else:
                self.send_error(404)
                return
            self.send_response(200)
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def log_message(self, *_):
            pass

    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"http://127.0.0.1:{server.server_port}/releases/latest", flush=True)
    server.serve_forever()


def main():
    parser = argparse.ArgumentParser(description="A stand-in release server.")
    commands = parser.add_subparsers(dest="command", required=True)
    serving = commands.add_parser("serve")
    serving.add_argument("--folder", required=True)
    serving.add_argument("--tag", required=True)
    serving.add_argument("--port", type=int, default=0)
    serving.add_argument("--notes", default="")
    serving.add_argument("--wrong-digest", action="store_true")
    writing = commands.add_parser("manifest")
    writing.add_argument("folder")
    args = parser.parse_args()
    if args.command == "serve":
        serve(args)
    else:
        os.makedirs(os.path.join(args.folder, "files"), exist_ok=True)
        with open(os.path.join(args.folder, MANIFEST), "w") as f:
            f.write(manifest_of(args.folder))
    return 0


if __name__ == "__main__":
    sys.exit(main())
