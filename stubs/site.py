#!/usr/bin/env python3
"""Stand-in for the VelvaVio community site, for machines that cannot reach the real one.

It plays the host behind https://companion.example, https://portal.example,
https://updates.example and https://assistant-site.example, one small HTTP server on
127.0.0.1 that the program reaches when VELVAVIO_SITE_ORIGIN is set to its address:

  python3 stubs/site.py bin/ [--port 8765] [--accounts stubs/accounts.json]
  VELVAVIO_SITE_ORIGIN=http://127.0.0.1:8765 mono bin/VelvaVio.exe

It serves what the program's parsers read: the sign-in session (cookie, CSRF token,
Origin check), account and entitlements, dogtag and horn, notification preferences,
companion events (JSON and text/event-stream), match reports, public player stats, and
the release manifest and zip of the build folder named on the command line (hashed once
at start, so a changed copy of the build fails --verify-release). There is no update
notice signed with the maker's key, so the update check gets 404.

All state lives in memory for the run, seeded from accounts.json (every account starts at
dogtag level 0 with nothing paid). What the game server would send comes in on the
control path, which the program never uses:

  POST /stub/kill     {"user", "opponent_name", "opponent_steam_id", "weapon", "distance"?, "headshot"?}
  POST /stub/death    same fields; the opponent is the killer
  POST /stub/match    {"user", ...}; counts default to the kills and deaths since the last report
  POST /stub/account  {"user", "level"?, "horn_balance"?, "op"?}   (tests only)

"user" is a user name or Steam ID from the seed. Python 3 standard library only.
"""

import argparse
import hashlib
import http.cookies
import http.server
import io
import json
import os
import re
import secrets
import sys
import threading
import time
import unicodedata
import urllib.parse
import uuid
import zipfile

RELEASE_FILES = ("VelvaVio.exe", "VelvaVio.exe.config", "README.txt", "OFL.txt")
VERSION = "1.7.0"
MANIFEST_PATH = "/assets/downloads/VelvaVio-%s.release.json" % VERSION
ZIP_NAME = "VelvaVio-%s.zip" % VERSION
COOKIE = "site_session"
HORN_COOLDOWN = 30          # seconds between horns of one account
HORN_DELAY = 3              # a queued horn is broadcast ("sent") this long after it was accepted
HEARTBEAT = 2.0             # the program fails a stream read that stalls for 4 s
STREAM_SECONDS = 25.0       # the program gives one stream request 30 s
PRESETS = [
    {"id": "concise", "label": "简洁", "template": "击杀 {victim}"},
    {"id": "precision", "label": "精准", "template": "{weapon} · {distance}"},
    {"id": "hunter", "label": "猎手", "template": "{count} 次击杀"},
]
THEMES = [{"id": "ink", "label": "水墨"}, {"id": "silver", "label": "银色"}, {"id": "gold", "label": "金色"},
          {"id": "diamond", "label": "钻石"}, {"id": "legendary", "label": "传奇"}]
FACTIONS = ("Valkyra", "Lonestar", "Manticore")
CONTROL = ["POST /stub/kill {user, opponent_name, opponent_steam_id, weapon, distance?, headshot?}",
           "POST /stub/death (same fields; the opponent is the killer)",
           "POST /stub/match {user, map?, faction?, outcome?, status?, winner?, scores?, kills?, deaths?, "
           "headshots?, max_distance?, longest_streak?, points_delta?}",
           "POST /stub/account {user, level?, horn_balance?, op?} (tests only)"]
RUN = secrets.token_hex(4)  # cursors from an earlier run are unknown here and get a reset
STARTED = time.time()


def iso(t):
    return None if t is None else time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime(t))


def safe_text(value, maximum, required=True):
    """The program's Json.SafeText plus its length rules: no control, bidi or separator chars."""
    if not isinstance(value, str) or len(value) > maximum or (required and not value.strip()):
        return False
    for c in value:
        o = ord(c)
        if unicodedata.category(c) in ("Cc", "Cs") or o in (0x2028, 0x2029, 0x200E, 0x200F) \
                or 0x202A <= o <= 0x202E or 0x2066 <= o <= 0x2069:
            return False
    return True


