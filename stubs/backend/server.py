#!/usr/bin/env python3
"""Stand-in for the Cydatra backend.

It answers, on 127.0.0.1, what the program's clients call on the backend hosts (cydatra.example,
api-main.example and its relays): the /app/v1 API (account, trial, sign-in, subscription access,
billing, offers, devices, heartbeat, locations, referral, quests, support chat, content, bypass
list, attribution, telemetry, signed updates), the subscription panel (/sub/<token>, VLESS links),
the DoH providers (/dns-query, /resolve), the connect probes (generate_204) and the plain-HTTP
clock page (/). What clients send is kept as JSON in the state dir and answered from there; fixed
catalog data (plans, locations, campaigns, content) comes from catalog.json beside this file.
Mail is not sent: codes are written to the log as "code for <email>: NNNNNN". Payments stay
pending until a test marks them through the stand-in-only /stub/ endpoints (see STUB_ROUTES).

    python3 server.py --port N --state DIR [--log FILE] [--vless-host H] [--vless-port P]
                      [--vless-uuid U] [--start-v2ray]

Python 3 standard library only; signing uses the openssl command.
"""

import argparse
import base64
import hashlib
import hmac
import json
import logging
import math
import os
import re
import secrets
import signal
import socket
import subprocess
import sys
import threading
import time
import uuid
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
LOG = logging.getLogger("backend")
SIG_ALG = "RSA4096-PKCS1-SHA256"
UUID4_RE = re.compile(r"^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$", re.I)
EMAIL_RE = re.compile(r"^[a-z0-9.!#$%&'*+/=?^_`{|}~-]{1,64}@[a-z0-9-]{1,63}(\.[a-z0-9-]{1,63})+$")
NAME_RE = re.compile(r"^[a-z0-9.-]{1,253}$")
CODE_ALPHABET = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"


# ---------------------------------------------------------------- time, errors, replies

def now():
    return datetime.now(timezone.utc).replace(microsecond=0)


