#!/usr/bin/env python3
"""Stand-in for Tally's update feed (the published one cannot be reached here).

Serves a folder over https on 127.0.0.1 with a self-signed certificate made for localhost,
and writes the folder's latest.json (version, url, sha256, size, notes) from the installer
file it is given. Point Tally at it with the UpdateFeedUrl setting, https://localhost:PORT,
after trusting the certificate for Mono: cert-sync --user FOLDER/cert.pem

    python3 serve.py --installer Tally-Setup-2.0.0.exe --version 2.0.0 [--port 8443] [--folder DIR]
"""
import argparse, hashlib, http.server, json, os, shutil, ssl, subprocess

parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
parser.add_argument("--installer", required=True, help="the installer to publish (an .exe)")
parser.add_argument("--version", required=True, help="the version the feed announces")
parser.add_argument("--notes", default="", help="release notes shown with the offer")
parser.add_argument("--port", type=int, default=8443)
parser.add_argument("--folder", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "feed"))
args = parser.parse_args()

os.makedirs(args.folder, exist_ok=True)
cert, key = os.path.join(args.folder, "cert.pem"), os.path.join(args.folder, "key.pem")
if not os.path.exists(cert):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                    "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)

name = os.path.basename(args.installer)
published = os.path.join(args.folder, name)
if os.path.abspath(args.installer) != os.path.abspath(published):
    shutil.copyfile(args.installer, published)
with open(published, "rb") as f:
    data = f.read()
manifest = {
    "version": args.version,
    "url": f"https://localhost:{args.port}/{name}",
    "sha256": hashlib.sha256(data).hexdigest(),
    "size": len(data),
    "notes": args.notes,
}
with open(os.path.join(args.folder, "latest.json"), "w") as f:
    json.dump(manifest, f, indent=2)

context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
handler = lambda *a, **k: http.server.SimpleHTTPRequestHandler(*a, directory=args.folder, **k)
server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f"serving {args.folder} at https://localhost:{args.port}/latest.json", flush=True)
server.serve_forever()
