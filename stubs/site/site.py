#!/usr/bin/env python3
"""A stand-in for the game's web site, for trying the launcher on this machine.

It is not the real server: it has no log-in form (sign-in is approved at once), no
accounts beyond the one in account.json, and keeps its state in plain files.

    python3 stubs/site/site.py DATA_DIR [--port N]

It listens on 127.0.0.1 only (port 0 or none: a free port) and prints one line,
{"origin": ..., "pubkey": ...}, then logs requests to stderr. Everything is read
from DATA_DIR at each request, so the JSON there may be edited while it runs.
A link in the data that starts with "/" is served as a full address on this site.
See stubs/README.md for the layout of DATA_DIR.
"""

import argparse
import base64
import hashlib
import html
import json
import os
import re
import secrets
import stat
import threading
import time
import zipfile
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path
from urllib.parse import parse_qs, quote, urlencode, urlsplit

from cryptography.hazmat.primitives import serialization
from cryptography.hazmat.primitives.asymmetric.ed25519 import Ed25519PrivateKey

GAME = "obdera"
EMPTY_SHA = hashlib.sha256(b"").hexdigest()
CODE_LIFETIME = 300  # seconds a sign-in code may wait to be exchanged
SESSION_DAYS = 30
ZIP_TIME = (1980, 1, 1, 0, 0, 0)

DATA = Path(".")
KEY = None
LOCK = threading.Lock()  # guards CODES, the sessions file and the received/ numbering
CODES = {}  # sign-in code -> (challenge, expires at)
HASHES = {}  # (path, size, mtime_ns) -> sha256, so unchanged files are hashed once


class Fail(Exception):
    """An answer of {"error": code, "message": text} with an HTTP status."""

    def __init__(self, status, code, message=""):
        super().__init__(message)
        self.status, self.code, self.message = status, code, message


# --- Reading the data folder ---------------------------------------------

def read_json(path, default=None):
    """The JSON in path, or default when the file is missing."""
    try:
        text = Path(path).read_text(encoding="utf-8")
    except FileNotFoundError:
        return default
    try:
        return json.loads(text)
    except ValueError as e:
        raise Fail(500, "bad_data", f"{Path(path).relative_to(DATA)}: {e}")


def now():
    return datetime.now(timezone.utc)


def iso(when):
    return when.strftime("%Y-%m-%dT%H:%M:%SZ")


def sha256_file(path):
    st = path.stat()
    key = (str(path), st.st_size, st.st_mtime_ns)
    if key not in HASHES:
        h = hashlib.sha256()
        with open(path, "rb") as f:
            for chunk in iter(lambda: f.read(1 << 20), b""):
                h.update(chunk)
        HASHES[key] = h.hexdigest()
    return HASHES[key]


def walk(folder):
    """Every regular file and symlink under folder, as (slash path, Path), sorted."""
    found = []
    for root, dirs, files in os.walk(folder):
        dirs.sort()
        for name in files + [d for d in dirs if os.path.islink(os.path.join(root, d))]:
            full = Path(root, name)
            found.append((full.relative_to(folder).as_posix(), full))
    return sorted(found)


def listing(folder, modes=False):
    """The files under folder as manifest entries, and the symlinks as {path, target}."""
    files, links = [], []
    for rel, full in walk(folder):
        if full.is_symlink():
            target = os.readlink(full)
            if not target.startswith("/"):
                links.append({"path": rel, "target": target})
            continue
        entry = {"path": rel, "size": full.stat().st_size, "sha256": sha256_file(full)}
        if modes:
            entry["mode"] = stat.S_IMODE(full.stat().st_mode)
        files.append(entry)
    return files, links