def valid_template(text):
    if text is None:
        return True
    if not safe_text(text, 100, False) or "<" in text or ">" in text:
        return False
    rest = re.sub(r"\{(victim|weapon|distance|headshot|count|points)\}", "", text)
    return "{" not in rest and "}" not in rest


def whole(value, low, high):
    return isinstance(value, int) and not isinstance(value, bool) and low <= value <= high


class Problem(Exception):
    def __init__(self, status, code, message):
        super().__init__(message)
        self.status, self.code, self.message = status, code, message


class Account:
    def __init__(self, seed):
        self.username, self.password = seed["username"], seed["password"]
        self.steam_id, self.name = seed["steam_id"], seed["display_name"]
        if not re.fullmatch(r"\d{17}", self.steam_id):
            raise ValueError("steam_id of %s is not 17 digits" % self.username)
        self.level, self.op, self.horn_balance = 0, False, 0
        self.rights_version, self.rights_updated = 1, STARTED
        self.muted, self.muted_version = False, 0
        self.tag = {"version": 0, "kill_presets": [], "custom_kill_template": None,
                    "card_theme": "ink", "card_signature": ""}
        self.horns = []             # newest first
        self.next_horn = None
        self.events = []            # oldest first; a cursor is an index into this list
        self.matches = []           # newest first
        self.report_mark = 0        # events before this index belong to an earlier report

    def features(self):
        op, level = self.op, self.level
        return {"opponent_cards": True, "death_history": True, "notification_preferences": True,
                "server_horn": op or level >= 2, "kill_broadcast_presets": op or level >= 2,
                "profile_card_customization": op or level >= 3, "custom_kill_broadcast": op or level >= 4}

    def entitlements(self):
        return {"enabled": True, "level": self.level, "effective_level": self.level, "expires_at": None,
                "version": self.rights_version, "updated_at": iso(self.rights_updated),
                "op_override": self.op, "horn_unlimited": self.op,
                "preset_limit": 3 if self.op or self.level >= 3 else 1 if self.level == 2 else 0,
                "horn_balance": self.horn_balance, "features": self.features()}

    def session(self):
        return {"authenticated": True, "session_scope": "assistant",
                "bound_player": {"steam_id": self.steam_id, "name": self.name}}

    def settle_horns(self, now):
        for horn in self.horns:
            if horn["status"] == "queued" and now - horn["_at"] >= HORN_DELAY:
                horn["status"], horn["updated_at"] = "sent", iso(horn["_at"] + HORN_DELAY)

    def dogtag(self, now):
        self.settle_horns(now)
        waiting = self.next_horn if self.next_horn and self.next_horn > now else None
        return {"entitlements": self.entitlements(), "preferences": dict(self.tag),
                "presets": PRESETS, "card_themes": THEMES,
                "horn": {"balance": self.horn_balance, "unlimited": self.op, "max_chars": 100,
                         "cooldown_seconds": HORN_COOLDOWN, "next_send_at": iso(waiting),
                         "recent": [public(h) for h in self.horns[:20]]}}

    def preferences(self):
        return {"steam_id": self.steam_id, "muted": self.muted, "version": self.muted_version,
                "verification_messages_exempt": True}

    def packet(self, cursor, include_deaths=True):
        """Events after the cursor; without a cursor of this run, a reset with the latest 32."""
        start = None
        if cursor and cursor.startswith(RUN + ".") and cursor[len(RUN) + 1:].isdigit():
            start = int(cursor[len(RUN) + 1:])
            if start > len(self.events):
                start = None
        reset = start is None
        if reset:
            start = max(0, len(self.events) - 32)
        batch = self.events[start:start + 32]
        return {"schema_version": 1, "steam_id": self.steam_id, "cursor": "%s.%d" % (RUN, start + len(batch)),
                "reset": reset, "server_time": round(time.time(), 3),
                "events": [public(e) for e in batch if include_deaths or e["kind"] != "death"]}


def public(record):
    return {k: v for k, v in record.items() if not k.startswith("_")}


