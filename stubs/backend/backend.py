#!/usr/bin/env python3
"""Stand-in for the launcher backend the Avalonia launcher (src/) talks to: the release manifest
and client file server, the news feed, the account service (register, sign-in, token refresh,
sign-out), launcher-profile sync, problem reports and the settings-sync API.

It works on the data folder it is given and keeps its state there (JSON files), so a restart keeps
accounts, sessions, profiles, sync documents and reports. Standard library only; listens on
127.0.0.1 only.

    python3 stubs/backend/backend.py --data <data folder> [--port 8480]

Data folder: config.json (realm, launcher version, expansions, sync switch), news.json
({"items":[...]}), clients/<build>/... (one client tree per build), and, written by this program,
state/*.json and reports/<ticketId>.json.

Wire format (JSON bodies, camelCase; errors are {"error": "text"}; times as noted):
  GET  /manifest.json            {realm:{name, realmlist}, launcher:{version, downloadPage},
                                  expansions:[{displayName, shortName, build, heroImage?, logoImage?,
                                               fileManifestUrl, fileManifestSha256}]}
  GET  /manifest/<build>.json    {build, files:[{path, size, sha256, url}]}  (its sha256 = fileManifestSha256)
  GET  /files/<build>/<path>     the file; Range: bytes=a-b | a- | -n -> 206 + Content-Range; 416
  GET  /news.json                {items:[{date, category, tag, title, summary, url}]}
  GET  /images/<name>            <data>/images/<name> (heroImage/logoImage in config.json may name "images/<name>")
  POST /auth/register {username, email, password}   -> 200 session | 409 name taken | 400 blank
  POST /auth/login    {username, password}          -> 200 session | 401
  POST /auth/refresh  {refreshToken}                -> 200 session (both tokens new) | 401
  POST /auth/logout   Bearer, optional {refreshToken} -> 204
       session = {accessToken, refreshToken, expiresAt (unix seconds), account:{username, email}}
  GET  /profile   Bearer -> {version, profile}   (version 0, profile null before the first PUT)
  PUT  /profile   Bearer {baseVersion, profile} -> {version: baseVersion+1, profile}
                  | 409 {version, profile} (the stored ones) when baseVersion != stored version
  POST /reports   {message, email?, body?, ...any} -> {ticketId} | 400 when message is blank
  /sync/... Bearer (401 without): see README.md; {key} may be URL-escaped or hold raw '/'.
  GET  /sync/capabilities                 {mode, families:{name:bool}, apiVersion:1}
  GET  /sync/documents                    {documents:[head]}
  GET  /sync/documents/{key}              rev with payloadB64 (the active revision) | 404
  GET  /sync/documents/{key}/revisions    {revisions:[rev]} newest first, no payloadB64 | 404
  PUT  /sync/documents/{key}  {payloadB64, ifMatch?, clientUploadId?, deviceId, deviceLabel}
       -> head | 409 {head} (upload kept as a conflict candidate) | 403 family off | 413 too big
  POST /sync/documents/{key}/restore {fromRevision, ifMatch, clientUploadId, deviceId, deviceLabel}
       -> head | 409 {head} when ifMatch != activeRevision | 404 | 403 when mode is not "on"
"""
import argparse, base64, binascii, datetime, hashlib, hmac, json, os, re, secrets
import threading, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATA = CLIENTS = ""
LOCK = threading.Lock()
HASHES = {}  # (path, size, mtime_ns) -> sha256
MAX_PAYLOAD = 128 << 10  # one settings file, as ModernAccountDataFiles.MaxFileSize


def now_ms():
    return int(time.time() * 1000)


def read_json(path, default):
    try:
        with open(path, encoding="utf-8") as f:
            return json.load(f)
    except FileNotFoundError:
        return default


def write_json(path, value):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    tmp = path + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(value, f, indent=1)
    os.replace(tmp, path)


def state(name, default=None):
    return read_json(os.path.join(DATA, "state", name + ".json"), {} if default is None else default)


def save(name, value):
    write_json(os.path.join(DATA, "state", name + ".json"), value)


def config():
    return read_json(os.path.join(DATA, "config.json"), {})