def zip_of(folder, name):
    """A zip of folder, built once per content and kept under state/zips/."""
    files, links = listing(folder, modes=True)
    tag = hashlib.sha256(json.dumps([files, links], sort_keys=True).encode()).hexdigest()[:16]
    path = DATA / "state" / "zips" / f"{name}-{tag}.zip"
    if not path.exists():
        path.parent.mkdir(parents=True, exist_ok=True)
        tmp = path.with_suffix(f".{threading.get_ident()}.tmp")
        with zipfile.ZipFile(tmp, "w", zipfile.ZIP_DEFLATED) as z:
            for f in files:
                info = zipfile.ZipInfo(f["path"], ZIP_TIME)
                info.external_attr = (stat.S_IFREG | f["mode"]) << 16
                info.compress_type = zipfile.ZIP_DEFLATED
                z.writestr(info, (folder / f["path"]).read_bytes())
            for link in links:
                info = zipfile.ZipInfo(link["path"], ZIP_TIME)
                info.external_attr = (stat.S_IFLNK | 0o777) << 16
                z.writestr(info, link["target"])
        os.replace(tmp, path)
    return path


def safe_name(name):
    return bool(re.fullmatch(r"[A-Za-z0-9][A-Za-z0-9._-]*", name or ""))


def download(folder, name, url):
    """The url, size and sha256 of folder's zip, and its files for one-by-one fetching."""
    archive = zip_of(folder, name)
    return {"url": url, "size": archive.stat().st_size, "sha256": sha256_file(archive),
            "base_url": "/content"}


def platform_entry(version, platform):
    build = DATA / "builds" / version
    launch = read_json(build / f"{platform}.launch.json") or {"exe": "obdera.sh"}
    return dict(download(build / platform, f"{version}-{platform}", f"/builds/{version}/{platform}.zip"),
                files=listing(build / platform)[0],
                launch={"exe": launch["exe"], "args": launch.get("args", [])})


def platforms_of(version):
    build = DATA / "builds" / version
    if not safe_name(version) or not build.is_dir():
        return {}
    return {p.name: platform_entry(version, p.name) for p in sorted(build.iterdir()) if p.is_dir()}


def launcher_releases():
    """Launcher releases from launcher/<platform>/ and launcher/<platform>.json."""
    releases = {}
    root = DATA / "launcher"
    if not root.is_dir():
        return releases
    for folder in sorted(p for p in root.iterdir() if p.is_dir()):
        info = read_json(root / f"{folder.name}.json")
        if not info or not info.get("version"):
            continue
        files, links = listing(folder, modes=True)
        url = f"/launcher/{folder.name}.zip"
        releases[folder.name] = dict(version=info["version"], files=files, links=links,
                                     **download(folder, f"launcher-{folder.name}", url))
    return releases


def manifest(channel, origin):
    spec = read_json(DATA / "channels" / f"{channel}.json") or {}
    version = spec.get("version")
    if not version:
        return {"game": GAME, "status": "coming_soon"}
    launchers = launcher_releases()
    placeholder = {"version": "0.0.0", "url": "/download", "size": 0, "sha256": EMPTY_SHA}
    doc = {
        "game": GAME,
        "channel": channel,
        "version": version,
        "min_launcher": spec.get("min_launcher", "1.0.0"),
        "published": spec.get("published", iso(now())),
        "notes_url": absolute(spec.get("notes_url", "/updates"), origin),
        "platforms": platforms_of(version),
        "launcher": launchers.get("linux-x64") or next(iter(launchers.values()), placeholder),
        "launchers": launchers,
    }
    upcoming = spec.get("next")
    if upcoming and upcoming.get("version") and (DATA / "builds" / upcoming["version"]).is_dir():
        doc["next"] = {
            "version": upcoming["version"],
            "live_at": upcoming.get("live_at", ""),
            "platforms": platforms_of(upcoming["version"]),
        }
    payload = json.dumps(doc, sort_keys=True, separators=(",", ":"), ensure_ascii=True).encode()
    doc["signature"] = base64.b64encode(KEY.sign(payload)).decode()
    return doc


def content_index():
    """sha256 -> file, over every build and launcher folder."""
    index = {}
    for top in ("builds", "launcher"):
        if (DATA / top).is_dir():
            for _, full in walk(DATA / top):
                if full.is_file() and not full.is_symlink():
                    index.setdefault(sha256_file(full), full)
    return index


def absolute(link, origin):
    return origin + link[1:] if isinstance(link, str) and link.startswith("/") else link


