#!/usr/bin/env python3
"""Stand-in for the patch host: publishes a signed release and serves it over HTTPS.

It signs with the development key patch-key.pem beside it, whose public half is
src/patch-public-key.xml; a real publisher replaces both.

  patchhost.py publish FILES VERSION NOTES OUT   write FILES as a release in OUT
  patchhost.py serve OUT PORT                    serve OUT on https://localhost:PORT/
"""
import base64, functools, hashlib, http.server, os, ssl, subprocess, sys, tempfile

HERE = os.path.dirname(os.path.abspath(__file__))


def publish(files, version, notes, out):
    os.makedirs(os.path.join(out, "files"), exist_ok=True)
    lines = ["EH1\t%s\t%s" % (version, base64.b64encode(notes.encode()).decode())]
    for folder, dirs, names in os.walk(files):
        dirs.sort()
        for name in sorted(names):
            path = os.path.join(folder, name)
            with open(path, "rb") as f:
                data = f.read()
            digest = hashlib.sha256(data).hexdigest()
            with open(os.path.join(out, "files", digest), "wb") as f:
                f.write(data)
            rel = os.path.relpath(path, files).replace(os.sep, "/")
            lines.append("F\t%s\t%d\t%s" % (digest, len(data), rel))
    manifest = os.path.join(out, "manifest.tsv")
    with open(manifest, "wb") as f:
        f.write(("\n".join(lines) + "\n").encode())
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(HERE, "patch-key.pem"), manifest],
                               check=True, capture_output=True).stdout
    with open(os.path.join(out, "manifest.sig"), "w") as f:
        f.write(base64.b64encode(signature).decode())


def serve(out, port):
    folder = tempfile.mkdtemp()
    key, cert = os.path.join(folder, "key.pem"), os.path.join(folder, "cert.pem")
    # Each certificate gets its own subject: Mono's store files them by subject, so a second
    # "CN=localhost" alone would replace the first.
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                    "-subj", "/CN=localhost/O=" + os.path.basename(folder), "-addext", "subjectAltName=DNS:localhost",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
    subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(port)),
                                             functools.partial(http.server.SimpleHTTPRequestHandler, directory=out))
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("serving %s on https://localhost:%s/" % (out, port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    {"publish": publish, "serve": serve}[sys.argv[1]](*sys.argv[2:])