def sha256_file(path):
    st = os.stat(path)
    key = (path, st.st_size, st.st_mtime_ns)
    if key not in HASHES:
        h = hashlib.sha256()
        with open(path, "rb") as f:
            for chunk in iter(lambda: f.read(1 << 20), b""):
                h.update(chunk)
        HASHES[key] = h.hexdigest()
    return HASHES[key]


# ---------------------------------------------------------------- manifest

def builds():
    if not os.path.isdir(CLIENTS):
        return []
    return sorted(int(d) for d in os.listdir(CLIENTS) if d.isdigit() and os.path.isdir(os.path.join(CLIENTS, d)))


def client_files(build, base):
    root = os.path.join(CLIENTS, str(build))
    files = []
    for dirpath, dirnames, filenames in os.walk(root):
        dirnames.sort()
        for name in sorted(filenames):
            full = os.path.join(dirpath, name)
            rel = os.path.relpath(full, root).replace(os.sep, "/")
            files.append({"path": rel, "size": os.path.getsize(full), "sha256": sha256_file(full),
                          "url": f"{base}/files/{build}/{urllib.parse.quote(rel)}"})
    return files


def file_manifest_bytes(build, files):
    """The exact body of /manifest/<build>.json; its sha256 is fileManifestSha256 in /manifest.json."""
    return json.dumps({"build": build, "files": files}, sort_keys=True, separators=(",", ":")).encode()


def absolute(url, base):
    return url if not url or "://" in url else base + "/" + url.lstrip("/")


def manifest(base):
    cfg = config()
    realm = cfg.get("realm", {})
    known = {int(e["build"]): e for e in cfg.get("expansions", [])}
    expansions, present = [], builds()
    for build in sorted(set(known) | set(present)):
        e = known.get(build, {})
        files = client_files(build, base) if build in present else []
        entry = {"displayName": e.get("displayName", f"Build {build}"), "shortName": e.get("shortName", str(build)),
                 "build": build, "fileManifestUrl": f"{base}/manifest/{build}.json",
                 "fileManifestSha256": hashlib.sha256(file_manifest_bytes(build, files)).hexdigest()}
        for img in ("heroImage", "logoImage"):
            if e.get(img):
                entry[img] = absolute(e[img], base)
        expansions.append(entry)
    launcher = cfg.get("launcher", {})
    return {"realm": {"name": realm.get("name", ""), "realmlist": realm.get("realmlist", "")},
            "launcher": {"version": launcher.get("version", ""),
                         "downloadPage": absolute(launcher.get("downloadPage", ""), base)},
            "expansions": expansions}


def news():
    items = read_json(os.path.join(DATA, "news.json"), {}).get("items", [])
    fields = ("date", "category", "tag", "title", "summary", "url")
    return {"items": [{k: str(i.get(k, "")) for k in fields} for i in items]}


# ---------------------------------------------------------------- accounts

def hash_password(password, salt):
    return hashlib.pbkdf2_hmac("sha256", password.encode(), bytes.fromhex(salt), 200_000).hex()


def new_session(user):
    cfg = config()
    access_life = int(cfg.get("accessTokenSeconds", 3600))
    refresh_life = int(cfg.get("refreshTokenSeconds", 30 * 86400))
    s = {"user": user, "access": secrets.token_urlsafe(32), "refresh": secrets.token_urlsafe(32),
         "accessExp": int(time.time()) + access_life, "refreshExp": int(time.time()) + refresh_life}
    sessions = state("sessions")
    sessions = {k: v for k, v in sessions.items() if v["refreshExp"] > time.time()}
    sessions[s["access"]] = s
    save("sessions", sessions)
    acct = state("accounts")[user]
    return {"accessToken": s["access"], "refreshToken": s["refresh"], "expiresAt": s["accessExp"],
            "account": {"username": acct["username"], "email": acct["email"]}}