class Site:
    def __init__(self, seeds, build):
        self.lock = threading.Condition()
        self.accounts = [Account(s) for s in seeds]
        self.sessions = {}
        self.release = self.build_release(build)

    @staticmethod
    def build_release(build):
        data = {}
        for name in RELEASE_FILES:
            with open(os.path.join(build, name), "rb") as f:
                data[name] = f.read()
        buffer = io.BytesIO()
        with zipfile.ZipFile(buffer, "w") as archive:
            for name in RELEASE_FILES:
                entry = zipfile.ZipInfo(name, date_time=(2026, 1, 1, 0, 0, 0))
                entry.compress_type = zipfile.ZIP_DEFLATED
                entry.external_attr = 0o100644 << 16   # a regular file, as the updater requires
                archive.writestr(entry, data[name])
        package = buffer.getvalue()
        digest = lambda b: hashlib.sha256(b).hexdigest()
        manifest = {"schema_version": 1, "product": "VelvaVio", "creator": "MiteRio", "version": VERSION,
                    "exe_sha256": digest(data["VelvaVio.exe"]),
                    "config_sha256": digest(data["VelvaVio.exe.config"]), "zip_sha256": digest(package)}
        return manifest, package

    def find(self, user):
        for account in self.accounts:
            if user in (account.username, account.steam_id):
                return account
        raise Problem(404, "unknown_user", "no seeded account with user name or Steam ID %r" % (user,))

    def stats(self, steam_id):
        found = any(a.steam_id == steam_id for a in self.accounts)
        kills = deaths = 0
        for account in self.accounts:
            for e in account.events:
                own = account.steam_id == steam_id
                other = e.get("victim_steam_id" if e["kind"] == "kill" else "killer_steam_id") == steam_id
                found = found or own or other
                if (own and e["kind"] == "kill") or (other and e["kind"] == "death"):
                    kills += 1
                if (own and e["kind"] == "death") or (other and e["kind"] == "kill"):
                    deaths += 1
        return {"steam_id": steam_id, "found": found, "enemy_kills": kills, "deaths": deaths}


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "VelvaVioSiteStandIn/1"
    site = None  # set in main

    # ---- plumbing -------------------------------------------------------------------------
    def log_message(self, fmt, *args):
        sys.stderr.write("site: %s\n" % (fmt % args))

    def reply(self, status, body, content_type="application/json; charset=utf-8", headers=()):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False, separators=(",", ":")).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Cache-Control", "no-store")
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length > 65536:
            raise Problem(413, "too_large", "请求过大。")
        try:
            value = json.loads(self.rfile.read(length).decode("utf-8")) if length else {}
        except (ValueError, UnicodeDecodeError):
            raise Problem(400, "invalid_json", "请求不是有效的 JSON。")
        if not isinstance(value, dict):
            raise Problem(400, "invalid_json", "请求须为 JSON 对象。")
        return value

    def session(self, signed_in=True):
        """The cookie's live session; an unknown or revoked cookie, or no sign-in, is a 401."""
        cookie = http.cookies.SimpleCookie()
        try:
            cookie.load(self.headers.get("Cookie") or "")
        except http.cookies.CookieError:
            pass
        record = self.site.sessions.get(cookie[COOKIE].value) if COOKIE in cookie else None
        if record is None or record["revoked"] or (signed_in and record["account"] is None):
            raise Problem(401, "unauthenticated", "登录已失效，请重新登录。")
        return record

    def guard_post(self, record):
        """A POST must come from the site's own Origin and carry its session's CSRF token."""
        origin = "http://" + (self.headers.get("Host") or "")
        if self.headers.get("Origin") != origin or \
                not secrets.compare_digest(self.headers.get("X-CSRF-Token") or "", record["csrf"]):
            raise Problem(403, "csrf_failed", "请求来源校验未通过，请重新登录。")

    def do_GET(self):
        self.dispatch("GET")

    def do_POST(self):
        self.dispatch("POST")

    def dispatch(self, method):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        route = (method, url.path)
        try:
            if url.path == "/api/account/companion-stream" and method == "GET":
                return self.stream(query)
            self.payload = self.body() if method == "POST" else {}
            kind, headers = "application/json; charset=utf-8", ()
            with self.site.lock:
                if url.path.startswith("/stub"):
                    result = self.control(method, url.path)
                elif route == ("GET", MANIFEST_PATH):
                    result = self.site.release[0]
                elif route == ("GET", "/assets/downloads/" + ZIP_NAME):
                    result, kind = self.site.release[1], "application/zip"
                elif route == ("GET", "/api/player-stats"):
                    steam_id = query.get("steam_id", "")
                    if not re.fullmatch(r"\d{17}", steam_id):
                        raise Problem(400, "invalid_steam_id", "玩家 ID 无效。")
                    result = self.site.stats(steam_id)
                elif url.path.startswith("/api/"):
                    result = self.api(method, url.path, query)
                else:
                    raise Problem(404, "not_found", "没有这个地址。")
            if isinstance(result, tuple):
                result, headers = result
            self.reply(200, result, kind, headers)
        except Problem as p:
            self.reply(p.status, {"error": p.code, "message": p.message})

    # ---- the site's API -------------------------------------------------------------------
    def api(self, method, path, query):
        site, now = self.site, time.time()
        if (method, path) == ("GET", "/api/session"):
            token = secrets.token_urlsafe(24)
            site.sessions[token] = {"csrf": secrets.token_urlsafe(24), "account": None, "revoked": False}
            return ({"csrf_token": site.sessions[token]["csrf"], "authenticated": False},
                    [("Set-Cookie", "%s=%s; Path=/; HttpOnly" % (COOKIE, token))])
        if (method, path) == ("POST", "/api/companion/auth/login"):
            record = self.session(signed_in=False)
            self.guard_post(record)
            body = self.payload
            if body.get("protocol_version") != 2:
                raise Problem(403, "assistant_upgrade_required", "助手安全登录不可用，请更新软件。")
            account = next((a for a in site.accounts if a.username == body.get("username")
                            and secrets.compare_digest(a.password.encode(), str(body.get("password")).encode())), None)
            if account is None:
                raise Problem(401, "invalid_credentials", "账号或密码错误。")
            record["account"], record["csrf"] = account, secrets.token_urlsafe(24)
            return dict(account.session(), csrf_token=record["csrf"])
        if (method, path) == ("POST", "/api/companion/auth/logout"):
            record = self.session(signed_in=False)
            self.guard_post(record)
            record["revoked"] = True
            site.lock.notify_all()  # open streams of this session end with a 401 event
            return {"authenticated": False, "session_scope": "assistant", "signed_out": True}

        record = self.session()
        if method == "POST":
            self.guard_post(record)
        account = record["account"]
        if (method, path) == ("GET", "/api/companion/account"):
            return {"session": account.session(), "entitlements": account.entitlements()}
        if (method, path) == ("GET", "/api/companion/dogtag"):
            return account.dogtag(now)
        if (method, path) == ("POST", "/api/companion/dogtag/preferences"):
            return self.save_dogtag(account, self.payload, now)
        if (method, path) == ("POST", "/api/companion/dogtag/horn"):
            return self.horn(account, self.payload, now)
        if path == "/api/account/notification-preferences":
            if method == "POST":
                body = self.payload
                if not isinstance(body.get("muted"), bool) or not whole(body.get("expected_version"), 0, 2 ** 31 - 1):
                    raise Problem(400, "invalid_preferences", "提示设置格式不正确。")
                if body["expected_version"] != account.muted_version:
                    raise Problem(409, "version_conflict", "设置已被修改。")
                account.muted, account.muted_version = body["muted"], account.muted_version + 1
            return account.preferences()
        if (method, path) == ("GET", "/api/account/companion-events"):
            return account.packet(query.get("cursor"), query.get("include_deaths") == "1")
        if (method, path) == ("GET", "/api/account/matches"):
            try:
                limit, offset = int(query.get("limit", 20)), int(query.get("offset", 0))
            except ValueError:
                raise Problem(400, "invalid_query", "分页参数无效。")
            if not 1 <= limit <= 20 or offset < 0:
                raise Problem(400, "invalid_query", "分页参数无效。")
            page = account.matches[offset:offset + limit]
            return {"schema_version": 1, "steam_id": account.steam_id, "matches": page,
                    "total": len(account.matches), "offset": offset, "limit": limit,
                    "has_more": offset + len(page) < len(account.matches),
                    "coverage": {"source_status": "ready", "known_since": iso(STARTED),
                                 "last_synced_at": account.matches[0]["ended_at"] if account.matches else None}}
        if method == "GET" and path.startswith("/api/account/matches/"):
            match = next((m for m in account.matches if m["id"] == path.rsplit("/", 1)[1]), None)
            if match is None:
                raise Problem(404, "not_found", "没有这场战报。")
            return {"schema_version": 1, "steam_id": account.steam_id, "match": match}
        raise Problem(404, "not_found", "没有这个接口。")

    def save_dogtag(self, account, body, now):
        presets, custom = body.get("kill_presets"), body.get("custom_kill_template")
        theme, signature = body.get("card_theme"), body.get("card_signature")
        if not whole(body.get("expected_version"), 0, 2 ** 31 - 1) or not isinstance(presets, list) \
                or len(presets) > 3 or len(set(map(str, presets))) != len(presets) \
                or any(p not in [x["id"] for x in PRESETS] for p in presets) \
                or not valid_template(custom) or (custom and presets) \
                or theme not in [t["id"] for t in THEMES] or not safe_text(signature, 40, False):
            raise Problem(400, "invalid_preferences", "请检查播报与名片设置。")
        custom = custom or None
        rights, tag = account.features(), account.tag
        limit = account.entitlements()["preset_limit"]
        # Only a change needs its feature, so a lapsed account can still save the rest.
        if (presets != tag["kill_presets"] and presets and (not rights["kill_broadcast_presets"] or len(presets) > limit)) \
                or (custom != tag["custom_kill_template"] and custom and not rights["custom_kill_broadcast"]) \
                or ((theme, signature) != (tag["card_theme"], tag["card_signature"])
                    and not rights["profile_card_customization"]):
            raise Problem(403, "feature_unavailable", "当前狗牌等级不含此功能。")
        if body["expected_version"] != tag["version"]:
            raise Problem(409, "version_conflict", "设置已在别处修改，请刷新后再保存。")
        account.tag = {"version": tag["version"] + 1, "kill_presets": presets, "custom_kill_template": custom,
                       "card_theme": theme, "card_signature": signature}
        return account.dogtag(now)

    def horn(self, account, body, now):
        request_id, text = body.get("request_id"), body.get("text")
        if not isinstance(request_id, str) or not re.fullmatch(r"[0-9a-f]{32}", request_id) \
                or not safe_text(text, 100):
            raise Problem(400, "invalid_horn", "喇叭内容须为1至100字，且不能含换行或控制字符。")
        account.settle_horns(now)
        earlier = next((h for h in account.horns if h["request_id"] == request_id), None)
        if earlier is not None:  # the same request again: the same answer, charged once
            if earlier["text"] != text:
                raise Problem(409, "request_conflict", "同一请求编号的内容不一致。")
            return {"request": public(earlier), "horn_balance": account.horn_balance}
        if not account.features()["server_horn"]:
            raise Problem(403, "feature_unavailable", "当前狗牌等级不含全服喇叭。")
        if not account.op and account.horn_balance < 1:
            raise Problem(403, "insufficient_balance", "喇叭余额不足。")
        if account.next_horn and now < account.next_horn:
            raise Problem(429, "horn_cooldown", "喇叭冷却中，请 %d 秒后再发。" % (account.next_horn - now + 1))
        if not account.op:
            account.horn_balance -= 1
        account.next_horn = now + HORN_COOLDOWN
        horn = {"request_id": request_id, "status": "queued", "text": text, "created_at": iso(now),
                "updated_at": iso(now), "error_code": None, "_at": now}
        account.horns.insert(0, horn)
        return {"request": public(horn), "horn_balance": account.horn_balance}

    def stream(self, query):
        """text/event-stream: a packet at once, then one per new batch or a heartbeat, then end."""
        site = self.site
        try:
            with site.lock:
                record = self.session()
                account, cursor = record["account"], query.get("cursor")
                include_deaths = query.get("include_deaths") == "1"
        except Problem as p:
            return self.reply(p.status, {"error": p.code, "message": p.message})
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream; charset=utf-8")
        self.send_header("Cache-Control", "no-store")
        self.send_header("Connection", "close")
        self.end_headers()
        ends = time.monotonic() + STREAM_SECONDS

        def send(frame):
            self.wfile.write(frame.encode("utf-8"))
            self.wfile.flush()

        try:
            while True:
                with site.lock:
                    packet = account.packet(cursor, include_deaths)
                    cursor = packet["cursor"]
                send("data: %s\n\n" % json.dumps(packet, ensure_ascii=False, separators=(",", ":")))
                seen, beat = int(cursor.rsplit(".", 1)[1]), time.monotonic() + HEARTBEAT
                with site.lock:  # until a new event, a sign-out, the next heartbeat or the end
                    while not record["revoked"] and len(account.events) == seen and time.monotonic() < min(beat, ends):
                        site.lock.wait(max(0.0, min(beat, ends) - time.monotonic()))
                    revoked = record["revoked"]
                if revoked:
                    return send('event: error\ndata: {"status":401,"message":"登录已失效，请重新登录。",'
                                '"error":"session_revoked"}\n\n')
                if time.monotonic() >= ends:
                    return send("event: end\ndata: {}\n\n")
        except (BrokenPipeError, ConnectionResetError):
            pass

    # ---- control path: what the game server would send -----------------------------------
    def control(self, method, path):
        if method == "GET":
            return {"control": CONTROL, "accounts": [a.username for a in self.site.accounts]}
        body = self.payload
        account = self.site.find(body.get("user"))
        now = time.time()
        if path in ("/stub/kill", "/stub/death"):
            kill = path == "/stub/kill"
            name, opponent, weapon = body.get("opponent_name"), body.get("opponent_steam_id"), body.get("weapon")
            distance, headshot = body.get("distance"), body.get("headshot", False)
            if not safe_text(name, 256) or not safe_text(weapon, 256) \
                    or not (isinstance(opponent, str) and re.fullmatch(r"\d{17}", opponent)) \
                    or not (distance is None or (isinstance(distance, (int, float)) and not isinstance(distance, bool)
                                                 and 0 <= distance <= 100000)) \
                    or not isinstance(headshot, bool):
                raise Problem(400, "invalid_event", "needs opponent_name, opponent_steam_id (17 digits), weapon; "
                                                    "distance 0..100000 or null; headshot true/false")
            event = {"id": uuid.uuid4().hex, "steam_id": account.steam_id, "kind": "kill" if kill else "death",
                     ("victim_name" if kill else "killer_name"): name,
                     ("victim_steam_id" if kill else "killer_steam_id"): opponent,
                     "weapon_name": weapon, "distance_m": distance, "headshot": headshot,
                     "received_at": round(now, 3)}
            if kill:  # kills since this account's last death, this one included
                streak = 1
                for e in reversed(account.events):
                    if e["kind"] == "death":
                        break
                    streak += 1
                event["streak"] = streak
            account.events.append(event)
            self.site.lock.notify_all()
            return {"ok": True, "event": event}
        if path == "/stub/match":
            match = self.report(account, body, now)
            account.matches.insert(0, match)
            account.report_mark = len(account.events)
            return {"ok": True, "match": match}
        if path == "/stub/account":
            if "level" in body and not whole(body["level"], 0, 4) \
                    or "horn_balance" in body and not whole(body["horn_balance"], 0, 1000000) \
                    or "op" in body and not isinstance(body["op"], bool):
                raise Problem(400, "invalid_account", "level 0..4, horn_balance 0..1000000, op true/false")
            account.level = body.get("level", account.level)
            account.horn_balance = body.get("horn_balance", account.horn_balance)
            account.op = body.get("op", account.op)
            account.rights_version, account.rights_updated = account.rights_version + 1, now
            return {"ok": True, "entitlements": account.entitlements()}
        raise Problem(404, "not_found", "control paths: /stub/kill /stub/death /stub/match /stub/account")

    @staticmethod
    def report(account, body, now):
        """A match report; each count the body leaves out comes from the events since the last report."""
        window = account.events[account.report_mark:]
        kills = [e for e in window if e["kind"] == "kill"]
        weapons = {}
        for e in kills:
            w = weapons.setdefault(e["weapon_name"], {"name": e["weapon_name"], "kills": 0, "headshots": 0,
                                                      "max_distance": None})
            w["kills"] += 1
            w["headshots"] += e["headshot"]
            if e["distance_m"] is not None:
                w["max_distance"] = max(w["max_distance"] or 0, e["distance_m"])
        reach = [e["distance_m"] for e in kills if e["distance_m"] is not None]
        faction, outcome = body.get("faction", "Valkyra"), body.get("outcome", "win")
        scores = body.get("scores")
        player = {"faction": faction, "outcome": outcome,
                  "kills": body.get("kills", len(kills)),
                  "deaths": body.get("deaths", len(window) - len(kills)),
                  "headshots": body.get("headshots", sum(e["headshot"] for e in kills)),
                  "max_distance": body.get("max_distance", max(reach, default=None)),
                  "longest_streak": body.get("longest_streak", max((e["streak"] for e in kills), default=0)),
                  "points_delta": body.get("points_delta"),
                  "complete": True, "coverage": "complete", "weapons": list(weapons.values())}
        match = {"id": uuid.uuid4().hex, "map": body.get("map", "Blackstone"),
                 "started_at": iso(window[0]["received_at"]) if window else None, "ended_at": iso(now),
                 "status": body.get("status", "draw" if outcome == "draw" else "completed"),
                 "winner": body.get("winner", faction if outcome == "win" else None),
                 "time_basis": "observed_interval", "final_scores": None, "player": player}
        distance = player["max_distance"]
        if not safe_text(match["map"], 128) or faction not in FACTIONS \
                or outcome not in ("win", "loss", "draw", "unknown") \
                or match["status"] not in ("completed", "draw", "unknown", "conflict") \
                or match["winner"] not in FACTIONS + (None,) \
                or not (scores is None or isinstance(scores, dict) and all(whole(scores.get(f), 0, 10 ** 9) for f in FACTIONS)) \
                or not all(player[k] is None or whole(player[k], 0, 10 ** 9)
                           for k in ("kills", "deaths", "headshots", "longest_streak")) \
                or not (player["points_delta"] is None or whole(player["points_delta"], -10 ** 9, 10 ** 9)) \
                or not (distance is None or isinstance(distance, (int, float)) and not isinstance(distance, bool)
                        and 0 <= distance <= 10 ** 6):
            raise Problem(400, "invalid_match", "map text; faction and winner among %s; outcome win/loss/draw/unknown; "
                                                "status completed/draw/unknown/conflict; scores {faction: n} for all "
                                                "three; counts whole numbers" % (FACTIONS,))
        if scores is not None:
            match["final_scores"] = [{"faction": f, "score": scores[f]} for f in FACTIONS]
        return match


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    parser = argparse.ArgumentParser(description="Stand-in for the VelvaVio community site.")
    parser.add_argument("build", help="build folder holding VelvaVio.exe, VelvaVio.exe.config, README.txt, OFL.txt")
    parser.add_argument("--port", type=int, default=8765, help="port on 127.0.0.1 (0 picks a free one)")
    parser.add_argument("--accounts", default=os.path.join(here, "accounts.json"), help="seed accounts")
    options = parser.parse_args()
    with open(options.accounts, encoding="utf-8") as f:
        Handler.site = Site(json.load(f), options.build)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    server.daemon_threads = True
    print("stand-in site on http://127.0.0.1:%d  (release of %s)" % (server.server_address[1],
                                                                      os.path.abspath(options.build)), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
