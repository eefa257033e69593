#!/bin/sh
# Stand-in for the MxO Revived update server (the maker's, not to be had): over a folder of game files
# it makes a fresh RSA key, a manifest.json of those files, signs it into manifest.json.sig
# (RSA-SHA256, base64, as Core.CheckSignature checks), writes the public key as updater-public-key.xml
# and serves the list and files/ on 127.0.0.1.
#   update-server.sh GAME_FILES SERVE_DIR PORT
set -e
files=$(cd "$1" && pwd); serve=$2; port=$3
rm -rf "$serve"; mkdir -p "$serve"; cp -r "$files" "$serve/files"
openssl genrsa -out "$serve.key.pem" 2048 2>/dev/null
python3 - "$serve" <<'PY'
import base64, datetime, hashlib, json, os, subprocess, sys
serve = sys.argv[1]
now = datetime.datetime.now()
entries = []
for top, dirs, names in os.walk(os.path.join(serve, "files")):
    for n in sorted(names):
        p = os.path.join(top, n)
        data = open(p, "rb").read()
        entries.append({"path": os.path.relpath(p, os.path.join(serve, "files")).replace(os.sep, "/"),
                        "size": len(data), "sha256": hashlib.sha256(data).hexdigest()})
manifest = {"format": 1, "product": "MxO Revived", "build": now.strftime("s%Y%m%d.%H%M"),
            "serial": now.strftime("%Y%m%d%H%M%S"), "date": now.strftime("%Y-%m-%d %H:%M"),
            "files": entries, "launch": {"file": "launcher.exe", "args": "-nopatch"}}
open(os.path.join(serve, "manifest.json"), "w").write(json.dumps(manifest, indent=1))
mod = subprocess.check_output(["openssl", "rsa", "-in", serve + ".key.pem", "-noout", "-modulus"]).decode().strip().split("=")[1]
b64 = lambda b: base64.b64encode(b).decode()
open(os.path.join(serve, "updater-public-key.xml"), "w").write(
    "<RSAKeyValue><Modulus>%s</Modulus><Exponent>%s</Exponent></RSAKeyValue>" % (b64(bytes.fromhex(mod)), b64(b"\x01\x00\x01")))
PY
openssl dgst -sha256 -sign "$serve.key.pem" "$serve/manifest.json" | base64 -w0 > "$serve/manifest.json.sig"
echo "update-server: $(grep -c '"path"' "$serve/manifest.json") file(s) listed, serving $serve on http://127.0.0.1:$port/"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$serve"