def register(body):
    name, password = str(body.get("username") or "").strip(), str(body.get("password") or "")
    if not name or not password:
        return 400, {"error": "A user name and a password are required."}
    accounts = state("accounts")
    if name.lower() in accounts:
        return 409, {"error": "That account name is already taken."}
    salt = secrets.token_hex(16)
    accounts[name.lower()] = {"username": name, "email": str(body.get("email") or ""), "salt": salt,
                              "hash": hash_password(password, salt), "createdAt": int(time.time())}
    save("accounts", accounts)
    return 200, new_session(name.lower())


def login(body):
    acct = state("accounts").get(str(body.get("username") or "").strip().lower())
    if acct is None or not hmac.compare_digest(acct["hash"], hash_password(str(body.get("password") or ""), acct["salt"])):
        return 401, {"error": "Wrong account name or password."}
    return 200, new_session(acct["username"].lower())


def refresh(body):
    sessions = state("sessions")
    for k, s in sessions.items():
        if s["refresh"] == body.get("refreshToken") and s["refreshExp"] > time.time():
            del sessions[k]
            save("sessions", sessions)
            return 200, new_session(s["user"])
    return 401, {"error": "The sign-in has expired; sign in again."}


def logout(token, body):
    sessions = state("sessions")
    kept = {k: s for k, s in sessions.items() if k != token and s["refresh"] != body.get("refreshToken")}
    if len(kept) != len(sessions):
        save("sessions", kept)
    return 204, None


def signed_in(token):
    s = state("sessions").get(token or "")
    return s["user"] if s and s["accessExp"] > time.time() else None


# ---------------------------------------------------------------- profile, reports

def get_profile(user):
    return 200, state("profiles").get(user, {"version": 0, "profile": None})


def put_profile(user, body):
    profiles = state("profiles")
    stored = profiles.get(user, {"version": 0, "profile": None})
    if not isinstance(body.get("profile"), dict):
        return 400, {"error": "profile must be an object"}
    if body.get("baseVersion") != stored["version"]:
        return 409, stored
    profiles[user] = {"version": stored["version"] + 1, "profile": body["profile"]}
    save("profiles", profiles)
    return 200, profiles[user]


def report(user, body):
    if not str(body.get("message") or "").strip():
        return 400, {"error": "The message is empty."}
    ticket = datetime.datetime.now(datetime.timezone.utc).strftime("R-%Y%m%d-") + secrets.token_hex(3).upper()
    write_json(os.path.join(DATA, "reports", ticket + ".json"),
               {"ticketId": ticket, "receivedAt": int(time.time()), "account": user, "report": body})
    return 200, {"ticketId": ticket}


# ---------------------------------------------------------------- settings sync

def capabilities():
    sync = config().get("sync", {})
    return {"mode": sync.get("mode", "on"), "families": sync.get("families", {"bindings": True}), "apiVersion": 1}


def head_of(doc):
    return {k: doc["head"][k] for k in doc["head"]}


def rev_out(rev, payload):
    out = {k: v for k, v in rev.items() if k not in ("payloadB64", "clientUploadId")}
    if payload:
        out["payloadB64"] = rev["payloadB64"]
    return out


def add_revision(doc, kind, payload_b64, body, parent, restored_from=None):
    raw = base64.b64decode(payload_b64)
    rev = {"revision": f"r{len(doc['revisions']) + 1}", "kind": kind, "parentRevision": parent,
           "sha256": hashlib.sha256(raw).hexdigest(), "byteLength": len(raw), "createdAt": now_ms(),
           "deviceId": str(body.get("deviceId") or ""), "deviceLabel": str(body.get("deviceLabel") or ""),
           "restoredFrom": restored_from, "clientUploadId": str(body.get("clientUploadId") or ""),
           "payloadB64": payload_b64}
    doc["revisions"].append(rev)
    return rev


def make_active(doc, rev):
    doc["head"].update(activeRevision=rev["revision"], state="active", sha256=rev["sha256"],
                       byteLength=rev["byteLength"], updatedAt=rev["createdAt"], conflictCandidates=[])


def repeated(doc, body):
    """A retried upload/restore (same clientUploadId) changes nothing and gets the current head."""
    cid = body.get("clientUploadId")
    return bool(cid) and any(r.get("clientUploadId") == cid for r in doc["revisions"])