def news_posts(origin):
    """Every post, newest first, with its url made absolute."""
    posts = []
    for path in sorted((DATA / "news").glob("*.json")):
        post = read_json(path)
        if isinstance(post, dict) and post.get("slug"):
            post["url"] = absolute(post.get("url") or f"/news/{post['slug']}", origin)
            posts.append(post)
    posts.sort(key=lambda p: str(p.get("published") or ""), reverse=True)
    return posts


# --- Sessions and received things ----------------------------------------

def sessions():
    return read_json(DATA / "state" / "sessions.json", {})


def account_for(headers):
    """account.json when the request carries a known, unexpired token, else 401."""
    auth = headers.get("Authorization", "")
    token = auth[7:].strip() if auth.startswith("Bearer ") else ""
    with LOCK:
        expires = sessions().get(token) if token else None
    if not expires or expires <= iso(now()):
        raise Fail(401, "unauthorized", "Sign in again.")
    return read_json(DATA / "account.json", {})


def store(kind, make):
    """Writes received/<kind>/<n>.json, n = 1, 2, 3...; make(n) gives the document and
    any (file name, bytes) to write beside it. Answers n."""
    folder = DATA / "received" / kind
    with LOCK:
        folder.mkdir(parents=True, exist_ok=True)
        taken = [int(p.stem) for p in folder.glob("*.json") if p.stem.isdigit()]
        n = max(taken, default=0) + 1
        doc, extras = make(n)
        for name, data in extras:
            (folder / name).write_bytes(data)
        (folder / f"{n}.json").write_text(json.dumps(doc, indent=2) + "\n", encoding="utf-8")
    return n


def unbase64(text):
    try:
        return base64.b64decode(text, validate=True)
    except (ValueError, TypeError):
        raise Fail(400, "bad_request", "An attachment is not base64.")


# --- Pages ---------------------------------------------------------------

PAGE = """<!doctype html><html lang="en"><head><meta charset="utf-8">
<title>{title} - Heavenbound: The ObdeRa (stand-in)</title>
<style>body{{font-family:Georgia,serif;max-width:42em;margin:2em auto;padding:0 1em;
background:#0b0e17;color:#ece4d2}}a{{color:#d8b061}}code{{background:#222}}</style>
</head><body><p><small>Stand-in site for trying the launcher.</small></p>
<h1>{title}</h1>{body}</body></html>"""


def spans_html(spans):
    out = []
    for s in spans or []:
        text = html.escape(s.get("text", ""))
        if s.get("code"):
            text = f"<code>{text}</code>"
        if s.get("bold"):
            text = f"<b>{text}</b>"
        if s.get("italic"):
            text = f"<i>{text}</i>"
        if str(s.get("link")).startswith(("https://", "http://")):
            text = f'<a href="{html.escape(s["link"])}">{text}</a>'
        out.append(text)
    return "".join(out)


def blocks_html(blocks):
    out = []
    for b in blocks or []:
        kind = b.get("type")
        if kind == "heading":
            level = 3 if b.get("level") == 3 else 2
            out.append(f"<h{level}>{spans_html(b.get('spans'))}</h{level}>")
        elif kind == "paragraph":
            out.append(f"<p>{spans_html(b.get('spans'))}</p>")
        elif kind == "list":
            tag = "ol" if b.get("ordered") is True else "ul"
            items = "".join(f"<li>{spans_html(i)}</li>" for i in b.get("items", []))
            out.append(f"<{tag}>{items}</{tag}>")
        elif kind == "quote":
            out.append(f"<blockquote>{blocks_html(b.get('blocks'))}</blockquote>")
        elif kind == "rule":
            out.append("<hr>")
    return "".join(out)


def news_list_html(posts):
    items = "".join(
        f'<li><a href="/news/{quote(p["slug"])}">{html.escape(p.get("title", ""))}</a>'
        f' <small>{html.escape(p.get("published", ""))}</small></li>' for p in posts)
    return f"<ul>{items}</ul>" if items else "<p>Nothing yet.</p>"


