#!/usr/bin/env python3
"""Stand-in for the servers the launcher talks to, for running and testing it on this machine:
the account portal and patch web server (HTTP), the game's login server and its game port.

HTTP (default 8088):
  POST /api/launcher/verify   {identity, password} checked against the accounts file
  GET  /api/live-status       {online, players, races}: the accounts signed in through the login port
  GET  /download/manifest.txt hash<TAB>path<TAB>size for each file of the served client folder (xxHash64)
  GET  /download/<path>       that file of the served client folder
  GET  /full-client.zip       the served client folder as one zip
Login port (default 27831): one JSON object a line each way, {"op": "login", "email", "password"}
  -> {"ok": true, "email", "name", "account_id"} or {"ok": false, "error"}; {"op": "status"} -> {"online", "players"}.
Game port (default 27830): accepts connections.
The accounts file is read again on every request. Standard library only, plus xxhsum (package xxhash).
"""
import argparse
import csv
import io
import json
import os
import socketserver
import subprocess
import sys
import threading
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
RACES = ("Bellato", "Cora", "Accretia")

args = None
signed_in = set()
signed_in_lock = threading.Lock()


def load_accounts():
    with open(args.accounts, newline="", encoding="utf-8") as f:
        return list(csv.DictReader(f, delimiter="\t", quoting=csv.QUOTE_NONE))


def find_account(identity):
    identity = (identity or "").strip().lower()
    for acc in load_accounts():
        if identity and identity in (acc["email"].lower(), acc["name"].lower()):
            return acc
    return None


def check_login(identity, password):
    """Returns (account, None) or (None, code) with code not_found or invalid_password."""
    acc = find_account(identity)
    if acc is None:
        return None, "not_found"
    if acc["password"] != password:
        return None, "invalid_password"
    return acc, None


def served_files():
    root = os.path.abspath(args.client)
    files = []
    for folder, dirs, names in os.walk(root):
        dirs.sort()
        for name in sorted(names):
            full = os.path.join(folder, name)
            files.append((os.path.relpath(full, root).replace(os.sep, "/"), full))
    return files


def manifest():
    files = served_files()
    if not files:
        return ""
    out = subprocess.run(["xxhsum", "-H1", "--"] + [full for _, full in files],
                         capture_output=True, text=True, check=True).stdout.splitlines()
    lines = []
    for (rel, full), line in zip(files, out):
        lines.append("%s\t%s\t%d" % (line.split()[0], rel, os.path.getsize(full)))
    return "\n".join(lines) + "\n"


def live_status():
    races = dict.fromkeys(RACES, 0)
    with signed_in_lock:
        ids = set(signed_in)
    for acc in load_accounts():
        if acc["id"] in ids and acc["race"] in races:
            races[acc["race"]] += 1
    return {"online": True, "players": len(ids), "races": races}


class Http(BaseHTTPRequestHandler):
    # Keeps connections open between requests, as the launcher's HTTP client expects.
    protocol_version = "HTTP/1.1"
    disable_nagle_algorithm = True

    def send(self, code, body, ctype="application/json"):
        if not isinstance(body, bytes):
            body = (json.dumps(body) if ctype == "application/json" else body).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        if urlsplit(self.path).path != "/api/launcher/verify":
            return self.send(404, {"ok": False, "code": "not_found", "message": "No such endpoint."})
        try:
            data = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        except ValueError:
            return self.send(400, {"ok": False, "code": "bad_request", "message": "Body is not JSON."})
        acc, code = check_login(data.get("identity"), data.get("password"))
        if code == "not_found":
            return self.send(404, {"ok": False, "code": code, "message": "No account with that email or username."})
        if code == "invalid_password":
            return self.send(401, {"ok": False, "code": code, "message": "Wrong password."})
        self.send(200, {"ok": True, "email": acc["email"], "name": acc["name"], "account_id": int(acc["id"]),
                        "premium_level": int(acc["premium_level"]), "credits": int(acc["credits"])})

    def do_GET(self):
        path = unquote(urlsplit(self.path).path)
        if path == "/api/live-status":
            return self.send(200, live_status())
        if path == "/download/manifest.txt":
            return self.send(200, manifest(), "text/plain; charset=utf-8")
        if path == "/full-client.zip":
            buf = io.BytesIO()
            with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
                for rel, full in served_files():
                    z.write(full, rel)
            return self.send(200, buf.getvalue(), "application/zip")
        if path.startswith("/download/"):
            root = os.path.abspath(args.client)
            full = os.path.abspath(os.path.join(root, path[len("/download/"):]))
            if full.startswith(root + os.sep) and os.path.isfile(full):
                with open(full, "rb") as f:
                    return self.send(200, f.read(), "application/octet-stream")
        self.send(404, "not found", "text/plain")

    def log_message(self, fmt, *a):
        sys.stderr.write("http: " + (fmt % a) + "\n")


class Login(socketserver.StreamRequestHandler):
    def handle(self):
        for raw in self.rfile:
            try:
                req = json.loads(raw)
            except ValueError:
                reply = {"ok": False, "error": "bad request"}
            else:
                reply = self.answer(req)
            self.wfile.write((json.dumps(reply) + "\n").encode("utf-8"))

    def answer(self, req):
        if req.get("op") == "status":
            return {"online": True, "players": live_status()["players"]}
        if req.get("op") != "login":
            return {"ok": False, "error": "unknown request"}
        acc, code = check_login(req.get("email"), req.get("password"))
        if code == "not_found":
            return {"ok": False, "error": "account not found"}
        if code == "invalid_password":
            return {"ok": False, "error": "wrong password"}
        with signed_in_lock:
            signed_in.add(acc["id"])
        return {"ok": True, "email": acc["email"], "name": acc["name"], "account_id": int(acc["id"])}


class Game(socketserver.BaseRequestHandler):
    def handle(self):
        self.request.recv(1)


class TcpServer(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    global args
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--client", required=True, help="the served client folder")
    p.add_argument("--accounts", default=os.path.join(HERE, "accounts.tsv"))
    p.add_argument("--http", type=int, default=8088)
    p.add_argument("--game", type=int, default=27830)
    p.add_argument("--auth", type=int, default=27831)
    args = p.parse_args()
    servers = [ThreadingHTTPServer(("127.0.0.1", args.http), Http),
               TcpServer(("127.0.0.1", args.game), Game),
               TcpServer(("127.0.0.1", args.auth), Login)]
    for s in servers[1:]:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    print("stand-in servers on 127.0.0.1: http %d, game %d, login %d" % (args.http, args.game, args.auth), flush=True)
    try:
        servers[0].serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