def sync(method, user, rest, body):
    if rest == "capabilities" and method == "GET":
        return 200, capabilities()
    store = state("sync")
    docs = store.setdefault(user, {})
    if rest == "documents" and method == "GET":
        return 200, {"documents": [head_of(d) for _, d in sorted(docs.items())]}
    if not rest.startswith("documents/"):
        return 404, {"error": "no such endpoint"}
    key, action = rest[len("documents/"):], ""
    for suffix in ("/revisions", "/restore"):
        if key.endswith(suffix):
            key, action = key[:-len(suffix)], suffix[1:]
    doc = docs.get(key)
    cap = capabilities()
    if method == "GET":
        if doc is None:
            return 404, {"error": "no such document"}
        if action == "revisions":
            return 200, {"revisions": [rev_out(r, False) for r in reversed(doc["revisions"])]}
        active = next(r for r in doc["revisions"] if r["revision"] == doc["head"]["activeRevision"])
        return 200, rev_out(active, True)
    if method == "PUT" and not action:
        parts = key.split("/")
        if len(parts) != 7 or parts[0] != "v1" or not all(parts):
            return 400, {"error": "malformed document key"}
        if cap["mode"] not in ("on", "upload-only") or not cap["families"].get(parts[2]):
            return 403, {"error": "sync is off for this family"}
        try:
            raw = base64.b64decode(str(body.get("payloadB64") or ""), validate=True)
        except binascii.Error:
            return 400, {"error": "payloadB64 is not base64"}
        if not raw:
            return 400, {"error": "empty payload"}
        if len(raw) > MAX_PAYLOAD:
            return 413, {"error": "payload too large"}
        if doc is None:
            doc = docs[key] = {"head": {"key": key, "activeRevision": None, "state": "active", "sha256": None,
                                        "byteLength": None, "updatedAt": now_ms(), "conflictCandidates": []},
                               "revisions": []}
        if repeated(doc, body):
            return 200, head_of(doc)
        active = doc["head"]["activeRevision"]
        if active is None or (body.get("ifMatch") == active and doc["head"]["state"] == "active"):
            make_active(doc, add_revision(doc, "normal", body["payloadB64"], body, active))
            save("sync", store)
            return 200, head_of(doc)
        rev = add_revision(doc, "conflict-candidate", body["payloadB64"], body, body.get("ifMatch") or None)
        doc["head"].update(state="conflict", updatedAt=rev["createdAt"])
        doc["head"]["conflictCandidates"].append(rev["revision"])
        save("sync", store)
        return 409, {"head": head_of(doc)}
    if method == "POST" and action == "restore":
        if doc is None:
            return 404, {"error": "no such document"}
        if cap["mode"] != "on" or not cap["families"].get(key.split("/")[2]):
            return 403, {"error": "restore is off for this family"}
        source = next((r for r in doc["revisions"] if r["revision"] == body.get("fromRevision")), None)
        if source is None:
            return 404, {"error": "no such revision"}
        if repeated(doc, body):
            return 200, head_of(doc)
        if body.get("ifMatch") != doc["head"]["activeRevision"]:
            return 409, {"head": head_of(doc)}
        make_active(doc, add_revision(doc, "restore", source["payloadB64"], body, doc["head"]["activeRevision"],
                                      source["revision"]))
        save("sync", store)
        return 200, head_of(doc)
    return 405, {"error": "method not allowed"}


