#!/usr/bin/env python3
"""Stand-in for the launcher's account and device-profile API, a sign-in service that cannot be had
here. It keeps accounts, remembered device keys, challenges and sessions in memory, checks the device
key's signature on every account call, "mails" each code to an outbox that a GET reads, stands in for
Telegram with a confirmation link, and records device profiles, refusing the keys of a ban-list file.
"""
import argparse
import base64
import hashlib
import json
import re
import secrets
import ssl
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

from cryptography.exceptions import InvalidSignature
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import ec
from cryptography.hazmat.primitives.asymmetric.utils import encode_dss_signature

SIGNATURE_DOMAIN = "dorvedor-launcher-auth-v1"
lock = threading.Lock()
accounts = {}    # identifier -> {"password": str, "devices": set of device key ids}
challenges = {}  # challenge id -> dict with "kind" and what the flow needs
sessions = {}    # session token -> identifier
outbox = {}      # address -> codes sent, newest last
options = None


class ApiError(Exception):
    def __init__(self, status, error):
        super().__init__(error)
        self.status, self.error = status, error


def sha256_hex(data):
    return hashlib.sha256(data).hexdigest()


def is_front_pass(raw):
    return len(raw) == 52 and raw[:4] == b"NKG1" and raw[4] >= 1 and raw[6] == 0 and raw[7] == 0


def new_front_pass():
    return b"NKG1" + bytes([1, secrets.randbelow(256), 0, 0]) + secrets.token_bytes(44)


def send_code(address):
    code = "%06d" % secrets.randbelow(1000000)
    outbox.setdefault(address, []).append(code)
    return code


def new_challenge(kind, **fields):
    challenge_id = secrets.token_hex(16)
    challenges[challenge_id] = dict(kind=kind, **fields)
    return challenge_id


def challenge(body, *kinds):
    found = challenges.get(body.get("challengeId") or "")
    if found is None or found["kind"] not in kinds:
        raise ApiError(404, "unknown_challenge")
    return found


def open_session(identifier, device, remember):
    if remember:
        accounts[identifier]["devices"].add(device)
    token = secrets.token_hex(32)
    sessions[token] = identifier
    return {"status": "ok", "sessionToken": token}


def session(body):
    identifier = sessions.get(body.get("sessionToken") or "")
    if identifier is None:
        raise ApiError(401, "invalid_session")
    return identifier


def new_password(body):
    password = body.get("password")
    if not password:
        raise ApiError(400, "password_required")
    if password != body.get("passwordRepeat"):
        raise ApiError(400, "password_mismatch")
    return password


def login(body, device):
    account = accounts.get(body.get("identifier") or "")
    if account is None or account["password"] != body.get("password"):
        raise ApiError(401, "invalid_credentials")
    if device in account["devices"]:
        return open_session(body["identifier"], device, False)
    challenge_id = new_challenge("device", identifier=body["identifier"], device=device,
                                 remember=bool(body.get("remember")), code=send_code(body["identifier"]))
    return {"status": "device_code_required", "challengeId": challenge_id}


def verify_device(body, device):
    found = challenge(body, "device")
    if found["device"] != device or not body.get("code") or body["code"] != found["code"]:
        raise ApiError(400, "invalid_code")
    del challenges[body["challengeId"]]
    return open_session(found["identifier"], device, found["remember"])


def resend_code(body, device):
    found = challenge(body, "device", "register")
    found["code"] = send_code(found.get("identifier") or found["email"])
    return {"status": "code_sent", "challengeId": body["challengeId"]}


def register_start(body, device):
    email = body.get("email") or ""
    if not re.fullmatch(r"[^@\s]+@[^@\s]+", email):
        raise ApiError(400, "invalid_email")
    if email in accounts:
        raise ApiError(409, "email_taken")
    challenge_id = new_challenge("register", email=email, code=send_code(email), verified=False)
    return {"status": "code_sent", "challengeId": challenge_id}


def register_verify(body, device):
    found = challenge(body, "register")
    if body.get("code") != found["code"]:
        raise ApiError(400, "invalid_code")
    found["verified"] = True
    return {"status": "verified", "challengeId": body["challengeId"]}


def register_complete(body, device):
    found = challenge(body, "register")
    if not found["verified"]:
        raise ApiError(400, "email_not_verified")
    password = new_password(body)
    if found["email"] in accounts:
        raise ApiError(409, "email_taken")
    accounts[found["email"]] = {"password": password, "devices": set()}
    del challenges[body["challengeId"]]
    return open_session(found["email"], device, bool(body.get("remember")))


def telegram_start(body, device):
    challenge_id = new_challenge("telegram", remember=bool(body.get("remember")), user=None)
    return {"status": "pending", "challengeId": challenge_id,
            "link": options.origin + "telegram/confirm?challenge=" + challenge_id}


def telegram_status(body, device):
    found = challenge(body, "telegram")
    return {"status": "confirmed" if found["user"] else "pending", "challengeId": body["challengeId"]}


def telegram_complete(body, device):
    found = challenge(body, "telegram")
    if not found["user"]:
        raise ApiError(409, "not_confirmed")
    identifier = "telegram:" + found["user"]
    if identifier not in accounts:
        accounts[identifier] = {"password": new_password(body), "devices": set()}
    del challenges[body["challengeId"]]
    remember = body.get("remember")
    return open_session(identifier, device, found["remember"] if remember is None else remember)