def iso(dt):
    return dt.astimezone(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ") if dt else None


def parse_iso(text):
    if not text:
        return None
    try:
        return datetime.fromisoformat(text.replace("Z", "+00:00")).astimezone(timezone.utc)
    except ValueError:
        return None


def add_months(dt, months):
    month = dt.month - 1 + months
    year, month = dt.year + month // 12, month % 12 + 1
    days = [31, 29 if year % 4 == 0 and (year % 100 or year % 400 == 0) else 28,
            31, 30, 31, 30, 31, 31, 30, 31, 30, 31][month - 1]
    return dt.replace(year=year, month=month, day=min(dt.day, days))


def version_tuple(text):
    core = (text or "").strip().lstrip("vV").split("-")[0].split("+")[0]
    try:
        return tuple(int(p) for p in (core.split(".") + ["0", "0"])[:3])
    except ValueError:
        return (0, 0, 0)


class ApiError(Exception):
    """An error answer in the shape the clients parse: {code, detail, context}."""

    def __init__(self, status, code, detail=None, context=None, extra=None):
        super().__init__(code)
        self.status, self.code, self.detail = status, code, detail or code
        self.context, self.extra = context, extra or {}


class Reply:
    def __init__(self, status=200, body=b"", ctype="application/json; charset=utf-8", headers=None):
        self.status, self.body, self.ctype, self.headers = status, body, ctype, headers or {}


def json_reply(obj, status=200, headers=None):
    return Reply(status, json.dumps(obj, ensure_ascii=False).encode("utf-8"), headers=headers)


def text_reply(text, status=200, ctype="text/plain; charset=utf-8", headers=None):
    return Reply(status, text.encode("utf-8"), ctype, headers)


def etag_of(body):
    return '"' + hashlib.sha1(body).hexdigest()[:20] + '"'


def cached_json(req, obj):
    """200 with an ETag, or 304 when the client's If-None-Match already names this body."""
    reply = json_reply(obj)
    tag = etag_of(reply.body)
    if req.headers.get("If-None-Match") == tag:
        return Reply(304, b"", headers={"ETag": tag})
    reply.headers["ETag"] = tag
    return reply


# ---------------------------------------------------------------- state

class Store:
    """All that clients sent, as one JSON document in the state dir (written after each change)."""

    def __init__(self, directory, catalog):
        self.dir = directory
        self.path = os.path.join(directory, "state.json")
        self.cond = threading.Condition(threading.RLock())
        self.dirty = False
        os.makedirs(os.path.join(directory, "attachments"), exist_ok=True)
        if os.path.exists(self.path):
            with open(self.path, encoding="utf-8") as f:
                self.data = json.load(f)
        else:
            self.data = {
                "seq": {}, "accounts": {}, "emails": {}, "tokens": {}, "devices": {}, "codes": {},
                "payments": {}, "chats": {}, "attachments": {}, "locationRequests": [], "pings": [],
                "installs": {}, "appEvents": {}, "telemetry": [], "releases": [], "mail": [],
                "bypass": catalog["bypass"], "hosts": dict(catalog.get("hosts", {})),
                "broadcasts": list(catalog.get("broadcasts", [])),
                "supportGate": dict(catalog["supportGate"]),
                "secret": secrets.token_hex(32), "vlessUuid": str(uuid.uuid4()),
                "pageToken": secrets.token_hex(8),
            }
            self.dirty = True
            self.commit()

    def next(self, kind):
        self.data["seq"][kind] = self.data["seq"].get(kind, 0) + 1
        self.dirty = True
        return self.data["seq"][kind]

    def touch(self):
        self.dirty = True

    def commit(self):
        with self.cond:
            if not self.dirty:
                return
            tmp = self.path + ".tmp"
            with open(tmp, "w", encoding="utf-8") as f:
                json.dump(self.data, f, ensure_ascii=False, indent=1)
            os.replace(tmp, self.path)
            self.dirty = False
            self.cond.notify_all()


# ---------------------------------------------------------------- signed update documents

class ReleaseSigner:
    """Root and line RSA-4096 keys (made with openssl on first use) and the signed envelopes."""

    def __init__(self, directory):
        self.dir = os.path.join(directory, "keys")
        self.lock = threading.Lock()

    def _key(self, name):
        path = os.path.join(self.dir, name + ".pem")
        with self.lock:
            if not os.path.exists(path):
                os.makedirs(self.dir, exist_ok=True)
                LOG.info("generating RSA-4096 key %s", name)
                subprocess.run(["openssl", "genrsa", "-out", path + ".tmp", "4096"], check=True,
                               stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
                os.chmod(path + ".tmp", 0o600)
                os.replace(path + ".tmp", path)
        return path

    def public(self, name):
        out = subprocess.run(["openssl", "rsa", "-in", self._key(name), "-noout", "-modulus"],
                             check=True, capture_output=True, text=True).stdout
        modulus = bytes.fromhex(out.strip().split("=", 1)[1])
        return {"keyId": name, "alg": SIG_ALG, "n": base64.b64encode(modulus).decode(), "e": 65537}

    def envelope(self, name, document):
        doc = json.dumps(document, ensure_ascii=False, separators=(",", ":")).encode("utf-8")
        sig = subprocess.run(["openssl", "dgst", "-sha256", "-sign", self._key(name)], input=doc,
                             check=True, capture_output=True).stdout
        return {"alg": SIG_ALG, "keyId": name, "doc": base64.b64encode(doc).decode(),
                "sig": base64.b64encode(sig).decode()}

    def key_time(self, name):
        return datetime.fromtimestamp(os.path.getmtime(self._key(name)), timezone.utc).replace(microsecond=0)


# ---------------------------------------------------------------- request

class Request:
    def __init__(self, method, target, headers, body, host):
        parts = urlsplit(target)
        self.method, self.path, self.headers, self.body = method, unquote(parts.path), headers, body
        self.query = {k: v[0] for k, v in parse_qs(parts.query, keep_blank_values=True).items()}
        self.base = "http://" + (headers.get("Host") or host)
        self.hwid = (headers.get("x-hwid") or "").strip()
        auth = headers.get("Authorization") or ""
        self.token = auth[7:].strip() if auth.lower().startswith("bearer ") else None
        self.params = {}

    def json(self):
        if not self.body:
            return {}
        try:
            value = json.loads(self.body.decode("utf-8"))
        except (ValueError, UnicodeDecodeError):
            raise ApiError(400, "bad_json", "Тело запроса — не JSON")
        if not isinstance(value, dict):
            raise ApiError(400, "bad_json", "Ожидался JSON-объект")
        return value


# ---------------------------------------------------------------- the backend

class Backend:
    def __init__(self, store, catalog, signer, vless):
        self.store, self.cat, self.signer, self.vless = store, catalog, signer, vless
        self.d = store.data
        self.routes = []
        for method, pattern, name in ROUTES + STUB_ROUTES:
            self.routes.append((method, re.compile("^" + pattern + "$"), getattr(self, name)))

    # ---- dispatch

    def handle(self, req):
        allowed = False
        for method, regex, func in self.routes:
            match = regex.match(req.path)
            if not match:
                continue
            allowed = True
            if method != req.method and not (method == "GET" and req.method == "HEAD"):
                continue
            req.params = match.groupdict()
            with self.store.cond:
                try:
                    return func(req)
                except ApiError as error:
                    body = {"code": error.code, "detail": error.detail}
                    if error.context is not None:
                        body["context"] = error.context
                    body.update(error.extra)
                    return json_reply(body, error.status)
                finally:
                    self.store.commit()
        if allowed:
            return json_reply({"code": "method_not_allowed", "detail": req.method}, 405)
        return json_reply({"code": "not_found", "detail": req.path}, 404)

    # ---- accounts and sessions

    def new_account(self):
        aid = str(100000 + self.store.next("account"))
        acc = {
            "id": aid, "createdAt": iso(now()), "email": None, "emailVerified": False, "password": None,
            "planCode": None, "planTitle": None, "isTrial": False, "expireAt": None, "deviceLimit": 0,
            "autoRenew": False, "trafficLimitGb": None, "trafficUsedBytes": 0, "trafficResetAt": None,
            "subToken": secrets.token_urlsafe(18), "subRev": 0, "questRev": 0,
            "supportCode": "".join(secrets.choice(CODE_ALPHABET) for _ in range(6)),
            "referralCode": None, "referredBy": None, "referralDays": 0, "paidCount": 0,
            "offers": {}, "methods": [], "chatRead": 0, "vpnDevices": {}, "appDevices": {}, "quest": {},
        }
        self.d["accounts"][aid] = acc
        return acc

    def session(self, req, required=True):
        entry = self.d["tokens"].get(req.token) if req.token else None
        if entry is None:
            if required:
                raise ApiError(401, "invalid_token" if req.token else "auth_required", "Нужен вход")
            return None
        return self.d["accounts"][entry["account"]]

    def issue_token(self, acc, req, reuse=None):
        if reuse and self.d["tokens"].get(reuse, {}).get("account") == acc["id"]:
            return reuse
        for token, entry in self.d["tokens"].items():
            if entry["account"] == acc["id"] and req.hwid and entry["hwid"] == req.hwid:
                return token
        token = secrets.token_urlsafe(24)
        self.d["tokens"][token] = {"account": acc["id"], "hwid": req.hwid, "createdAt": iso(now())}
        if req.hwid:
            self.device(req)["account"] = acc["id"]
        self.store.touch()
        return token

    def device(self, req, body=None):
        dev = self.d["devices"].setdefault(req.hwid, {"account": None, "trialUsed": False, "name": None,
                                                      "os": None, "appVersion": None, "firstSeenAt": iso(now())})
        for key in ("deviceName", "os", "appVersion"):
            if body and body.get(key):
                dev["name" if key == "deviceName" else key] = str(body[key])[:64]
        self.store.touch()
        return dev

    def access(self, acc):
        expire = parse_iso(acc["expireAt"])
        if expire and expire > now():
            return "trial" if acc["isTrial"] else "active"
        return "expired"

    def account_view(self, acc, token, req, trial=None):
        status = self.access(acc)
        expire = parse_iso(acc["expireAt"])
        view = {
            "clientToken": token, "accountId": acc["id"],
            "subUrl": req.base + "/sub/" + acc["subToken"],
            "status": status, "expireAt": acc["expireAt"],
            "daysLeft": math.ceil((expire - now()).total_seconds() / 86400) if status != "expired" else 0,
            "deviceLimit": acc["deviceLimit"], "autoRenew": acc["autoRenew"],
            "planTitle": acc["planTitle"], "planCode": acc["planCode"], "isTrial": status == "trial",
            "trafficUsedBytes": acc["trafficUsedBytes"], "trafficLimitGb": acc["trafficLimitGb"],
            "trafficResetAt": acc["trafficResetAt"], "supportCode": acc["supportCode"],
            "devicesUsed": len(acc["vpnDevices"]), "email": acc["email"],
        }
        if trial is not None:
            view["trial"] = trial
        return view

    def find_account(self, body):
        acc = self.d["accounts"].get(str(body.get("accountId") or ""))
        if acc is None and body.get("email"):
            acc = self.d["accounts"].get(self.d["emails"].get(str(body["email"]).strip().lower(), ""))
        if acc is None:
            raise ApiError(404, "account_not_found", "Нет такого аккаунта (accountId или email)")
        return acc

    def extend(self, acc, until_base_days=0, months=0):
        """Moves the paid period forward from its end (or from now when it has ended or was a trial)."""
        expire = parse_iso(acc["expireAt"])
        base = expire if expire and expire > now() and not acc["isTrial"] else now()
        acc["expireAt"] = iso(add_months(base, months) + timedelta(days=until_base_days))
        acc["isTrial"] = False
        acc["subRev"] += 1

    # ---- mail (written to the log, kept in the state)

    def mail_code(self, email, purpose, account_id, password=None):
        code = "%06d" % secrets.randbelow(1000000)
        self.d["codes"][purpose + ":" + email] = {
            "code": code, "account": account_id, "password": password, "attempts": 5,
            "expires": iso(now() + timedelta(minutes=15))}
        self.d["mail"].append({"to": email, "purpose": purpose, "code": code, "at": iso(now())})
        LOG.info("code for %s: %s", email, code)
        self.store.touch()

    def take_code(self, email, purpose, code):
        key = purpose + ":" + email
        pending = self.d["codes"].get(key)
        if pending is None or parse_iso(pending["expires"]) < now():
            self.d["codes"].pop(key, None)
            raise ApiError(400, "code_expired", "Код не найден или истёк", {"attempts_left": 0})
        if not hmac.compare_digest(pending["code"], code or ""):
            pending["attempts"] -= 1
            self.store.touch()
            if pending["attempts"] <= 0:
                del self.d["codes"][key]
                raise ApiError(429, "too_many_attempts", "Слишком много неверных кодов")
            raise ApiError(400, "invalid_code", "Неверный код", {"attempts_left": pending["attempts"]})
        del self.d["codes"][key]
        self.store.touch()
        return pending

    @staticmethod
    def hash_password(password, salt=None):
        salt = salt or secrets.token_hex(8)
        digest = hashlib.pbkdf2_hmac("sha256", password.encode("utf-8"), salt.encode(), 20000).hex()
        return salt + "$" + digest

    def check_password(self, acc, password):
        stored = acc.get("password")
        return bool(stored) and hmac.compare_digest(stored, self.hash_password(password, stored.split("$")[0]))

    @staticmethod
    def valid_email(body):
        email = str(body.get("email") or "").strip().lower()
        if len(email) > 254 or not EMAIL_RE.match(email) or ".." in email:
            raise ApiError(422, "invalid_email", "Проверьте адрес почты")
        return email

    @staticmethod
    def valid_password(body):
        password = str(body.get("password") or "")
        if len(password) < 8 or not password.strip():
            raise ApiError(422, "weak_password", "Пароль не короче 8 символов")
        return password

    # ================================================================ core: account and trial

    def trial(self, req):
        if not req.hwid:
            raise ApiError(400, "hwid_required", "Нет x-hwid")
        self.check_signature(req)
        body = req.json()
        dev = self.device(req, body)
        acc = self.d["accounts"].get(dev["account"] or "") or self.new_account()
        conf = self.cat["trial"]
        if not conf.get("enabled"):
            grant = {"granted": False, "reason": "trial_disabled"}
        elif dev["trialUsed"] or acc["expireAt"]:
            grant = {"granted": False, "reason": "trial_used"}
        else:
            acc.update(isTrial=True, planCode="trial", planTitle=conf["planTitle"],
                       deviceLimit=conf["deviceLimit"], expireAt=iso(now() + timedelta(days=conf["days"])))
            acc["subRev"] += 1
            dev["trialUsed"] = True
            grant = {"granted": True, "reason": None}
            LOG.info("trial granted to account %s (device %s)", acc["id"], req.hwid[:12])
        token = self.issue_token(acc, req)
        self.note_app_device(acc, req)
        return json_reply(self.account_view(acc, token, req, grant))

    def check_signature(self, req):
        sig, ts = req.headers.get("X-Ion-Sig"), req.headers.get("X-Ion-Ts")
        if not sig:
            return
        expected = hmac.new(self.cat["requestSigningSecret"].encode(), (req.hwid + "." + (ts or "")).encode(),
                            hashlib.sha256).hexdigest()
        if not hmac.compare_digest(expected, sig.strip().lower()):
            raise ApiError(401, "bad_signature", "Подпись запроса не сходится")
        if not (ts or "").isdigit() or abs(time.time() - int(ts)) > self.cat["signatureMaxSkewS"]:
            raise ApiError(401, "stale_signature", "Часы устройства расходятся с сервером",
                           {"suggestion": "fix_clock"})

    def me(self, req):
        acc = self.session(req)
        return json_reply(self.account_view(acc, req.token, req))

    def subscription_access(self, req):
        acc = self.session(req)
        status = self.access(acc)
        expire = parse_iso(acc["expireAt"])
        if status != "expired":
            reason = None
        elif not acc["expireAt"]:
            reason = "trial_disabled" if not self.cat["trial"].get("enabled") else "no_subscription"
        else:
            reason = "trial_ended" if acc["isTrial"] else "subscription_ended"
        known = req.hwid in acc["vpnDevices"] if req.hwid else None
        if status != "expired" and not known and len(acc["vpnDevices"]) >= max(1, acc["deviceLimit"]):
            status, reason = "denied", "device_limit"
        return json_reply({
            "access": "allowed" if status in ("trial", "active") else "denied", "reason": reason,
            "isTrial": acc["isTrial"], "accessUntil": acc["expireAt"],
            "secondsLeft": max(0, int((expire - now()).total_seconds())) if expire else 0,
            "deviceLimit": acc["deviceLimit"], "devicesUsed": len(acc["vpnDevices"]),
            "deviceKnown": known, "panelPath": "sub", "checkedAt": iso(now())})

    def reset_link(self, req):
        acc = self.session(req)
        acc["subToken"] = secrets.token_urlsafe(18)
        acc["subRev"] += 1
        self.store.touch()
        return json_reply({"subUrl": req.base + "/sub/" + acc["subToken"]})

    # ================================================================ app: sign-in

    def auth_login(self, req):
        body = req.json()
        email = self.valid_email(body)
        acc = self.d["accounts"].get(self.d["emails"].get(email, ""))
        if acc is None or not self.check_password(acc, str(body.get("password") or "")):
            raise ApiError(401, "invalid_credentials", "Неверная почта или пароль")
        if not acc["emailVerified"]:
            raise ApiError(403, "email_not_verified", "Почта не подтверждена")
        if req.hwid:
            self.device(req, body)
        token = self.issue_token(acc, req)
        self.note_app_device(acc, req)
        return json_reply(self.account_view(acc, token, req))

    def auth_register(self, req):
        body = req.json()
        email, password = self.valid_email(body), self.valid_password(body)
        acc = self.session(req, required=False)
        owner = self.d["emails"].get(email)
        if owner and (acc is None or owner != acc["id"]):
            raise ApiError(409, "email_taken", "Почта уже привязана к другому аккаунту")
        self.mail_code(email, "verify", acc["id"] if acc else None, self.hash_password(password))
        return json_reply({"sent": True})

    def auth_verify(self, req):
        body = req.json()
        email = self.valid_email(body)
        pending = self.take_code(email, "verify", str(body.get("code") or "").strip())
        acc = self.d["accounts"].get(pending["account"] or "") or self.new_account()
        owner = self.d["emails"].get(email)
        if owner and owner != acc["id"]:
            raise ApiError(409, "email_taken", "Почта уже привязана к другому аккаунту")
        if acc["email"] and acc["email"] != email:
            self.d["emails"].pop(acc["email"], None)
        acc.update(email=email, emailVerified=True, password=pending["password"])
        self.d["emails"][email] = acc["id"]
        token = self.issue_token(acc, req, reuse=req.token)
        self.note_app_device(acc, req)
        return json_reply(self.account_view(acc, token, req))

    def auth_recover(self, req):
        email = self.valid_email(req.json())
        acc = self.d["accounts"].get(self.d["emails"].get(email, ""))
        if acc is not None:
            self.mail_code(email, "reset", acc["id"])
        return json_reply({"sent": True})

    def auth_reset(self, req):
        body = req.json()
        email, password = self.valid_email(body), self.valid_password(body)
        pending = self.take_code(email, "reset", str(body.get("code") or "").strip())
        acc = self.d["accounts"][pending["account"]]
        acc.update(password=self.hash_password(password), emailVerified=True)
        for token in [t for t, e in self.d["tokens"].items() if e["account"] == acc["id"]]:
            del self.d["tokens"][token]
        token = self.issue_token(acc, req)
        return json_reply(self.account_view(acc, token, req))

    def auth_email_check(self, req):
        acc = self.session(req, required=False)
        email = self.valid_email(req.json())
        domain = email.split("@", 1)[1]
        mail = self.cat["mail"]
        typo = mail["domainTypos"].get(domain)
        owner = self.d["emails"].get(email)
        return json_reply({
            "deliverable": typo is None and domain not in mail["undeliverableDomains"],
            "exists": owner is not None, "mine": bool(acc) and owner == acc["id"],
            "suggestion": email.split("@")[0] + "@" + typo if typo else None})

    def auth_email_claim(self, req):
        acc = self.session(req)
        email = self.valid_email(req.json())
        owner = self.d["emails"].get(email)
        if owner and owner != acc["id"]:
            raise ApiError(409, "email_taken", "Почта уже привязана к другому аккаунту")
        if acc["email"] and acc["email"] != email:
            self.d["emails"].pop(acc["email"], None)
        acc["email"] = email
        self.d["emails"][email] = acc["id"]
        # The access letter carries a code that sets a password through /auth/reset.
        self.mail_code(email, "reset", acc["id"])
        return json_reply({"mailSent": True})

    # ================================================================ billing

    def plan(self, code):
        return next((p for p in self.cat["plans"] if p["code"] == code), None)

    def plans(self, req):
        return json_reply({"plans": self.cat["plans"]})

    def topups(self, req):
        return json_reply({"topups": self.cat["topups"]})

    def billing(self, req):
        acc = self.session(req)
        plan_price = None
        for payment in self.account_payments(acc):
            if payment["status"] == "succeeded" and payment["kind"] != "traffic_topup":
                plan_price = (self.plan(payment["planCode"]) or {}).get("priceRub")
                break
        charging = acc["autoRenew"] and self.access(acc) == "active"
        return json_reply({
            "recurrentsAvailable": self.cat["billing"]["recurrentsAvailable"], "methods": acc["methods"],
            "autoRenew": acc["autoRenew"], "nextChargeAt": acc["expireAt"] if charging else None,
            "nextChargeRub": plan_price if charging else None, "planTitle": acc["planTitle"]})

    def autorenew(self, req):
        acc = self.session(req)
        enabled = bool(req.json().get("enabled"))
        if enabled and not acc["methods"]:
            raise ApiError(409, "no_card", "Нет сохранённого способа оплаты")
        acc["autoRenew"] = enabled
        self.store.touch()
        return json_reply({"autoRenew": enabled})

    def pay(self, req):
        acc = self.session(req)
        body = req.json()
        plan = self.plan(str(body.get("planCode") or ""))
        if plan is None:
            raise ApiError(422, "unknown_plan", "Нет такого тарифа")
        price, discount, campaign = plan["priceRub"], 0, None
        if body.get("offerToken"):
            campaign, offer = self.offer_by_token(acc, str(body["offerToken"]))
            if offer is None:
                raise ApiError(422, "offer_invalid", "Акция не найдена", {"fullRub": plan["priceRub"]})
            if parse_iso(offer["validUntil"]) < now():
                raise ApiError(410, "offer_expired", "Акция закончилась", {"fullRub": plan["priceRub"]})
            if offer["usesLeft"] is not None and offer["usesLeft"] <= 0:
                raise ApiError(409, "offer_unavailable", "Акция уже использована", {"fullRub": plan["priceRub"]})
            if plan["code"] not in campaign["plans"]:
                raise ApiError(422, "offer_invalid", "Акция не на этот тариф", {"fullRub": plan["priceRub"]})
            discount = plan["priceRub"] - self.offer_price(plan, campaign)
            price -= discount
        auto = bool(body.get("autoRenew")) and plan["autoRenewAvailable"]
        kind = "manual_renewal" if acc["paidCount"] else "subscription"
        # A plan's title is its family ("Личный"); the payment's line also names the term.
        term = {1: "1 месяц", 3: "3 месяца", 6: "6 месяцев", 12: "12 месяцев"}.get(plan["months"])
        title = plan["title"] + " · " + term if term else plan["title"]
        return self.create_payment(req, acc, body, kind, plan["code"], title, price, discount, auto,
                                   campaign["campaignId"] if campaign else None, months=plan["months"])

    def topup(self, req):
        acc = self.session(req)
        body = req.json()
        pack = next((t for t in self.cat["topups"] if t["code"] == body.get("code")), None)
        if pack is None:
            raise ApiError(422, "unknown_topup", "Нет такого пакета")
        if self.access(acc) != "active" or acc["trafficLimitGb"] is None:
            raise ApiError(409, "topup_needs_plan", "Пакет трафика добирает только оплаченный тариф с лимитом")
        return self.create_payment(req, acc, body, "traffic_topup", pack["code"], pack["title"],
                                   pack["priceRub"], 0, False, None, gb=pack["gb"])

    def create_payment(self, req, acc, body, kind, code, title, price, discount, auto, campaign, months=0, gb=0):
        saved = bool(body.get("useSavedMethod"))
        if saved and not acc["methods"]:
            raise ApiError(409, "no_saved_method", "Нет сохранённого способа оплаты")
        for payment in self.account_payments(acc):
            if (payment["status"] == "pending" and payment["planCode"] == code and payment["amountRub"] == price
                    and payment["autoRenew"] == auto and not saved):
                return json_reply(self.pay_answer(req, payment, True))
        pid = "pay_%d" % self.store.next("payment")
        payment = {
            "id": pid, "account": acc["id"], "kind": kind, "planCode": code, "planTitle": title,
            "amountRub": price, "discountRub": discount or None, "autoRenew": auto, "campaignId": campaign,
            "months": months, "gb": gb, "installId": body.get("installId"), "savedMethod": saved,
            "status": "pending", "createdAt": iso(now()), "paidAt": None, "confirmationOpenCount": 0,
            "confirmationOpenedAt": None, "confirmationReturnedAt": None}
        self.d["payments"][pid] = payment
        LOG.info("payment %s created: %s %d RUB for account %s", pid, code, price, acc["id"])
        if saved:
            return json_reply({"paymentId": pid, "status": "paying", "reused": False}, 202)
        return json_reply(self.pay_answer(req, payment, False))

    def pay_answer(self, req, payment, reused):
        plan = self.plan(payment["planCode"])
        return {"paymentId": payment["id"], "status": payment["status"], "reused": reused,
                "confirmationUrl": req.base + "/stub/checkout/" + payment["id"],
                "confirmationOpenUrl": req.base + "/stub/go/" + payment["id"],
                "renewalAmountRub": plan["priceRub"] if payment["autoRenew"] and plan else None}

    def own_payment(self, req, acc):
        payment = self.d["payments"].get(req.params["id"])
        if payment is None or payment["account"] != acc["id"]:
            raise ApiError(404, "payment_not_found", "Нет такого платежа")
        return payment

    def pay_status(self, req):
        acc = self.session(req)
        payment = self.own_payment(req, acc)
        return json_reply({
            "status": payment["status"], "expireAt": acc["expireAt"] if payment["status"] == "succeeded" else None,
            "autoRenew": payment["autoRenew"], "amountRub": payment["amountRub"],
            "confirmationOpenedAt": payment["confirmationOpenedAt"],
            "confirmationOpenCount": payment["confirmationOpenCount"],
            "confirmationReturnedAt": payment["confirmationReturnedAt"]})

    def account_payments(self, acc):
        rows = [p for p in self.d["payments"].values() if p["account"] == acc["id"]]
        return sorted(rows, key=lambda p: int(p["id"].split("_")[1]), reverse=True)

    def payments(self, req):
        acc = self.session(req)
        rows = self.account_payments(acc)
        start = int(req.query["cursor"]) if req.query.get("cursor", "").isdigit() else 0
        page = rows[start:start + 20]
        more = start + 20 < len(rows)
        return json_reply({
            "payments": [{"id": p["id"], "kind": p["kind"], "status": p["status"], "planTitle": p["planTitle"],
                          "amountRub": p["amountRub"], "discountRub": p["discountRub"], "refundedAmountRub": None,
                          "refundPending": False, "createdAt": p["createdAt"], "paidAt": p["paidAt"]} for p in page],
            "hasMore": more, "nextCursor": str(start + 20) if more else None})

    def settle(self, payment, last4=None):
        """A payment that the test marked paid: the account gets what it paid for."""
        acc = self.d["accounts"][payment["account"]]
        payment.update(status="succeeded", paidAt=iso(now()))
        if payment["kind"] == "traffic_topup":
            acc["trafficLimitGb"] = (acc["trafficLimitGb"] or 0) + payment["gb"]
        else:
            plan = self.plan(payment["planCode"])
            self.extend(acc, months=payment["months"])
            acc.update(planCode=plan["planCode"], planTitle=plan["title"], deviceLimit=plan["deviceLimit"],
                       trafficLimitGb=plan["trafficGb"], autoRenew=payment["autoRenew"],
                       trafficResetAt=iso(add_months(now(), 1)) if plan["trafficGb"] else None)
        if payment["campaignId"] and payment["campaignId"] in acc["offers"]:
            offer = acc["offers"][payment["campaignId"]]
            if offer["usesLeft"] is not None:
                offer["usesLeft"] -= 1
        if last4:
            for method in acc["methods"]:
                method["isDefault"] = False
            acc["methods"].append({"id": "pm_%d" % self.store.next("method"), "kind": "card",
                                   "last4": str(last4)[-4:], "isDefault": True})
        acc["paidCount"] += 1
        inviter = self.d["accounts"].get(acc["referredBy"] or "")
        if inviter and not acc.get("referralRewarded"):
            acc["referralRewarded"] = True
            days = self.cat["referral"]["inviterDays"]
            self.extend(inviter, until_base_days=days)
            inviter["referralDays"] += days
            inviter["planCode"] = inviter["planCode"] or "referral"
            inviter["deviceLimit"] = max(1, inviter["deviceLimit"])
        self.store.touch()

    # ================================================================ offers

    def offer_price(self, plan, campaign):
        return int(round(plan["priceRub"] * (100 - campaign["discountPercent"]) / 100.0))

    def offer_body(self, campaign, token_key, token, valid_until, uses_left):
        rows = [self.plan(code) for code in campaign["plans"]]
        rows = [p for p in rows if p]
        return {
            "campaignId": campaign["campaignId"], token_key: token, "title": campaign["title"],
            "text": campaign["text"], "discountPercent": campaign["discountPercent"], "validUntil": valid_until,
            "usesAllowed": campaign.get("usesAllowed"), "usesLeft": uses_left,
            "target": {"planCode": rows[0]["code"], "planTitle": rows[0]["title"]},
            "targets": [{"periodCode": p["periodCode"], "code": p["code"], "planTitle": p["title"],
                         "regularPriceRub": p["priceRub"], "priceRub": self.offer_price(p, campaign)} for p in rows]}

    def campaign(self, campaign_id):
        retention = self.cat.get("retention")
        if retention and retention["campaignId"] == campaign_id:
            return retention
        return next((c for c in self.cat["campaigns"] if c["campaignId"] == campaign_id), None)

    def live_offer(self, acc):
        for cid, offer in acc["offers"].items():
            if parse_iso(offer["validUntil"]) > now() and (offer["usesLeft"] is None or offer["usesLeft"] > 0):
                return self.campaign(cid), offer
        return None, None

    def offer_by_token(self, acc, token):
        for cid, offer in acc["offers"].items():
            if hmac.compare_digest(offer["offerToken"], token):
                return self.campaign(cid), offer
        return None, None

    def grant_offer(self, acc, campaign):
        offer = acc["offers"].get(campaign["campaignId"])
        if offer is None:
            offer = {"offerToken": secrets.token_urlsafe(18), "claimedAt": iso(now()),
                     "validUntil": iso(now() + timedelta(days=campaign["validDays"])),
                     "usesLeft": campaign.get("usesAllowed")}
            acc["offers"][campaign["campaignId"]] = offer
            self.store.touch()
        return offer

    def offer(self, req):
        acc = self.session(req)
        campaign, offer = self.live_offer(acc)
        body = None
        if campaign:
            body = self.offer_body(campaign, "offerToken", offer["offerToken"], offer["validUntil"], offer["usesLeft"])
        return json_reply({"offer": body, "policy": self.cat["offerPolicy"]})

    def claim_token(self, campaign_id, hwid):
        return hmac.new(self.d["secret"].encode(), (campaign_id + "|" + hwid).encode(), hashlib.sha256).hexdigest()[:32]

    def public_campaign(self):
        return next((c for c in self.cat["campaigns"] if c.get("public")), None)

    def offer_public(self, req):
        hwid = req.hwid or req.headers.get("X-Install-Id") or ""
        campaign = self.public_campaign()
        body = None
        if campaign and hwid:
            body = self.offer_body(campaign, "claimToken", self.claim_token(campaign["campaignId"], hwid),
                                   iso(now().replace(hour=0, minute=0, second=0) + timedelta(days=campaign["validDays"])),
                                   campaign.get("usesAllowed"))
        return cached_json(req, {"offer": body, "policy": self.cat["offerPolicy"]})

    def offer_claim(self, req):
        acc = self.session(req)
        token = str(req.json().get("claimToken") or "")
        if not token:
            raise ApiError(400, "claim_missing", "Нет claimToken")
        campaign = next((c for c in self.cat["campaigns"] if c.get("public") and
                         hmac.compare_digest(self.claim_token(c["campaignId"], req.hwid), token)), None)
        if campaign is None:
            raise ApiError(422, "claim_invalid", "Токен акции не подходит к этому устройству")
        if campaign.get("newCustomersOnly") and acc["paidCount"]:
            raise ApiError(403, "claim_not_eligible", "Акция только для новых клиентов")
        offer = acc["offers"].get(campaign["campaignId"])
        if offer and parse_iso(offer["validUntil"]) < now():
            raise ApiError(410, "claim_expired", "Акция закончилась")
        self.grant_offer(acc, campaign)
        return json_reply({"claimed": True, "campaignId": campaign["campaignId"]})

    def offer_retention(self, req):
        acc = self.session(req)
        req.json()
        campaign = self.cat.get("retention")
        if not campaign:
            return json_reply({"available": False, "reason": "no_campaign"})
        if self.access(acc) == "active":
            return json_reply({"available": False, "reason": "not_eligible"})
        offer = self.grant_offer(acc, campaign)
        if offer["usesLeft"] is not None and offer["usesLeft"] <= 0:
            return json_reply({"available": False, "reason": "used"})
        body = {"available": True, "acceptLabel": campaign["acceptLabel"], "declineLabel": campaign["declineLabel"],
                "autoRenew": campaign["autoRenew"],
                "offer": self.offer_body(campaign, "offerToken", offer["offerToken"], offer["validUntil"],
                                         offer["usesLeft"])}
        return json_reply(body)

    # ================================================================ devices

    @staticmethod
    def public_id(hwid):
        return hashlib.sha1(hwid.encode()).hexdigest()[:10]

    def note_app_device(self, acc, req):
        if not req.hwid:
            return
        dev = self.d["devices"].get(req.hwid, {})
        os_text = dev.get("os") or req.headers.get("X-Ion-OS") or ""
        name, _, version = os_text.rpartition(" ")
        if not version[:1].isdigit():
            name, version = os_text, None
        entry = acc["appDevices"].setdefault(req.hwid, {})
        entry.update(publicId=self.public_id(req.hwid), appBuild=req.headers.get("X-Ion-App"),
                     osName=name or None, osVersion=version, lastSeenAt=iso(now()))
        self.store.touch()

    def app_devices(self, req):
        acc = self.session(req)
        live = {e["hwid"] for e in self.d["tokens"].values() if e["account"] == acc["id"]}
        online_s = 2 * self.cat["heartbeat"]["intervalS"]
        rows = []
        for hwid, entry in acc["appDevices"].items():
            if hwid not in live:
                continue
            pulse = parse_iso(entry.get("lastPulseAt"))
            rows.append({"publicId": entry["publicId"], "appBuild": entry.get("appBuild"),
                         "osName": entry.get("osName"), "osVersion": entry.get("osVersion"),
                         "appOnline": bool(pulse and (now() - pulse).total_seconds() <= online_s),
                         "lastSeenAt": entry["lastSeenAt"]})
        return json_reply({"devices": rows, "truncated": False})

    def vpn_devices(self, req):
        acc = self.session(req)
        rows = sorted(acc["vpnDevices"].values(), key=lambda v: v["firstSeenAt"])
        return json_reply({"status": "ok", "devices": [
            {"publicId": v["publicId"], "title": v["title"], "lastSeenAt": v["lastSeenAt"]} for v in rows]})

    def vpn_unlink(self, req):
        acc = self.session(req)
        hwid = next((h for h, v in acc["vpnDevices"].items() if v["publicId"] == req.params["id"]), None)
        if hwid is None:
            raise ApiError(404, "device_not_found", "Нет такого устройства")
        del acc["vpnDevices"][hwid]
        acc["subRev"] += 1
        self.store.touch()
        return json_reply({"unlinked": 1})

    def vpn_unlink_all(self, req):
        acc = self.session(req)
        count = len(acc["vpnDevices"])
        acc["vpnDevices"] = {}
        acc["subRev"] += 1
        self.store.touch()
        return json_reply({"unlinked": count})

    # ================================================================ subscription panel

    def sub(self, req):
        acc = next((a for a in self.d["accounts"].values() if a["subToken"] == req.params["token"]), None)
        if acc is None:
            return text_reply("", 404)
        if not req.hwid:
            return text_reply("", 404, headers={"x-hwid-not-supported": "true"})
        status = self.access(acc)
        if status == "expired":
            return text_reply("", 200, headers={"x-sub-state": "expired", "announce": b64_header(
                "Подписка закончилась — продлите её в программе")})
        if req.hwid not in acc["vpnDevices"]:
            if len(acc["vpnDevices"]) >= max(1, acc["deviceLimit"]):
                return text_reply("", 403, headers={"x-hwid-max-devices-reached": "true",
                                                    "x-hwid-limit": "true"})
            dev = self.d["devices"].get(req.hwid, {})
            acc["vpnDevices"][req.hwid] = {"publicId": self.public_id(req.hwid), "firstSeenAt": iso(now()),
                                           "title": dev.get("name") or "Устройство %d" % (len(acc["vpnDevices"]) + 1)}
            acc["subRev"] += 1
        acc["vpnDevices"][req.hwid]["lastSeenAt"] = iso(now())
        self.store.touch()
        served, fallback, rows = self.pick_locations(req.headers.get("X-Ion-Location"))
        links = ["vless://%s@%s:%d?type=tcp&security=none&encryption=none#%s" % (
            self.vless["uuid"], self.vless["host"], self.vless["port"],
            quote(row["name"]["ru"] if isinstance(row["name"], dict) else row["name"])) for row in rows]
        expire = parse_iso(acc["expireAt"])
        total = (acc["trafficLimitGb"] or 0) * 1024 ** 3
        headers = {
            "profile-title": b64_header("Cydatra · " + (acc["planTitle"] or "")),
            "x-ion-location": served, "subscription-userinfo": "upload=0; download=%d; total=%d; expire=%d" % (
                acc["trafficUsedBytes"], total, int(expire.timestamp()) if expire else 0),
            "profile-update-interval": "12"}
        if fallback:
            headers["x-ion-location-fallback"] = fallback
        body = base64.b64encode("\n".join(links).encode("utf-8")).decode()
        return text_reply(body, headers=headers)

    def pick_locations(self, requested):
        """Served location for the sticky header: (served, fallback, rows that get links)."""
        usable = [row for row in self.cat["locations"] if row.get("status", "ok") != "down"]
        code = (requested or "auto").strip().lower()
        if code != "auto":
            row = next((r for r in self.cat["locations"] if r["code"] == code), None)
            if row is None:
                return "auto", "unknown", usable
            if row.get("status", "ok") == "down":
                return "auto", "down", usable
            return code, None, [row]
        return "auto", None if usable else "empty", usable

    # ================================================================ locations

    def locations(self, req):
        rows = []
        for row in self.cat["locations"]:
            row = dict(row)
            row["nodes"] = [] if row.get("status") == "down" else [{"host": self.vless["host"], "port": self.vless["port"]}]
            rows.append(row)
        return json_reply({"locations": rows, "request": {"enabled": self.cat["locationRequest"]["enabled"]}})

    def locations_request(self, req):
        acc = self.session(req)
        body = req.json()
        country = re.sub(r"\s+", " ", str(body.get("country") or "")).strip()
        reason = str(body.get("reason") or "").strip()
        kind = body.get("reasonKind")
        fields = {}
        if not country or len(country) > 64:
            fields["country"] = "Укажите страну (до 64 символов)"
        if kind not in ("games", "service", "speed", "work", "other"):
            fields["reasonKind"] = "Выберите причину"
        if (kind == "other" and len(reason) < 3) or len(reason) > 500:
            fields["reason"] = "Опишите причину (3–500 символов)"
        if fields:
            raise ApiError(422, "validation", "Проверьте поля", extra={"fields": fields})
        day_ago = now() - timedelta(days=1)
        recent = [r for r in self.d["locationRequests"]
                  if r["account"] == acc["id"] and parse_iso(r["at"]) > day_ago]
        if len(recent) >= self.cat["locationRequest"]["perDay"]:
            wait = int((parse_iso(recent[0]["at"]) + timedelta(days=1) - now()).total_seconds())
            raise ApiError(429, "rate_limited", "Не больше трёх заявок в сутки", {"retry_after_s": wait})
        self.d["locationRequests"].append({"account": acc["id"], "at": iso(now()), "country": country,
                                           "code": body.get("code"), "reasonKind": kind, "reason": reason})
        self.store.touch()
        return json_reply({"ok": True})

    def locations_ping(self, req):
        acc = self.session(req)
        body = req.json()
        results = body.get("results")
        if body.get("vpn") not in ("on", "off") or not isinstance(results, list):
            raise ApiError(422, "validation", "Нужны vpn и results")
        minute_ago = now() - timedelta(minutes=1)
        recent = [p for p in self.d["pings"] if p["account"] == acc["id"] and parse_iso(p["at"]) > minute_ago]
        if len(recent) >= 10:
            raise ApiError(429, "rate_limited", "Слишком часто", {"retry_after_s": 60})
        self.d["pings"].append({"account": acc["id"], "at": iso(now()), "vpn": body["vpn"], "results": results})
        del self.d["pings"][:-500]
        self.store.touch()
        return json_reply({"ok": True, "recorded": len(results)})

    # ================================================================ heartbeat

    def heartbeat(self, req):
        acc = self.session(req)
        body = req.json()
        if req.hwid:
            self.note_app_device(acc, req)
            entry = acc["appDevices"][req.hwid]
            entry["lastPulseAt"] = iso(now())
            self.count_traffic(acc, entry, body)
        self.store.commit()
        wait = min(int(req.query.get("wait") or 0), 120) if str(req.query.get("wait", "")).isdigit() else 0
        since = int(req.query["since"]) if str(req.query.get("since", "")).lstrip("-").isdigit() else None
        if wait > 0 and since is not None:
            deadline = time.monotonic() + wait
            while acc["subRev"] == since and time.monotonic() < deadline:
                self.store.cond.wait(deadline - time.monotonic())
        return json_reply(self.pulse_answer(acc, req))

    def count_traffic(self, acc, entry, body):
        """sessionUp/sessionDown grow within one launch; a new launchSeq starts a new count."""
        up, down = int(body.get("sessionUp") or 0), int(body.get("sessionDown") or 0)
        seq = body.get("launchSeq")
        last = entry.get("traffic") or {}
        if last and last["launchSeq"] == seq and up >= last["up"] and down >= last["down"]:
            delta = up - last["up"] + down - last["down"]
        else:
            delta = up + down
        entry["traffic"] = {"launchSeq": seq, "up": up, "down": down}
        entry["state"] = body.get("state")
        acc["trafficUsedBytes"] += max(0, delta)

    def pulse_answer(self, acc, req):
        conf = self.cat["heartbeat"]
        support = [m for m in self.d["chats"].get(acc["id"], []) if m["author"] == "support"]
        unread = [m for m in support if m["id"] > acc["chatRead"]]
        campaign, _ = self.live_offer(acc)
        dev = self.d["devices"].get(req.hwid, {})
        answer = {
            "intervalS": conf["intervalS"], "longPollS": conf["longPollS"], "debugLog": conf["debugLog"],
            "coreLog": conf["coreLog"], "coreLogRate": conf["coreLogRate"],
            "subRev": acc["subRev"], "questRev": acc["questRev"], "bypassRev": self.d["bypass"]["listVersion"],
            "trialOffer": bool(self.cat["trial"].get("enabled")) and not dev.get("trialUsed") and not acc["expireAt"],
            "supportUnread": len(unread),
            "supportLastMessageId": support[-1]["id"] if support else None,
            "supportPreview": unread[-1]["text"] if unread else None,
            "offerPending": campaign is not None, "offerCampaignId": campaign["campaignId"] if campaign else None,
            "supportGate": self.d["supportGate"],
            "notices": self.service_notices(acc) + [b for b in self.d["broadcasts"]
                                                    if not parse_iso(b["data"].get("until")) or
                                                    parse_iso(b["data"]["until"]) > now()],
        }
        build, _, version = (req.headers.get("X-Ion-App") or "").partition("/")
        release = self.latest_release(build, None, None)
        if release and version and version_tuple(release["version"]) > version_tuple(version):
            answer["update"] = {"version": release["version"], "mandatory": release["mandatory"]}
        return answer

    def service_notices(self, acc):
        expire = parse_iso(acc["expireAt"])
        if not expire:
            return []
        days = self.cat["heartbeat"]["expiringNoticeDays"]
        data = {"accessUntil": acc["expireAt"], "trial": acc["isTrial"], "autorenew": acc["autoRenew"]}
        if expire <= now():
            return [{"id": "end_%s_%s" % (acc["id"], expire.strftime("%Y%m%d")), "kind": "subscription_ended",
                     "category": "renewal_notice", "createdAt": acc["expireAt"], "data": data}]
        if expire - now() <= timedelta(days=days):
            return [{"id": "exp_%s_%s" % (acc["id"], expire.strftime("%Y%m%d")), "kind": "subscription_expiring",
                     "category": "renewal_notice", "createdAt": iso(expire - timedelta(days=days)), "data": data}]
        return []

    # ================================================================ referral

    def referral(self, req):
        acc = self.session(req)
        if not acc["referralCode"]:
            while True:
                code = "".join(secrets.choice(CODE_ALPHABET) for _ in range(8))
                if not any(a["referralCode"] == code for a in self.d["accounts"].values()):
                    break
            acc["referralCode"] = code
            self.store.touch()
        invited = [a for a in self.d["accounts"].values() if a["referredBy"] == acc["id"]]
        conf = self.cat["referral"]
        return json_reply({
            "code": acc["referralCode"], "url": conf["inviteBase"] + acc["referralCode"],
            "invited": len(invited), "qualified": sum(1 for a in invited if a.get("referralRewarded")),
            "daysEarned": acc["referralDays"], "inviterDays": conf["inviterDays"],
            "canBind": acc["referredBy"] is None and self.in_bind_window(acc)})

    def in_bind_window(self, acc):
        return now() - parse_iso(acc["createdAt"]) <= timedelta(days=self.cat["referral"]["bindWindowDays"])

    def referral_claim(self, req):
        acc = self.session(req)
        code = str(req.json().get("code") or "").strip().upper()
        if not re.match(r"^[A-Z0-9]{6,16}$", code):
            raise ApiError(422, "bad_code", "Код — 6…16 латинских букв и цифр")
        if acc["referredBy"]:
            raise ApiError(409, "already_bound", "Код друга уже привязан")
        inviter = next((a for a in self.d["accounts"].values() if a["referralCode"] == code), None)
        if inviter is None:
            raise ApiError(404, "code_not_found", "Такого кода нет")
        if inviter["id"] == acc["id"]:
            raise ApiError(422, "self_invite", "Свой код привязать нельзя")
        if not self.in_bind_window(acc):
            raise ApiError(409, "bind_window_closed", "Код друга можно привязать только в первые дни")
        acc["referredBy"] = inviter["id"]
        self.store.touch()
        return json_reply({"bound": True})

    # ================================================================ quest

    def quest_snapshot(self, acc):
        quest = self.cat.get("quest")
        if not quest:
            return json_reply({"quest": None, "participation": None})
        taken = sum(1 for a in self.d["accounts"].values()
                    if a["quest"].get(quest["id"], {}).get("state") in ("submitted", "approved"))
        public = dict((k, v) for k, v in quest.items() if k not in ("rewardDays", "slots", "requireEmail"))
        public["slotsLeft"] = max(0, quest["slots"] - taken)
        part = acc["quest"].get(quest["id"]) or {"state": "available", "attempt": 1}
        return json_reply({"quest": public, "participation": part})

    def quest(self, req):
        return self.quest_snapshot(self.session(req))

    def quest_entry(self, req, acc):
        quest = self.cat.get("quest")
        if not quest or req.json().get("questId") != quest["id"]:
            raise ApiError(404, "quest_not_found", "Этой акции больше нет")
        if quest["status"] != "active":
            raise ApiError(409, "quest_not_active", "Акция сейчас не идёт")
        return quest, acc["quest"].get(quest["id"]) or {"state": "available", "attempt": 1}

    def quest_start(self, req):
        acc = self.session(req)
        quest, part = self.quest_entry(req, acc)
        if quest.get("requireEmail") and not acc["email"]:
            raise ApiError(403, "email_required", "Подтвердите почту в аккаунте")
        if part["state"] in ("available", "rejected"):
            attempt = part["attempt"] + (1 if part["state"] == "rejected" else 0)
            acc["quest"][quest["id"]] = {"state": "started", "attempt": attempt, "startedAt": iso(now())}
            self.store.touch()
        elif part["state"] != "started":
            raise ApiError(409, "state_conflict", "Заявка уже в другом состоянии", extra={"state": part["state"]})
        return self.quest_snapshot(acc)

    def quest_submit(self, req):
        acc = self.session(req)
        quest, part = self.quest_entry(req, acc)
        body = req.json()
        if part["state"] == "approved":
            raise ApiError(409, "already_rewarded", "Награда уже выдана")
        expected = part["attempt"] + (1 if part["state"] == "rejected" else 0)
        if part["state"] not in ("started", "rejected") or body.get("attempt") != expected:
            raise ApiError(409, "state_conflict", "Заявка уже в другом состоянии", extra={"state": part["state"]})
        report = body.get("report") if isinstance(body.get("report"), dict) else {}
        fields = {}
        for field in quest["form"]["fields"]:
            value = str(report.get(field["key"]) or "").strip()
            if field.get("required") and not value:
                fields[field["key"]] = "Заполните поле"
            elif len(value) > field.get("maxLen", 500):
                fields[field["key"]] = "Слишком длинно"
            elif value and field.get("kind") == "url" and not re.match(r"^https://[^\s/]+\.[^\s]+$", value):
                fields[field["key"]] = "Нужна ссылка https://…"
        if fields:
            raise ApiError(422, "validation", "Проверьте поля отчёта", extra={"fields": fields})
        known = {f["key"] for f in quest["form"]["fields"]}
        acc["quest"][quest["id"]] = {
            "state": "submitted", "attempt": expected, "startedAt": part.get("startedAt"),
            "submittedAt": iso(now()), "report": dict((k, str(v)) for k, v in report.items() if k in known)}
        acc["questRev"] += 1
        self.store.touch()
        return self.quest_snapshot(acc)

    # ================================================================ support chat

    def gate_open(self):
        gate = self.d["supportGate"]
        until = parse_iso(gate.get("until"))
        return gate.get("enabled", True) or (until is not None and until <= now())

    def attachment_view(self, aid):
        a = self.d["attachments"][aid]
        return {"id": aid, "mime": a["mime"], "bytes": a["bytes"], "width": a["width"], "height": a["height"]}

    def message_view(self, m):
        view = {"id": m["id"], "author": m["author"], "text": m["text"], "ts": m["ts"],
                "attachments": [self.attachment_view(a) for a in m["attachments"]]}
        if m.get("actions"):
            view["actions"] = m["actions"]
        return view

    def chat_messages(self, req):
        acc = self.session(req)
        gate = self.d["supportGate"]
        if not self.gate_open() and not gate.get("allowRead", True):
            raise ApiError(403, "support_disabled", gate.get("message") or "Поддержка временно закрыта",
                           {"supportGate": gate}, {"supportGate": gate})
        after = int(req.query["after"]) if req.query.get("after", "").isdigit() else 0
        rows = [self.message_view(m) for m in self.d["chats"].get(acc["id"], []) if m["id"] > after]
        return json_reply({"messages": rows, "supportGate": gate})

    def chat_post(self, req):
        acc = self.session(req)
        gate = self.d["supportGate"]
        if not self.gate_open():
            raise ApiError(403, "support_disabled", gate.get("message") or "Поддержка временно закрыта",
                           {"supportGate": gate}, {"supportGate": gate})
        body = req.json()
        text = str(body.get("text") or "").strip()
        ids = [str(i) for i in body.get("attachments") or []]
        action = body.get("action") if isinstance(body.get("action"), dict) else None
        if len(text) > 4000:
            raise ApiError(422, "text_too_long", "Сообщение длиннее 4000 символов")
        if len(ids) > 3:
            raise ApiError(422, "too_many_attachments", "Не больше трёх фото")
        for aid in ids:
            a = self.d["attachments"].get(aid)
            if a is None or a["account"] != acc["id"] or a["used"]:
                raise ApiError(422, "bad_attachment", "Вложение не найдено: " + aid)
        if not text and not ids and not action:
            raise ApiError(422, "empty_message", "Пустое сообщение")
        chat = self.d["chats"].setdefault(acc["id"], [])
        author = "user"
        if action:
            for m in chat:
                for a in m.get("actions") or []:
                    if a["id"] == action.get("id"):
                        a["result"] = action.get("result")
                        if not text and not ids:
                            # A bare report of a pressed button is a note in the feed, not a bubble.
                            author, text = "note", "%s: %s" % (a.get("label") or a["kind"], action.get("result"))
        for aid in ids:
            self.d["attachments"][aid]["used"] = True
        message = {"id": self.store.next("message"), "author": author, "text": text, "ts": iso(now()),
                   "attachments": ids, "action": action}
        chat.append(message)
        self.store.touch()
        return json_reply({"message": {"id": message["id"], "ts": message["ts"]}, "supportGate": gate})

    def chat_attachment_post(self, req):
        acc = self.session(req)
        data = req.body or b""
        mime, width, height = sniff_image(data)
        if not data or mime is None:
            raise ApiError(415, "unsupported_media", "Только фото PNG, JPEG или WebP")
        if len(data) > 8 * 1024 * 1024:
            raise ApiError(413, "too_large", "Фото больше 8 МБ")
        aid = "att_%d_%s" % (self.store.next("attachment"), secrets.token_hex(4))
        with open(os.path.join(self.store.dir, "attachments", aid), "wb") as f:
            f.write(data)
        self.d["attachments"][aid] = {"account": acc["id"], "mime": mime, "bytes": len(data),
                                      "width": width, "height": height, "used": False}
        return json_reply({"attachment": self.attachment_view(aid), "supportGate": self.d["supportGate"]})

    def chat_attachment_get(self, req):
        acc = self.session(req)
        a = self.d["attachments"].get(req.params["id"])
        if a is None or a["account"] != acc["id"]:
            raise ApiError(404, "attachment_not_found", "Нет такого вложения")
        with open(os.path.join(self.store.dir, "attachments", req.params["id"]), "rb") as f:
            return Reply(200, f.read(), a["mime"])

    def chat_read(self, req):
        acc = self.session(req)
        last = req.json().get("lastId")
        if not isinstance(last, int) or last < 0:
            raise ApiError(422, "validation", "Нужен lastId")
        acc["chatRead"] = max(acc["chatRead"], last)
        self.store.touch()
        return json_reply({"lastId": acc["chatRead"]})

    def support_contacts(self, req):
        return json_reply(self.cat["supportContacts"])

    # ================================================================ content, bypass

    def content(self, req):
        conf = self.cat["content"]
        slots = [s.strip() for s in (req.query.get("slots") or "phone").split(",") if s.strip()]
        docs = dict((s, conf["docs"][s]) for s in slots[:8] if s in conf["docs"])
        return cached_json(req, {"rev": conf["rev"], "ttlS": conf["ttlS"], "docs": docs, "feed": conf["feed"]})

    def bypass(self, req):
        body = self.d["bypass"]
        tag = '"' + body["listVersion"] + '"'
        if req.headers.get("If-None-Match") == tag:
            return Reply(304, b"", headers={"ETag": tag})
        return json_reply(body, headers={"ETag": tag})

    # ================================================================ attribution, telemetry

    def attribution_first_open(self, req):
        body = req.json()
        install = str(body.get("installId") or "")
        if not UUID4_RE.match(install):
            raise ApiError(422, "invalid_install_id", "installId — uuid v4")
        if not body.get("eventId"):
            raise ApiError(422, "invalid_event", "Нет eventId")
        known = self.d["installs"].get(install.lower())
        if known:
            return json_reply({"attributed": known["attributed"], "duplicate": True})
        self.d["installs"][install.lower()] = {
            "firstOpen": body, "hwid": req.hwid, "receivedAt": iso(now()), "account": None,
            "attributed": bool(body.get("installToken"))}
        self.store.touch()
        return json_reply({"attributed": bool(body.get("installToken")), "duplicate": False})

    def attribution_event(self, req):
        body = req.json()
        event_id = str(body.get("eventId") or "")
        if not event_id or not body.get("name"):
            raise ApiError(422, "invalid_event", "Нужны eventId и name")
        if not UUID4_RE.match(str(body.get("installId") or "")):
            raise ApiError(422, "invalid_install_id", "installId — uuid v4")
        if event_id in self.d["appEvents"]:
            return json_reply({"duplicate": True})
        self.d["appEvents"][event_id] = dict(body, hwid=req.hwid, receivedAt=iso(now()))
        self.store.touch()
        return json_reply({"duplicate": False})

    def attribution_bind(self, req):
        acc = self.session(req)
        install = str(req.json().get("installId") or "").lower()
        if not UUID4_RE.match(install):
            raise ApiError(422, "invalid_install_id", "installId — uuid v4")
        entry = self.d["installs"].setdefault(install, {"firstOpen": None, "hwid": req.hwid, "attributed": False,
                                                        "receivedAt": iso(now()), "account": None})
        if entry["account"] and entry["account"] != acc["id"]:
            raise ApiError(409, "already_bound", "Установка привязана к другому аккаунту")
        entry["account"] = acc["id"]
        self.store.touch()
        return json_reply({"bound": True, "attributed": entry["attributed"]})

    def telemetry(self, req):
        acc = self.session(req, required=False)
        try:
            value = json.loads((req.body or b"null").decode("utf-8"))
        except (ValueError, UnicodeDecodeError):
            raise ApiError(400, "bad_json", "Тело запроса — не JSON")
        events = value.get("events") if isinstance(value, dict) and "events" in value else value
        events = events if isinstance(events, list) else [events] if isinstance(events, dict) else None
        if events is None:
            raise ApiError(422, "validation", "Нужен объект события или список events")
        for event in events:
            self.d["telemetry"].append({"event": event, "hwid": req.hwid, "account": acc["id"] if acc else None,
                                        "receivedAt": iso(now())})
        del self.d["telemetry"][:-5000]
        self.store.touch()
        return json_reply({"accepted": len(events)})

    # ================================================================ updates

    def latest_release(self, build, arch, channel):
        def same(value, wanted):
            return not wanted or (value or "").lower() == wanted.lower()
        rows = [r for r in self.d["releases"]
                if same(r["build"], build) and same(r["arch"], arch) and same(r["channel"], channel)]
        return max(rows, key=lambda r: r["seq"]) if rows else None

    def update_manifest(self, req):
        q = req.query
        release = self.latest_release(q.get("build"), q.get("arch"), q.get("channel"))
        if release is None:
            # Nothing published: the latest release is the one the client runs (its X-Ion-App "build/version").
            version = (req.headers.get("X-Ion-App") or "").partition("/")[2]
            if not version:
                return Reply(204, b"")
            return json_reply({"version": version, "url": None, "sha256": None, "mandatory": False, "notes": "",
                               "releasedAt": None})
        url = release.get("url")
        if not url and release.get("served"):
            url = "%s/app/v1/update/file/%d" % (req.base, release["seq"])
        return json_reply({"version": release["version"], "url": url, "sha256": release.get("sha256"),
                           "mandatory": release["mandatory"], "notes": release["notes"],
                           "releasedAt": release["issuedAt"]})

    def update_keys(self, req):
        line = self.signer.public("line-1")
        line["notAfter"] = iso(self.signer.key_time("line-1") + timedelta(days=365))
        return json_reply(self.signer.envelope("root", {"type": "cydatra.keycert", "epoch": 1, "keys": [line],
                                                        "revoked": []}))

    def update_file(self, req):
        path = os.path.join(self.store.dir, "releases", req.params["seq"])
        if not os.path.exists(path):
            raise ApiError(404, "no_file", "Файла нет")
        with open(path, "rb") as f:
            return Reply(200, f.read(), "application/octet-stream")

    def update_release(self, req):
        q = req.query
        # "version" is the client's own version (SignedUpdateChannel sends it): the answer is the newest release.
        release = self.latest_release(q.get("build"), q.get("arch"), q.get("channel"))
        if release is None:
            raise ApiError(404, "no_release", "Релиза нет")
        doc = dict((k, release[k]) for k in ("seq", "build", "arch", "channel", "version", "issuedAt", "notAfter",
                                             "mandatory", "minSupported", "notes", "blobBase", "kind", "files",
                                             "delete"))
        doc["type"] = "cydatra.release"
        return json_reply(self.signer.envelope("line-1", doc))

    # ================================================================ probes, DoH, misc

    def generate_204(self, req):
        return Reply(204, b"")

    def health(self, req):
        return json_reply({"ok": True, "time": iso(now())})

    def root(self, req):
        return text_reply("Cydatra stand-in backend\n")

    def doh(self, req):
        name = (req.query.get("name") or "").strip().rstrip(".").lower()
        qtype = (req.query.get("type") or "A").upper()
        qtype = {"1": "A", "28": "AAAA"}.get(qtype, qtype)
        if not NAME_RE.match(name):
            return json_reply({"Status": 1, "Question": [{"name": name, "type": 1}]},
                              headers={"Content-Type": "application/dns-json"})
        answer = []
        if qtype == "A":
            hosts = self.d["hosts"]
            ip = hosts.get(name)
            if ip is None:
                ip = next((v for k, v in hosts.items() if k.startswith("*.") and name.endswith(k[1:])), "127.0.0.1")
            answer = [{"name": name + ".", "type": 1, "TTL": 60, "data": ip}]
        reply = json_reply({"Status": 0, "TC": False, "RD": True, "RA": True, "AD": False, "CD": False,
                            "Question": [{"name": name + ".", "type": 28 if qtype == "AAAA" else 1}],
                            "Answer": answer})
        reply.ctype = "application/dns-json"
        return reply

    # ================================================================ stand-in-only (/stub/...)

    def stub_page(self, req):
        return text_reply(self.cat["page"] + "\ntoken: " + self.d["pageToken"] + "\n")

    def stub_checkout(self, req):
        payment = self.d["payments"].get(req.params["id"])
        if payment is None:
            return text_reply("Платёж не найден\n", 404)
        return text_reply("%s\n%s — %d ₽\nСтатус: %s\n\nЭто стенд: оплату отмечает тест, "
                          "POST /stub/pay/%s/paid.\nВернуться в программу: %s/stub/checkout/%s/return\n" % (
                              self.cat["billing"]["checkoutTitle"], payment["planTitle"], payment["amountRub"],
                              payment["status"], payment["id"], req.base, payment["id"]))

    def stub_go(self, req):
        payment = self.d["payments"].get(req.params["id"])
        if payment is None:
            return text_reply("Платёж не найден\n", 404)
        payment["confirmationOpenCount"] += 1
        payment["confirmationOpenedAt"] = payment["confirmationOpenedAt"] or iso(now())
        self.store.touch()
        return Reply(302, b"", headers={"Location": req.base + "/stub/checkout/" + payment["id"]})

    def stub_checkout_return(self, req):
        payment = self.d["payments"].get(req.params["id"])
        if payment is None:
            return text_reply("Платёж не найден\n", 404)
        payment["confirmationReturnedAt"] = iso(now())
        self.store.touch()
        return text_reply("Можно вернуться в программу.\n")

    def stub_pay_mark(self, req):
        payment = self.d["payments"].get(req.params["id"])
        if payment is None:
            raise ApiError(404, "payment_not_found", "Нет такого платежа")
        if payment["status"] not in ("pending",):
            raise ApiError(409, "payment_final", "Платёж уже " + payment["status"])
        if req.params["verdict"] == "paid":
            self.settle(payment, req.json().get("last4"))
        else:
            payment["status"] = "canceled"
            self.store.touch()
        LOG.info("payment %s marked %s", payment["id"], payment["status"])
        return json_reply({"id": payment["id"], "status": payment["status"]})

    def stub_chat_reply(self, req):
        body = req.json()
        acc = self.find_account(body)
        actions = [dict(a, result=None) for a in body.get("actions") or [] if isinstance(a, dict)]
        message = {"id": self.store.next("message"), "author": "support", "text": str(body.get("text") or ""),
                   "ts": iso(now()), "attachments": [], "actions": actions}
        self.d["chats"].setdefault(acc["id"], []).append(message)
        self.store.touch()
        return json_reply({"id": message["id"]})

    def stub_quest_review(self, req):
        body = req.json()
        acc = self.find_account(body)
        quest = self.cat["quest"]
        part = acc["quest"].get(quest["id"])
        verdict = body.get("state")
        if part is None or part["state"] != "submitted" or verdict not in ("approved", "rejected"):
            raise ApiError(409, "state_conflict", "Проверять можно только отправленную заявку")
        part.update(state=verdict, reviewedAt=iso(now()), message=body.get("message"))
        if verdict == "approved":
            self.extend(acc, until_base_days=quest["rewardDays"])
            acc["planCode"] = acc["planCode"] or "quest"
            acc["planTitle"] = acc["planTitle"] or quest["reward"]
            acc["deviceLimit"] = max(1, acc["deviceLimit"])
            part["reward"] = {"days": quest["rewardDays"], "until": acc["expireAt"]}
        acc["questRev"] += 1
        self.store.touch()
        return json_reply(part)

    def stub_update_root(self, req):
        return json_reply(self.signer.public("root"))

    def stub_update_publish(self, req):
        body = req.json()
        if not body.get("version") or not body.get("build"):
            raise ApiError(422, "validation", "Нужны version и build")
        issued = now()
        release = {
            "seq": self.store.next("release"), "build": body["build"], "arch": body.get("arch", "x64"),
            "channel": body.get("channel", "stable"), "version": body["version"], "issuedAt": iso(issued),
            "notAfter": iso(issued + timedelta(days=30)), "mandatory": bool(body.get("mandatory")),
            "minSupported": body.get("minSupported", ""), "notes": body.get("notes", ""),
            "blobBase": body.get("blobBase", ""), "kind": body.get("kind", "installer"),
            "files": body.get("files", []), "delete": body.get("delete", []),
            "url": body.get("url"), "sha256": body.get("sha256")}
        if body.get("content") is not None:
            # The installer itself: kept in the state dir and served at /app/v1/update/file/<seq>.
            data = str(body["content"]).encode("utf-8")
            os.makedirs(os.path.join(self.store.dir, "releases"), exist_ok=True)
            with open(os.path.join(self.store.dir, "releases", str(release["seq"])), "wb") as f:
                f.write(data)
            release["served"] = True
            release["sha256"] = release["sha256"] or hashlib.sha256(data).hexdigest()
        self.d["releases"].append(release)
        return json_reply(release)

    def stub_hosts(self, req):
        body = req.json()
        for name, ip in body.items():
            self.d["hosts"][str(name).lower()] = str(ip)
        self.store.touch()
        return json_reply(self.d["hosts"])

    def stub_broadcast(self, req):
        body = req.json()
        notice = {"id": str(body.get("id") or "b%d" % self.store.next("broadcast")), "kind": "broadcast",
                  "category": body.get("category", "news"), "createdAt": iso(now()), "data": body.get("data") or {}}
        self.d["broadcasts"].append(notice)
        self.store.touch()
        return json_reply(notice)

    def stub_support_gate(self, req):
        body = req.json()
        gate = self.d["supportGate"]
        for key in ("enabled", "allowRead", "title", "message", "until"):
            if key in body:
                gate[key] = body[key]
        gate["rev"] = gate.get("rev", 0) + 1
        self.store.touch()
        return json_reply(gate)

    def stub_bypass(self, req):
        body = req.json()
        if not isinstance(body.get("entries"), list):
            raise ApiError(422, "validation", "Нужен список entries")
        listing = dict(self.d["bypass"], entries=body["entries"])
        for key in ("keep", "apps", "ttlSeconds", "categories"):
            if key in body:
                listing[key] = body[key]
        listing["listVersion"] = "stub-%d" % self.store.next("bypass")
        self.d["bypass"] = listing
        self.store.touch()
        return json_reply(listing)

    def stub_mail(self, req):
        to = (req.query.get("to") or "").strip().lower()
        return json_reply({"mail": [m for m in self.d["mail"] if not to or m["to"] == to]})


ROUTES = [
    ("POST", r"/app/v1/trial", "trial"),
    ("GET", r"/app/v1/me", "me"),
    ("GET", r"/app/v1/subscription", "subscription_access"),
    ("POST", r"/app/v1/reset-link", "reset_link"),
    ("POST", r"/app/v1/auth/login", "auth_login"),
    ("POST", r"/app/v1/auth/register", "auth_register"),
    ("POST", r"/app/v1/auth/verify", "auth_verify"),
    ("POST", r"/app/v1/auth/recover", "auth_recover"),
    ("POST", r"/app/v1/auth/reset", "auth_reset"),
    ("POST", r"/app/v1/auth/email/check", "auth_email_check"),
    ("POST", r"/app/v1/auth/email/claim", "auth_email_claim"),
    ("GET", r"/app/v1/plans", "plans"),
    ("GET", r"/app/v1/topups", "topups"),
    ("GET", r"/app/v1/billing", "billing"),
    ("POST", r"/app/v1/autorenew", "autorenew"),
    ("POST", r"/app/v1/pay", "pay"),
    ("GET", r"/app/v1/pay/(?P<id>[A-Za-z0-9_-]+)", "pay_status"),
    ("POST", r"/app/v1/topup", "topup"),
    ("GET", r"/app/v1/payments", "payments"),
    ("GET", r"/app/v1/offer", "offer"),
    ("GET", r"/app/v1/offer/public", "offer_public"),
    ("POST", r"/app/v1/offer/claim", "offer_claim"),
    ("POST", r"/app/v1/offer/retention", "offer_retention"),
    ("GET", r"/app/v1/app-devices", "app_devices"),
    ("GET", r"/app/v1/vpn-devices", "vpn_devices"),
    ("POST", r"/app/v1/vpn-devices/unlink-all", "vpn_unlink_all"),
    ("POST", r"/app/v1/vpn-devices/(?P<id>[A-Za-z0-9_-]+)/unlink", "vpn_unlink"),
    ("GET", r"/app/v1/locations", "locations"),
    ("POST", r"/app/v1/locations/request", "locations_request"),
    ("POST", r"/app/v1/locations/ping", "locations_ping"),
    ("POST", r"/app/v1/heartbeat", "heartbeat"),
    ("GET", r"/app/v1/referral", "referral"),
    ("POST", r"/app/v1/referral/claim", "referral_claim"),
    ("GET", r"/app/v1/quest", "quest"),
    ("POST", r"/app/v1/quest/start", "quest_start"),
    ("POST", r"/app/v1/quest/submit", "quest_submit"),
    ("GET", r"/app/v1/chat/messages", "chat_messages"),
    ("POST", r"/app/v1/chat/messages", "chat_post"),
    ("POST", r"/app/v1/chat/attachment", "chat_attachment_post"),
    ("GET", r"/app/v1/chat/attachment/(?P<id>[A-Za-z0-9_-]{1,64})", "chat_attachment_get"),
    ("POST", r"/app/v1/chat/read", "chat_read"),
    ("GET", r"/app/v1/support/contacts", "support_contacts"),
    ("GET", r"/app/v1/content", "content"),
    ("GET", r"/app/v1/bypass", "bypass"),
    ("POST", r"/app/v1/attribution/first-open", "attribution_first_open"),
    ("POST", r"/app/v1/attribution/event", "attribution_event"),
    ("POST", r"/app/v1/attribution/bind", "attribution_bind"),
    ("POST", r"/app/v1/telemetry", "telemetry"),
    ("GET", r"/app/v1/update/manifest", "update_manifest"),
    ("GET", r"/app/v1/update/keys", "update_keys"),
    ("GET", r"/app/v1/update/release", "update_release"),
    ("GET", r"/app/v1/update/file/(?P<seq>[0-9]+)", "update_file"),
    ("GET", r"/sub/(?P<token>[A-Za-z0-9_-]+)", "sub"),
    ("GET", r"(/app/v1)?/generate_204", "generate_204"),
    ("GET", r"/health", "health"),
    ("GET", r"/", "root"),
    ("GET", r"/(dns-query|resolve)", "doh"),
]

STUB_ROUTES = [
    ("GET", r"/stub/page", "stub_page"),
    ("GET", r"/stub/checkout/(?P<id>[A-Za-z0-9_-]+)", "stub_checkout"),
    ("GET", r"/stub/checkout/(?P<id>[A-Za-z0-9_-]+)/return", "stub_checkout_return"),
    ("GET", r"/stub/go/(?P<id>[A-Za-z0-9_-]+)", "stub_go"),
    ("POST", r"/stub/pay/(?P<id>[A-Za-z0-9_-]+)/(?P<verdict>paid|canceled)", "stub_pay_mark"),
    ("POST", r"/stub/chat/reply", "stub_chat_reply"),
    ("POST", r"/stub/quest/review", "stub_quest_review"),
    ("GET", r"/stub/update/root", "stub_update_root"),
    ("POST", r"/stub/update/release", "stub_update_publish"),
    ("POST", r"/stub/hosts", "stub_hosts"),
    ("POST", r"/stub/broadcast", "stub_broadcast"),
    ("POST", r"/stub/support-gate", "stub_support_gate"),
    ("POST", r"/stub/bypass", "stub_bypass"),
    ("GET", r"/stub/mail", "stub_mail"),
]


def b64_header(text):
    return "base64:" + base64.b64encode(text.encode("utf-8")).decode()


def sniff_image(data):
    """MIME and size of a PNG, JPEG or WebP by its signature; (None, 0, 0) for anything else."""
    if data[:8] == b"\x89PNG\r\n\x1a\n" and len(data) >= 24:
        return "image/png", int.from_bytes(data[16:20], "big"), int.from_bytes(data[20:24], "big")
    if data[:3] == b"\xff\xd8\xff":
        i = 2
        while i + 9 < len(data):
            if data[i] != 0xFF:
                break
            marker, length = data[i + 1], int.from_bytes(data[i + 2:i + 4], "big")
            if marker in (0xC0, 0xC1, 0xC2):
                return "image/jpeg", int.from_bytes(data[i + 7:i + 9], "big"), int.from_bytes(data[i + 5:i + 7], "big")
            i += 2 + length
        return "image/jpeg", 0, 0
    if data[:4] == b"RIFF" and data[8:12] == b"WEBP":
        return "image/webp", 0, 0
    return None, 0, 0


# ---------------------------------------------------------------- HTTP plumbing

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "CydatraStub/1"
    backend = None

    def read_body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            chunks = []
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    self.rfile.readline()
                    return b"".join(chunks)
                chunks.append(self.rfile.read(size))
                self.rfile.readline()
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length > 0 else b""

    def serve(self):
        body = self.read_body()
        req = Request(self.command, self.path, self.headers, body, "%s:%d" % self.server.server_address)
        try:
            reply = self.backend.handle(req)
        except Exception:
            LOG.exception("handler failed: %s %s", self.command, self.path)
            reply = json_reply({"code": "server_error", "detail": "stand-in failure"}, 500)
        self.send_response(reply.status)
        if reply.status not in (204, 304):
            self.send_header("Content-Type", reply.ctype)
        for name, value in reply.headers.items():
            self.send_header(name, value)
        self.send_header("Content-Length", "0" if reply.status in (204, 304) else str(len(reply.body)))
        self.end_headers()
        if self.command != "HEAD" and reply.status not in (204, 304):
            self.wfile.write(reply.body)

    do_GET = do_POST = do_HEAD = do_PUT = do_DELETE = serve

    def log_message(self, fmt, *args):
        LOG.info("%s %s", self.address_string(), fmt % args)


def start_v2ray(state_dir, host, port, user_id):
    """Debian's v2ray as the VLESS server the subscription links point at."""
    # A host name (the machine's own) may resolve to different addresses of this machine for the
    # program and for v2ray (Mono answers the machine's name with its interface addresses, v2ray
    # reads /etc/hosts): then the server listens on all of them.
    try:
        socket.inet_aton(host)
        listen = "127.0.0.1"
    except OSError:
        listen = "0.0.0.0"
    config = {
        "log": {"loglevel": "warning"},
        "inbounds": [{"listen": listen, "port": port, "protocol": "vless",
                      "settings": {"clients": [{"id": user_id}], "decryption": "none"},
                      "streamSettings": {"network": "tcp", "security": "none"}}],
        "outbounds": [{"protocol": "freedom", "settings": {}}],
    }
    path = os.path.join(state_dir, "v2ray-server.json")
    with open(path, "w", encoding="utf-8") as f:
        json.dump(config, f, indent=1)
    version = subprocess.run(["v2ray", "version"], capture_output=True, text=True).stdout
    command = ["v2ray", "run", "-c", path] if version.startswith("V2Ray 5") else ["v2ray", "-config", path]
    out = open(os.path.join(state_dir, "v2ray-server.log"), "ab")
    process = subprocess.Popen(command, stdout=out, stderr=subprocess.STDOUT)
    LOG.info("v2ray VLESS server for %s on %s:%d (pid %d): %s", host, listen, port, process.pid, " ".join(command))
    return process


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the Cydatra backend.")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--state", required=True, help="directory for what clients sent")
    parser.add_argument("--log", help="log file (default: stderr)")
    parser.add_argument("--catalog", default=os.path.join(HERE, "catalog.json"))
    parser.add_argument("--vless-host", default="127.0.0.1",
                        help="host written in the VLESS links (the app's subscription parser takes a "
                             "loopback or private IP literal for a placeholder link: give a host name "
                             "of this machine for links the app should use)")
    parser.add_argument("--vless-port", type=int, default=10443)
    parser.add_argument("--vless-uuid", help="VLESS user id (default: one kept in the state)")
    parser.add_argument("--start-v2ray", action="store_true", help="run v2ray as the VLESS server")
    args = parser.parse_args()

    handler = logging.FileHandler(args.log, encoding="utf-8") if args.log else logging.StreamHandler()
    handler.setFormatter(logging.Formatter("%(asctime)s %(message)s"))
    LOG.addHandler(handler)
    LOG.setLevel(logging.INFO)

    with open(args.catalog, encoding="utf-8") as f:
        catalog = json.load(f)
    os.makedirs(args.state, exist_ok=True)
    store = Store(args.state, catalog)
    vless = {"host": args.vless_host, "port": args.vless_port,
             "uuid": args.vless_uuid or store.data["vlessUuid"]}
    Handler.backend = Backend(store, catalog, ReleaseSigner(args.state), vless)

    v2ray = start_v2ray(args.state, args.vless_host, args.vless_port, vless["uuid"]) if args.start_v2ray else None
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True

    def stop(*_):
        threading.Thread(target=server.shutdown, daemon=True).start()
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    LOG.info("listening on 127.0.0.1:%d, state in %s", args.port, args.state)
    try:
        server.serve_forever()
    finally:
        server.server_close()
        if v2ray:
            v2ray.terminate()
            try:
                v2ray.wait(5)
            except subprocess.TimeoutExpired:
                v2ray.kill()
        LOG.info("stopped")


if __name__ == "__main__":
    main()