# ---------------------------------------------------------------- HTTP

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def base(self):
        return "http://" + (self.headers.get("Host") or f"127.0.0.1:{self.server.server_port}")

    def token(self):
        auth = self.headers.get("Authorization", "")
        return auth[7:].strip() if auth[:7].lower() == "bearer " else None

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        try:
            value = json.loads(raw) if raw.strip() else {}
        except ValueError:
            return None
        return value if isinstance(value, dict) else None

    def send(self, status, value, extra=None):
        data = value if isinstance(value, bytes) else b"" if value is None else json.dumps(value).encode()
        self.send_response(status)
        if value is not None:
            self.send_header("Content-Type", "application/json; charset=utf-8")
        for k, v in (extra or {}).items():
            self.send_header(k, v)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PUT(self):
        self.route("PUT")

    def route(self, method):
        raw_path = urllib.parse.urlsplit(self.path).path
        path = urllib.parse.unquote(raw_path)
        body = self.body() if method in ("POST", "PUT") else {}
        if body is None:
            return self.send(400, {"error": "the body must be a JSON object"})
        if method == "GET" and path.startswith("/files/"):
            return self.serve_file(path[len("/files/"):])
        status, value = self.answer(method, path, body)
        self.send(status, value, {"WWW-Authenticate": "Bearer"} if status == 401 else None)

    def answer(self, method, path, body):
        get = method == "GET"
        if get and path == "/manifest.json":
            return 200, manifest(self.base())
        m = re.fullmatch(r"/manifest/(\d+)\.json", path)
        if get and m and int(m.group(1)) in builds():
            build = int(m.group(1))
            return 200, file_manifest_bytes(build, client_files(build, self.base()))  # sent byte for byte
        if get and path == "/news.json":
            return 200, news()
        m = re.fullmatch(r"/images/([\w.-]+)", path)
        if get and m and os.path.isfile(os.path.join(DATA, "images", m.group(1))):
            with open(os.path.join(DATA, "images", m.group(1)), "rb") as f:
                return 200, f.read()
        with LOCK:  # everything below reads and writes the state files
            return self.stateful(method, get, path, body)

    def stateful(self, method, get, path, body):
        if method == "POST" and path == "/auth/register":
            return register(body)
        if method == "POST" and path == "/auth/login":
            return login(body)
        if method == "POST" and path == "/auth/refresh":
            return refresh(body)
        if method == "POST" and path == "/auth/logout":
            return logout(self.token(), body)
        if method == "POST" and path == "/reports":
            return report(signed_in(self.token()), body)
        if path == "/profile" or path.startswith("/sync/"):
            user = signed_in(self.token())
            if user is None:
                return 401, {"error": "Sign in first."}
            if path == "/profile":
                return get_profile(user) if get else put_profile(user, body) if method == "PUT" else (405, {"error": "method not allowed"})
            return sync(method, user, path[len("/sync/"):].strip("/"), body)
        return 404, {"error": "not found"}

    def serve_file(self, rest):
        build, _, rel = rest.partition("/")
        root = os.path.realpath(os.path.join(CLIENTS, build))
        full = os.path.realpath(os.path.join(root, rel))
        if not build.isdigit() or not full.startswith(root + os.sep) or not os.path.isfile(full):
            return self.send(404, {"error": "no such file"})
        size = os.path.getsize(full)
        start, end, status = 0, size - 1, 200
        m = re.fullmatch(r"bytes=(\d*)-(\d*)", self.headers.get("Range", "").strip())
        if m and (m.group(1) or m.group(2)):
            if m.group(1):
                start = int(m.group(1))
                end = min(int(m.group(2)), size - 1) if m.group(2) else size - 1
            else:
                start = max(size - int(m.group(2)), 0)
            if start >= size or start > end:
                return self.send(416, {"error": "range not satisfiable"}, {"Content-Range": f"bytes */{size}"})
            status = 206
        self.send_response(status)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Accept-Ranges", "bytes")
        if status == 206:
            self.send_header("Content-Range", f"bytes {start}-{end}/{size}")
        self.send_header("Content-Length", str(end - start + 1))
        self.end_headers()
        with open(full, "rb") as f:
            f.seek(start)
            left = end - start + 1
            while left > 0:
                chunk = f.read(min(left, 1 << 16))
                if not chunk:
                    break
                self.wfile.write(chunk)
                left -= len(chunk)


def main():
    global DATA, CLIENTS
    p = argparse.ArgumentParser(description="Launcher backend stand-in (127.0.0.1 only).")
    p.add_argument("--data", required=True, help="data folder (config.json, news.json, clients/; state is written here)")
    p.add_argument("--port", type=int, default=8480)
    a = p.parse_args()
    DATA = os.path.abspath(a.data)
    CLIENTS = os.path.join(DATA, "clients")
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    print(f"backend stand-in on http://127.0.0.1:{a.port}/ data={DATA} clients={CLIENTS}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
