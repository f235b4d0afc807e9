#!/usr/bin/env python3
"""Stand-in for the realm portal the WinForms launcher talks to (manifest, login, content index, files).

Answers the JSON that src/WinForms/Manifest.cs and ContentIndex read (see README.md), worked out from
the data folder it is given:
  client/      the game client tree (content index; paths relative to client/)
  optional/    optional patch files and readme.txt (index paths "optional/<file>")
  addons/      addon zips; a plain folder addons/<Name>/ is zipped at start into <Name>.zip
  installers/  installer files; a plain folder is zipped the same way
  launcher/    the launcher build WowLauncher-<launcher.version>.exe
  pages/       web pages (/panel is pages/panel.html, /pages/<file>)
  portal.json  realm, accounts, modules, launcher version and notes, item details, links, sources to compile
Zips and compiled files go to a cache folder outside the data folder. Listens on 127.0.0.1 only.
"""
import argparse, hashlib, json, os, re, secrets, socket, subprocess, sys, tempfile, threading, zipfile
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote, urlsplit

AREAS = ("client", "optional", "addons", "installers", "launcher")


class Portal:
    def __init__(self, data, cache, launcher_build=None):
        self.data, self.cache = os.path.abspath(data), os.path.abspath(cache)
        with open(os.path.join(self.data, "portal.json"), encoding="utf-8") as f:
            self.conf = json.load(f)
        self.tokens = {}                      # token -> user name, in memory only
        self.hashes = {}                      # path -> (size, mtime_ns, sha256)
        self.lock = threading.Lock()
        self.built = {}                       # served path ("addons/X.zip") -> file in the cache
        os.makedirs(self.cache, exist_ok=True)
        for area in ("addons", "installers"):
            folder = os.path.join(self.data, area)
            for name in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
                if os.path.isdir(os.path.join(folder, name)):
                    self.built[f"{area}/{name}.zip"] = self.zip_folder(os.path.join(folder, name), name + ".zip")
        for served, source in self.conf.get("compile", {}).items():
            out = self.compile(os.path.normpath(os.path.join(self.data, source)), served)
            if out: self.built[served] = out
        if launcher_build:
            v = self.conf.get("launcher", {}).get("version")
            if not v: sys.exit("--launcher-build needs launcher.version in portal.json")
            self.built[f"launcher/WowLauncher-{v}.exe"] = os.path.abspath(launcher_build)

    def zip_folder(self, folder, zip_name):
        """Zips the folder's contents (paths relative to it) with fixed times, so the sha256 stays put."""
        out = os.path.join(self.cache, zip_name)
        with zipfile.ZipFile(out, "w", zipfile.ZIP_DEFLATED) as z:
            for root, dirs, files in os.walk(folder):
                dirs.sort()
                for fn in sorted(files):
                    full = os.path.join(root, fn)
                    info = zipfile.ZipInfo(os.path.relpath(full, folder).replace(os.sep, "/"), (2000, 1, 1, 0, 0, 0))
                    info.compress_type = zipfile.ZIP_DEFLATED
                    with open(full, "rb") as f: z.writestr(info, f.read())
        return out

    def compile(self, source, served):
        """Compiles a C# source with mcs; kept while the source is unchanged, so its sha256 stays put."""
        out = os.path.join(self.cache, served.replace("/", "_"))
        stamp = out + ".source-sha256"
        try:
            with open(source, "rb") as f: src_sha = hashlib.sha256(f.read()).hexdigest()
            if os.path.isfile(out) and os.path.isfile(stamp) and open(stamp).read() == src_sha: return out
            subprocess.run(["mcs", "-nologo", "-out:" + out, source], check=True)
        except (OSError, subprocess.CalledProcessError) as e:
            print(f"warning: could not compile {source} ({e}); {served} is not served", file=sys.stderr)
            return None
        with open(stamp, "w") as f: f.write(src_sha)
        return out

    def served(self):
        """Every file served under /files/: the data areas as they are now, plus what was built at start."""
        out = {}
        for area in AREAS:
            top = os.path.join(self.data, area)
            for root, dirs, files in os.walk(top):
                if area in ("addons", "installers"): dirs.clear()   # their folders are served as the zips built at start
                for fn in files:
                    full = os.path.join(root, fn)
                    out[area + "/" + os.path.relpath(full, top).replace(os.sep, "/")] = full
        out.update(self.built)
        return out

    def sha256(self, path):
        st = os.stat(path)
        with self.lock:
            hit = self.hashes.get(path)
        if hit and hit[:2] == (st.st_size, st.st_mtime_ns): return hit[2]
        h = hashlib.sha256()
        with open(path, "rb") as f:
            for block in iter(lambda: f.read(1 << 20), b""): h.update(block)
        with self.lock:
            self.hashes[path] = (st.st_size, st.st_mtime_ns, h.hexdigest())
        return h.hexdigest()

    def realm_up(self, realmlist):
        """The real state: can a TCP connection to the realmlist host:port (3724 when none) be made?"""
        if not realmlist: return None
        host, _, port = realmlist.strip().rpartition(":") if ":" in realmlist else (realmlist.strip(), "", "3724")
        try:
            with socket.create_connection((host, int(port)), timeout=1.0): return True
        except (OSError, ValueError):
            return False

    def item(self, base, path, full, group):
        stem = os.path.splitext(os.path.basename(path))[0]
        url = f"{base}/files/{quote(path)}"
        it = {"id": stem, "name": stem, "description": "", "url": url, "urlInternal": url, "urlExternal": None,
              "sha256": self.sha256(full), "path": "Interface/AddOns" if group == "addons" else None,
              "unpack": path.lower().endswith(".zip"), "ours": True}
        it.update(self.fill(self.conf.get("items", {}).get(path, {}), base))
        return it

    def fill(self, value, base):
        if isinstance(value, str): return value.replace("{portal}", base)
        if isinstance(value, dict): return {k: self.fill(v, base) for k, v in value.items()}
        if isinstance(value, list): return [self.fill(v, base) for v in value]
        return value

    def manifest(self, base):
        files = self.served()
        groups = []
        for gid, gname in (("installers", "Installers"), ("addons", "Addons")):
            items = [self.item(base, p, files[p], gid) for p in sorted(files) if p.startswith(gid + "/")]
            # Links: items published only as a web page, so no sha256 and a url ending in "/" or ".html".
            for link in self.conf.get("links", []):
                if link.get("group") == gid:
                    it = {"id": None, "name": None, "description": "", "url": None, "urlInternal": None,
                          "urlExternal": None, "sha256": None, "path": "Interface/AddOns" if gid == "addons" else None,
                          "unpack": False, "ours": False}
                    it.update({k: v for k, v in self.fill(link, base).items() if k != "group"})
                    items.append(it)
            groups.append({"id": gid, "name": gname, "files": items})
        lconf = self.conf.get("launcher", {})
        version = lconf.get("version")
        launcher = None
        if version:
            launcher = {"version": version, "notes": lconf.get("notes", ""), "x64": None, "x86": None}
            pick = f"launcher/WowLauncher-{version}.exe"
            if pick in files:
                build = {"url": f"{base}/files/{quote(pick)}", "sha256": self.sha256(files[pick])}
                launcher["x64"] = launcher["x86"] = build
        realm = self.conf.get("realm", {})
        return {"version": str(self.conf.get("version", "1")),
                "generated": datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"),
                "realm": {"name": realm.get("name"), "realmlist": realm.get("realmlist"),
                          "up": self.realm_up(realm.get("realmlist"))},
                "groups": groups, "modules": self.fill(self.conf.get("modules", []), base), "launcher": launcher}

    def content_index(self, base):
        files = self.served()
        entries = []
        for p in sorted(files):
            area, _, rel = p.partition("/")
            if area not in ("client", "optional"): continue
            entries.append({"path": rel if area == "client" else p, "size": os.path.getsize(files[p]),
                            "sha256": self.sha256(files[p]), "url": f"{base}/files/{quote(p)}"})
        return {"ok": True, "tree": "client", "base": f"{base}/files/client",
                "count": len(entries), "bytes": sum(e["size"] for e in entries), "files": entries}

    def login(self, username, password):
        for user, pw in self.conf.get("accounts", {}).items():
            if user.lower() == str(username).strip().lower() and secrets.compare_digest(str(pw), str(password)):
                token = secrets.token_urlsafe(24)
                with self.lock: self.tokens[token] = user
                return token, user
        return None, None


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"             # answers "Expect: 100-continue" on the login POST
    portal = None

    def base(self):
        return "http://" + (self.headers.get("Host") or "%s:%d" % self.server.server_address[:2])

    def send_json(self, code, obj):
        body = json.dumps(obj, indent=1).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = unquote(urlsplit(self.path).path)
        if path == "/api/launcher/manifest":
            return self.send_json(200, self.portal.manifest(self.base()))
        if path == "/api/content/player-client":
            auth = self.headers.get("Authorization", "")
            token = auth[7:].strip() if auth.lower().startswith("bearer ") else ""
            with self.portal.lock: ok = token in self.portal.tokens
            if not ok: return self.send_json(401, {"error": "sign in to see the file list"})
            return self.send_json(200, self.portal.content_index(self.base()))
        if path.startswith("/files/"):
            return self.send_file(self.portal.served().get(path[len("/files/"):]))
        if path == "/panel" or path.startswith("/pages/"):
            rel = "panel.html" if path == "/panel" else path[len("/pages/"):]
            pages = os.path.join(self.portal.data, "pages")
            full = os.path.normpath(os.path.join(pages, rel))
            if full.startswith(pages + os.sep) and os.path.isfile(full): return self.send_file(full, "text/html; charset=utf-8")
        self.send_json(404, {"error": "not found"})

    def do_POST(self):
        if urlsplit(self.path).path != "/api/launcher/login": return self.send_json(404, {"error": "not found"})
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"null")
            username, password = body["username"], body["password"]
        except (ValueError, TypeError, KeyError):
            return self.send_json(400, {"error": "send {\"username\": ..., \"password\": ...}"})
        token, user = self.portal.login(username, password)
        if token is None: return self.send_json(401, {"error": "wrong user name or password"})
        self.send_json(200, {"token": token, "username": user})

    def send_file(self, full, ctype="application/octet-stream"):
        if not full or not os.path.isfile(full): return self.send_json(404, {"error": "not found"})
        size = os.path.getsize(full)
        m = re.fullmatch(r"bytes=(\d+)-", self.headers.get("Range", "").strip())   # the launcher resumes with "bytes=N-"
        start, end = (int(m.group(1)) if m else 0), size - 1
        if m and start >= size:
            self.send_response(416)
            self.send_header("Content-Range", f"bytes */{size}")
            self.send_header("Content-Length", "0")
            return self.end_headers()
        self.send_response(206 if m else 200)
        self.send_header("Content-Type", ctype)
        self.send_header("Accept-Ranges", "bytes")
        if m: self.send_header("Content-Range", f"bytes {start}-{end}/{size}")
        self.send_header("Content-Length", str(end - start + 1))
        self.end_headers()
        try:
            with open(full, "rb") as f:
                f.seek(start)
                left = end - start + 1
                while left > 0:
                    block = f.read(min(left, 1 << 16))
                    if not block: break
                    self.wfile.write(block)
                    left -= len(block)
        except (BrokenPipeError, ConnectionResetError):
            pass                              # the launcher cancelled; it resumes from its .part file


def main():
    ap = argparse.ArgumentParser(description="Stand-in for the realm portal (see README.md).")
    ap.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "sample"))
    ap.add_argument("--port", type=int, default=8470)
    ap.add_argument("--cache", help="where zips and compiled files go (default: a folder in the temp dir)")
    ap.add_argument("--launcher-build", help="serve this file as WowLauncher-<launcher.version>.exe")
    a = ap.parse_args()
    data = os.path.abspath(a.data)
    cache = a.cache or os.path.join(tempfile.gettempdir(), "portal-stand-in-" + hashlib.sha1(data.encode()).hexdigest()[:10])
    Handler.portal = Portal(data, cache, a.launcher_build)
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    print(f"portal stand-in on http://127.0.0.1:{a.port}/ serving {data} (cache {cache})", flush=True)
    try: server.serve_forever()
    except KeyboardInterrupt: pass


if __name__ == "__main__":
    main()