def restore(body, device):
    identifier = session(body)
    del sessions[body["sessionToken"]]
    token = secrets.token_hex(32)
    sessions[token] = identifier
    return {"status": "ok", "sessionToken": token}


def ticket(body, device):
    session(body)
    return {"status": "ok", "ticket": secrets.token_hex(16),
            "frontPass": base64.b64encode(new_front_pass()).decode()}


def env_signal(body, device):
    try:
        valid = is_front_pass(base64.b64decode(body.get("frontPass") or "", validate=True))
    except ValueError:
        valid = False
    if not valid or not body.get("stage") or not body.get("diagTools"):
        raise ApiError(400, "invalid_signal")
    return {"status": "recorded"}


def logout(body, device):
    session(body)
    del sessions[body["sessionToken"]]
    return {"status": "ok"}


ROUTES = {
    "/v1/auth/login": login, "/v1/auth/verify-device": verify_device,
    "/v1/auth/verify-device/resend": resend_code, "/v1/auth/register/start": register_start,
    "/v1/auth/register/verify": register_verify, "/v1/auth/register/complete": register_complete,
    "/v1/auth/telegram/start": telegram_start, "/v1/auth/telegram/status": telegram_status,
    "/v1/auth/telegram/complete": telegram_complete, "/v1/auth/session/restore": restore,
    "/v1/auth/ticket": ticket, "/v1/auth/env-signal": env_signal, "/v1/auth/logout": logout,
}


def signed_device(handler, path, body):
    """The device key id when the request's signature verifies, as LauncherAuthClient.Post signs."""
    try:
        spki = base64.b64decode(handler.headers["X-Dorvedor-Device-Spki"], validate=True)
        signature = base64.b64decode(handler.headers["X-Dorvedor-Signature"], validate=True)
        message = "\n".join([SIGNATURE_DOMAIN, "POST", path, sha256_hex(spki),
                             handler.headers["X-Dorvedor-Timestamp"], handler.headers["X-Dorvedor-Nonce"],
                             sha256_hex(body)]) + "\n"
        key = serialization.load_der_public_key(spki)
        if len(signature) != 64 or not isinstance(key, ec.EllipticCurvePublicKey):
            return None
        der = encode_dss_signature(int.from_bytes(signature[:32], "big"), int.from_bytes(signature[32:], "big"))
        key.verify(der, message.encode(), ec.ECDSA(hashes.SHA256()))
        return sha256_hex(spki)
    except (TypeError, ValueError, InvalidSignature):
        return None


def device_profile(handler, body):
    if not re.fullmatch(r"Bearer [0-9a-f]{64}", handler.headers.get("Authorization") or ""):
        return 401, {"error": "unauthorized"}
    try:
        spki = base64.b64decode(json.loads(body)["mode3"]["device_key_spki"], validate=True)
    except (ValueError, KeyError, TypeError):
        return 400, {"error": "invalid_body"}
    key_id = sha256_hex(spki)
    try:
        with open(options.ban_list) as ban_list:
            banned = key_id in (line.strip() for line in ban_list)
    except FileNotFoundError:
        banned = False
    state = "banned" if banned else "recorded"
    print("device-profile %s %s" % (state, key_id), flush=True)
    return (403 if banned else 200), {"state": state, "device_key_id": key_id}


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, content, content_type="application/json"):
        data = (json.dumps(content) if content_type == "application/json" else content).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        query = {name: values[-1] for name, values in parse_qs(url.query).items()}
        with lock:
            if url.path == "/outbox" and outbox.get(query.get("to")):
                return self.reply(200, outbox[query["to"]][-1] + "\n", "text/plain")
            found = challenges.get(query.get("challenge") or "")
            if url.path == "/telegram/confirm" and found and found["kind"] == "telegram":
                found["user"] = query.get("user") or "user-" + query["challenge"][:8]
                return self.reply(200, "Confirmed for Telegram user %s.\n" % found["user"], "text/plain")
        self.reply(404, "not found\n", "text/plain")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        path = urlparse(self.path).path
        if path == "/v1/device/profile":
            return self.reply(*device_profile(self, body))
        route = ROUTES.get(path)
        if route is None:
            return self.reply(404, {"error": "not_found"})
        device = signed_device(self, path, body)
        if device is None:
            return self.reply(401, {"error": "invalid_signature"})
        try:
            request = json.loads(body)
            with lock:
                return self.reply(200, route(request, device))
        except ApiError as error:
            return self.reply(error.status, {"error": error.error})
        except (ValueError, AttributeError):
            return self.reply(400, {"error": "invalid_body"})


def main():
    global options
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--listen", default="127.0.0.1:8443")
    parser.add_argument("--origin", default="https://localhost:8443/")
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--ban-list", required=True)
    parser.add_argument("--account", action="append", default=[], help="identifier:password")
    options = parser.parse_args()
    for account in options.account:
        identifier, password = account.split(":", 1)
        accounts[identifier] = {"password": password, "devices": set()}
    host, port = options.listen.rsplit(":", 1)
    server = ThreadingHTTPServer((host, int(port)), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(options.cert, options.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
