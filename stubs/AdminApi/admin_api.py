#!/usr/bin/env python3
"""Stand-in for the hosting portal's admin API (a server that can't be had here).

Keeps resource-provider registrations (a new one gets its instance id; the all-zero instance id
names a provider's default instance), verifies a provider by calling each test URI's path on the
provider's admin endpoint with the provider's Basic credentials (a refused call is a failure), and
passes every services/<provider>/... request on to the registered provider's admin endpoint with
its Basic credentials. It accepts any bearer token the extension sends (a request without one is
refused); it does not check who signed in.

    python3 admin_api.py PORT
"""
import base64
import json
import sys
import threading
import urllib.error
import urllib.request
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

DEFAULT_INSTANCE = "00000000-0000-0000-0000-000000000000"
LOCK = threading.Lock()
PROVIDERS = []


def find(name, instance_id):
    for rp in PROVIDERS:
        if rp["Name"] == name and (instance_id in (DEFAULT_INSTANCE, rp["InstanceId"])):
            return rp
    return None


def without_passwords(rp):
    rp = json.loads(json.dumps(rp))
    for key in ("AdminEndpoint", "TenantEndpoint", "NotificationEndpoint", "UsageEndpoint"):
        if rp.get(key):
            rp[key]["AuthenticationPassword"] = None
    return rp


def call(endpoint, path_and_query, method="GET", body=None, content_type=None):
    """Calls the provider endpoint; returns (status, content type, body)."""
    url = endpoint["ForwardingAddress"].rstrip("/") + "/" + path_and_query.lstrip("/")
    request = urllib.request.Request(url, data=body, method=method)
    credentials = "%s:%s" % (endpoint.get("AuthenticationUsername") or "", endpoint.get("AuthenticationPassword") or "")
    request.add_header("Authorization", "Basic " + base64.b64encode(credentials.encode("utf-8")).decode())
    if content_type:
        request.add_header("Content-Type", content_type)
    try:
        with urllib.request.urlopen(request, timeout=60) as response:
            return response.status, response.headers.get("Content-Type"), response.read()
    except urllib.error.HTTPError as e:
        return e.code, e.headers.get("Content-Type"), e.read()
    except (urllib.error.URLError, OSError) as e:
        return 502, "text/plain", str(e).encode()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, body=b"", content_type="application/json; charset=utf-8"):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode("utf-8")
        self.send_response(status)
        if content_type:
            self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def answer(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else None
        if not (self.headers.get("Authorization") or "").startswith("Bearer "):
            return self.reply(401, {"error": "A bearer token is required."})
        url = urlsplit(self.path)
        parts = [p for p in url.path.split("/") if p]
        with LOCK:
            if parts[:1] == ["resourceproviders"]:
                return self.resource_providers(parts[1:], json.loads(body) if body else None)
            if "services" in parts[:2]:
                provider = parts[parts.index("services") + 1] if len(parts) > parts.index("services") + 1 else None
                rp = find(provider, DEFAULT_INSTANCE)
                if rp is None:
                    return self.reply(404, {"error": "No resource provider '%s' is registered." % provider})
                endpoint = rp["AdminEndpoint"]
        path = url.path + ("?" + url.query if url.query else "")
        status, content_type, data = call(endpoint, path, self.command, body, self.headers.get("Content-Type"))
        self.reply(status, data, content_type)

    def resource_providers(self, rest, body):
        if self.command == "GET" and len(rest) == 2:
            rp = find(rest[0], rest[1])
            return self.reply(200, without_passwords(rp)) if rp else self.reply(404, {"error": "Resource provider not found."})
        if self.command == "POST" and rest == ["verify"]:
            rp, failures = body["ResourceProvider"], []
            for test in body.get("Tests") or []:
                endpoint = rp["AdminEndpoint"] if test.get("IsAdmin") else rp["TenantEndpoint"]
                target = urlsplit(test["TestUri"])
                status, _, data = call(endpoint, target.path + ("?" + target.query if target.query else ""))
                if status >= 400:
                    failures.append("%s: %s" % (test["TestUri"], status))
            return self.reply(200, {"HasFailures": bool(failures), "Failures": failures})
        if self.command == "POST" and not rest:
            if find(body["Name"], DEFAULT_INSTANCE):
                return self.reply(409, {"error": "Resource provider already registered."})
            body["InstanceId"] = str(uuid.uuid4())
            PROVIDERS.append(body)
            return self.reply(201, without_passwords(body))
        if self.command == "PUT" and len(rest) == 2:
            rp = find(rest[0], rest[1])
            if rp is None:
                return self.reply(404, {"error": "Resource provider not found."})
            body["InstanceId"] = rp["InstanceId"]
            PROVIDERS[PROVIDERS.index(rp)] = body
            return self.reply(200, without_passwords(body))
        return self.reply(404, {"error": "Not found."})

    do_GET = do_POST = do_PUT = do_DELETE = answer

    def log_message(self, fmt, *args):
        sys.stdout.write("admin-api: %s\n" % (fmt % args))
        sys.stdout.flush()


def main():
    if len(sys.argv) != 2:
        sys.exit("usage: admin_api.py PORT")
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("admin-api: listening on http://127.0.0.1:%s/" % sys.argv[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