def page(path, origin):
    """The title and body of a plain page, or None."""
    if path == "/":
        return "Heavenbound: The ObdeRa", "<h2>News</h2>" + news_list_html(news_posts(origin))
    if path == "/download":
        return "Download", "<p>The launcher would be downloaded here.</p>"
    if path == "/updates":
        patches = [p for p in news_posts(origin) if "patch" in (p.get("tags") or [])]
        return "Updates", news_list_html(patches)
    if path == "/account":
        account = read_json(DATA / "account.json", {})
        return "Account", f"<pre>{html.escape(json.dumps(account, indent=2))}</pre>"
    if path == "/status":
        status = read_json(DATA / "status.json", {})
        incident = read_json(DATA / "incident.json", {"incident": None})
        text = json.dumps({"status": status, **incident}, indent=2)
        return "Status", f"<pre>{html.escape(text)}</pre>"
    if path == "/auth/launcher/done":
        return "Signed in", "<p>Signed in. You can close this tab.</p>"
    if path.startswith("/news/"):
        slug = path[len("/news/"):].strip("/")
        for p in news_posts(origin):
            if p["slug"] == slug:
                return p.get("title", slug), blocks_html(p.get("blocks"))
    return None


# --- The HTTP side ---------------------------------------------------------

class Handler(BaseHTTPRequestHandler):
    server_version = "ObdeRaStandIn/1"

    def end_headers(self):
        # One request a connection, said outright: an HTTP/1.0 answer alone does not stop a client
        # from sending its next request down a connection this side is closing.
        self.send_header("Connection", "close")
        super().end_headers()

    def do_GET(self):
        self.handle_safely(self.get)

    def do_POST(self):
        self.handle_safely(self.post)

    def handle_safely(self, route):
        url = urlsplit(self.path)
        query = {k: v[-1] for k, v in parse_qs(url.query).items()}
        try:
            route(url.path, query)
        except Fail as e:
            self.send_json(e.status, {"error": e.code, "message": e.message})
        except (BrokenPipeError, ConnectionResetError):
            pass
        except Exception as e:  # a stand-in: say what broke rather than hang up
            self.log_error("failed: %r", e)
            self.send_json(500, {"error": "server_error", "message": repr(e)})

    @property
    def origin(self):
        return self.server.origin

    def get(self, path, query):
        if path == "/api/launcher/status":
            status = read_json(DATA / "status.json", {})
            announcement = status.get("announcement") or {}
            if announcement.get("link"):
                announcement["link"] = absolute(announcement["link"], self.origin)
            return self.send_json(200, status)
        if path == "/api/launcher/manifest":
            channel = query.get("channel", "live")
            if channel not in ("live", "test"):
                raise Fail(400, "bad_channel", "The channel is live or test.")
            return self.send_json(200, manifest(channel, self.origin))
        if path == "/api/news":
            try:
                limit = max(0, int(query.get("limit", "20")))
            except ValueError:
                raise Fail(400, "bad_request", "limit must be a number.")
            keys = ("slug", "title", "summary", "published", "url", "image", "tags")
            items = [{k: p.get(k) for k in keys} for p in news_posts(self.origin)[:limit]]
            return self.send_json(200, {"items": items})
        if path.startswith("/api/news/"):
            slug = path[len("/api/news/"):]
            for post in news_posts(self.origin):
                if post["slug"] == slug:
                    return self.send_json(200, post)
            raise Fail(404, "not_found", "No such post.")
        if path == "/api/incident":
            return self.send_json(200, read_json(DATA / "incident.json", {"incident": None}))
        if path == "/api/launcher/art":
            art = read_json(DATA / "art.json")
            if art is None:
                raise Fail(404, "not_found", "No art.")
            return self.send_json(200, art)
        if path == "/api/me":
            return self.send_json(200, account_for(self.headers))
        if path == "/auth/launcher":
            return self.approve(query)
        m = re.fullmatch(r"/content/([0-9a-f]{2})/([0-9a-f]{64})", path)
        if m and m.group(2).startswith(m.group(1)):
            found = content_index().get(m.group(2))
            if found:
                return self.send_file(found, "application/octet-stream")
        m = re.fullmatch(r"/builds/([^/]+)/([^/]+)\.zip", path)
        if m and safe_name(m.group(1)) and safe_name(m.group(2)):
            folder = DATA / "builds" / m.group(1) / m.group(2)
            if folder.is_dir():
                return self.send_file(zip_of(folder, f"{m.group(1)}-{m.group(2)}"), "application/zip")
        m = re.fullmatch(r"/launcher/([^/]+)\.zip", path)
        if m and m.group(1) in launcher_releases():
            folder = DATA / "launcher" / m.group(1)
            return self.send_file(zip_of(folder, f"launcher-{m.group(1)}"), "application/zip")
        m = re.fullmatch(r"/media/([^/]+)", path)
        if m and safe_name(m.group(1)) and (DATA / "media" / m.group(1)).is_file():
            kinds = {".png": "image/png", ".jpg": "image/jpeg", ".jpeg": "image/jpeg"}
            kind = kinds.get(Path(m.group(1)).suffix.lower(), "application/octet-stream")
            return self.send_file(DATA / "media" / m.group(1), kind)
        shown = page(path, self.origin)
        if shown:
            return self.send_html(200, *shown)
        raise Fail(404, "not_found", "Nothing here.")

    def post(self, path, query):
        if path == "/api/auth/launcher/token":
            return self.exchange(self.body_json())
        if path == "/api/launcher/ticket":
            account_for(self.headers)
            return self.send_json(200, {"ticket": secrets.token_urlsafe(24)})
        if path == "/api/reports":
            account_for(self.headers)
            return self.report(self.body_json())
        if path == "/api/play-stats":
            stats = self.body_json()
            if not isinstance(stats, dict):
                raise Fail(400, "bad_request", "Play stats are a JSON object.")
            return self.send_json(201, {"id": store("play-stats", lambda n: (stats, []))})
        raise Fail(404, "not_found", "Nothing here.")

    # --- Sign-in ---

    def approve(self, query):
        """Approves at once and sends the browser back to the launcher's loopback port."""
        port, state = query.get("redirect_port", ""), query.get("state", "")
        challenge = query.get("code_challenge", "")
        if not (port.isdigit() and 0 < int(port) < 65536 and state and challenge):
            raise Fail(400, "invalid_request", "redirect_port, state and code_challenge are needed.")
        if query.get("code_challenge_method") != "S256":
            raise Fail(400, "invalid_request", "Only S256 is accepted.")
        code = secrets.token_urlsafe(24)
        with LOCK:
            for old in [c for c, (_, t) in CODES.items() if t < time.time()]:
                del CODES[old]
            CODES[code] = (challenge, time.time() + CODE_LIFETIME)
        location = f"http://127.0.0.1:{int(port)}/callback?" + urlencode({"code": code, "state": state})
        self.send_response(302)
        self.send_header("Location", location)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def exchange(self, body):
        if not isinstance(body, dict):
            raise Fail(400, "invalid_request", "The body is a JSON object.")
        code, verifier = body.get("code"), body.get("code_verifier")
        if not isinstance(code, str) or not isinstance(verifier, str):
            raise Fail(400, "invalid_grant", "code and code_verifier are needed.")
        digest = hashlib.sha256(verifier.encode("ascii", "replace")).digest()
        answer = base64.urlsafe_b64encode(digest).rstrip(b"=").decode()
        with LOCK:
            challenge, expires = CODES.get(code, (None, 0))
            if challenge is None or expires < time.time():
                raise Fail(400, "invalid_grant", "The code is unknown, used or expired.")
            if not secrets.compare_digest(answer.encode(), challenge.encode()):
                raise Fail(400, "invalid_grant", "The code verifier does not match.")
            del CODES[code]
            token = secrets.token_urlsafe(32)
            expires_at = iso(now() + timedelta(days=SESSION_DAYS))
            known = {t: e for t, e in sessions().items() if e > iso(now())}
            known[token] = expires_at
            path = DATA / "state" / "sessions.json"
            path.parent.mkdir(parents=True, exist_ok=True)
            path.write_text(json.dumps(known, indent=2) + "\n", encoding="utf-8")
        account = read_json(DATA / "account.json", {})
        self.send_json(200, {"token": token, "expires": expires_at, "account": account})

    # --- Received things ---

    def report(self, doc):
        """Keeps the report with its log zip and pictures written out beside it."""
        images = (doc.get("images") or []) if isinstance(doc, dict) else []
        if not isinstance(doc, dict) or not isinstance(doc.get("title"), str) \
                or not isinstance(images, list) or not all(isinstance(i, dict) for i in images):
            raise Fail(400, "bad_request", "A report is a JSON object with a title.")
        log = unbase64(doc["log"]) if doc.get("log") else None
        pictures = [(re.sub(r"[^A-Za-z0-9._-]", "_", str(i.get("name") or "picture")),
                     unbase64(i.get("data", ""))) for i in images]

        def make(n):
            kept = dict(doc, received=iso(now()))
            extras = [(f"{n}-{k}-{name}", data) for k, (name, data) in enumerate(pictures, 1)]
            if images:
                kept["images"] = [{"name": i.get("name"), "saved": f} for i, (f, _) in zip(images, extras)]
            if log is not None:
                kept["log"] = f"{n}-logs.zip"
                extras.append((f"{n}-logs.zip", log))
            return kept, extras

        self.send_json(201, {"id": store("reports", make)})

    # --- Plumbing ---

    def body_json(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            return json.loads(self.rfile.read(length).decode("utf-8"))
        except (ValueError, UnicodeDecodeError):
            raise Fail(400, "bad_request", "The body is not JSON.")

    def send_json(self, status, doc):
        self.send_bytes(status, "application/json", json.dumps(doc, indent=2).encode())

    def send_html(self, status, title, body):
        text = PAGE.format(title=html.escape(title), body=body)
        self.send_bytes(status, "text/html; charset=utf-8", text.encode())

    def send_bytes(self, status, kind, data):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        self.wfile.write(data)

    def send_file(self, path, kind):
        """The file, or from its "Range: bytes=N-" / "bytes=N-M" onwards with 206."""
        size = path.stat().st_size
        start, end, status = 0, size - 1, 200
        m = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", "").strip())
        if m:
            start = int(m.group(1))
            if start >= size:
                self.send_response(416)
                self.send_header("Content-Range", f"bytes */{size}")
                self.send_header("Content-Length", "0")
                return self.end_headers()
            end = min(int(m.group(2)), size - 1) if m.group(2) else size - 1
            if end < start:
                raise Fail(416, "bad_range", "The range is empty.")
            status = 206
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(end - start + 1))
        self.send_header("Accept-Ranges", "bytes")
        if status == 206:
            self.send_header("Content-Range", f"bytes {start}-{end}/{size}")
        self.end_headers()
        with open(path, "rb") as f:
            f.seek(start)
            left = end - start + 1
            while left > 0:
                chunk = f.read(min(left, 1 << 16))
                if not chunk:
                    break
                self.wfile.write(chunk)
                left -= len(chunk)


