#!/usr/bin/env python3
"""Stand-in for the DorteRo server (app.dortero.com), written with Python 3's standard library.

It serves, over HTTPS on localhost, what SendPdbsDotNet's Http class calls: email login
(authenticate.php, session cookie), OAuth client login (authorize.php, bearer token), the upload
handshake and DELETE of symbols.php, and the one-time upload address the handshake hands out.
Uploads are kept as <folder>/<dbName>/<appName>-<appVersion>/<symFileName> beside a .json file of
the fields sent for them. The certificate is self-signed for localhost, made with openssl
(stubs/localhost.pem) and added to Mono's trust store with `cert-sync --user`.

    python3 stubs/dortero_server.py --port 8443 --folder /tmp/uploads \
        --user me@example.com:secret --client myclient:mysecret
"""
import argparse
import http.server
import json
import os
import secrets
import shutil
import ssl
import subprocess
import urllib.parse

sessions = set()
tokens = set()
uploads = {}


def form(text):
    return {k: v[0] for k, v in urllib.parse.parse_qs(text).items()}


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, body, headers=()):
        data = body.encode()
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(data)))
        # Kept-alive connections left open would hold up the client's exit.
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length", 0)))

    def fields(self):
        return form(self.body().decode())

    def logged_in(self):
        cookie = self.headers.get("Cookie", "")
        if any(part.strip() in sessions for part in cookie.split(";")):
            return True
        return self.headers.get("Authorization", "") in tokens

    def version_folder(self, f):
        return os.path.join(args.folder, f["dbName"], f["appName"] + "-" + f["appVersion"])

    def do_POST(self):
        path = urllib.parse.urlparse(self.path).path
        if path == "/api/authenticate.php":
            f = self.fields()
            # The client escapes these twice; parse_qs undid the first.
            user = urllib.parse.unquote(f.get("email", "")) + ":" + urllib.parse.unquote(f.get("password", ""))
            if user not in args.user:
                return self.reply(200, "false")
            session = "session=" + secrets.token_hex(16)
            sessions.add(session)
            return self.reply(200, "true", [("Set-Cookie", session + "; Path=/")])
        if path == "/oauth2/authorize.php":
            f = self.fields()
            client = f.get("client_id", "") + ":" + f.get("client_secret", "")
            if f.get("grant_type") != "client_credentials" or client not in args.client:
                return self.reply(401, json.dumps({"error": "invalid_client"}))
            token = secrets.token_hex(16)
            tokens.add("Bearer " + token)
            return self.reply(200, json.dumps({"token_type": "Bearer", "access_token": token}))
        if path == "/api/symbols.php":
            f = self.fields()
            if not self.logged_in():
                return self.reply(200, json.dumps({"Error": "Not logged in"}))
            upload = secrets.token_hex(16)
            uploads[upload] = f
            return self.reply(200, json.dumps({"url": "https://" + self.headers["Host"] + "/upload/" + upload}))
        self.reply(404, "")

    def do_PUT(self):
        f = uploads.pop(self.path[len("/upload/"):], None) if self.path.startswith("/upload/") else None
        data = self.body()
        if f is None:
            return self.reply(403, "")
        folder = self.version_folder(f)
        os.makedirs(folder, exist_ok=True)
        name = os.path.join(folder, os.path.basename(f["symFileName"]))
        with open(name, "wb") as out:
            out.write(data)
        with open(name + ".json", "w") as out:
            json.dump(f, out)
        self.reply(200, "")

    def do_DELETE(self):
        url = urllib.parse.urlparse(self.path)
        if url.path != "/api/symbols.php" or not self.logged_in():
            return self.reply(200, json.dumps({"Error": "Not logged in"}))
        f = form(url.query)
        shutil.rmtree(self.version_folder(f), ignore_errors=True)
        self.reply(200, json.dumps({"Status": "Success"}))


def certificate():
    # Made once and kept beside this file. Mono's store files a certificate under its subject's
    # hash and keeps the first one, so each new certificate gets a subject of its own.
    folder = os.path.dirname(os.path.abspath(__file__))
    cert, key = os.path.join(folder, "localhost.pem"), os.path.join(folder, "localhost.key")
    if not os.path.exists(cert):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/CN=localhost/O=DorteRo stand-in " + secrets.token_hex(4),
                        "-addext", "subjectAltName=DNS:localhost",
                        "-keyout", key, "-out", cert], check=True, capture_output=True)
    subprocess.run(["cert-sync", "--quiet", "--user", cert], check=True, capture_output=True)
    return cert, key


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="DorteRo server stand-in")
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--folder", required=True, help="where uploads are kept")
    parser.add_argument("--user", action="append", default=[], help="EMAIL:PASSWORD")
    parser.add_argument("--client", action="append", default=[], help="CLIENT_ID:SECRET")
    args = parser.parse_args()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(*certificate())
    server = http.server.ThreadingHTTPServer(("localhost", args.port), Handler)
    # The handshake then happens in each request's thread, not in the one that accepts.
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    print("listening on localhost:%d" % args.port, flush=True)
    server.serve_forever()