# --- Start -----------------------------------------------------------------

def load_key(path):
    """The site's signing key, made and saved on the first run."""
    if path.exists():
        return serialization.load_pem_private_key(path.read_bytes(), password=None)
    key = Ed25519PrivateKey.generate()
    path.parent.mkdir(parents=True, exist_ok=True)
    pem = key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8,
                            serialization.NoEncryption())
    fd = os.open(path, os.O_WRONLY | os.O_CREAT | os.O_EXCL, 0o600)
    with os.fdopen(fd, "wb") as f:
        f.write(pem)
    return key


def main():
    global DATA, KEY
    parser = argparse.ArgumentParser(description="A stand-in for the game's web site.")
    parser.add_argument("data_dir", type=Path)
    parser.add_argument("--port", type=int, default=0)
    args = parser.parse_args()
    if not args.data_dir.is_dir():
        parser.error(f"{args.data_dir} is not a folder")
    DATA = args.data_dir.resolve()
    KEY = load_key(DATA / "state" / "site-key.pem")
    raw = KEY.public_key().public_bytes(serialization.Encoding.Raw, serialization.PublicFormat.Raw)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.origin = f"http://127.0.0.1:{server.server_address[1]}/"
    print(json.dumps({"origin": server.origin, "pubkey": base64.b64encode(raw).decode()}), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
