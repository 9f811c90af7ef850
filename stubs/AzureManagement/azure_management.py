#!/usr/bin/env python3
"""Stand-in for the Azure service-management REST API and the SQL-management REST API.

Both are servers that command other machines and can't be had here. This one answers, from a
JSON model file, the calls the project makes through IServiceManagement and ISqlServerManagement,
as XML in the services' namespaces. Writes (reboot, reimage, server and firewall changes) change
the model and are saved back to the file. It stands in for the client-certificate check: plain
http on 127.0.0.1, and any caller is taken as the subscription's owner.

    python3 azure_management.py MODEL.json PORT

Model: {"subscriptions": {"<id>": {"hostedServices": [...], "storageAccounts": [...],
"sqlServers": [...]}}}; see examples/model.json.
"""
import json
import re
import sys
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs
from xml.etree import ElementTree as ET
from xml.sax.saxutils import escape

WAZ = "http://schemas.microsoft.com/windowsazure"
SQL = "http://schemas.microsoft.com/sqlazure/2010/12/"
LOCK = threading.Lock()


class Reply(Exception):
    def __init__(self, status, code, message, ns=WAZ):
        super().__init__(message)
        self.status, self.code, self.message, self.ns = status, code, message, ns


def el(name, value=None, children=None):
    if children is not None:
        return "<%s>%s</%s>" % (name, "".join(children), name)
    if value is None:
        return ""
    if isinstance(value, bool):
        value = "true" if value else "false"
    return "<%s>%s</%s>" % (name, escape(str(value)), name)


def root(name, ns, children):
    return '<%s xmlns="%s" xmlns:i="http://www.w3.org/2001/XMLSchema-instance">%s</%s>' % (
        name, ns, "".join(children), name)


def find(items, name, what, ns=WAZ):
    for item in items:
        if item["name"].lower() == name.lower():
            return item
    raise Reply(404, "ResourceNotFound", "The %s '%s' does not exist." % (what, name), ns)


def body_text(body, tag, ns=SQL):
    node = ET.fromstring(body)
    if tag is None:
        return node.text or ""
    found = node.find("{%s}%s" % (ns, tag))
    return found.text if found is not None and found.text else None


class Model:
    def __init__(self, path):
        self.path = path
        with open(path) as f:
            self.data = json.load(f)

    def save(self):
        with open(self.path, "w") as f:
            json.dump(self.data, f, indent=2)

    def subscription(self, sid, ns=WAZ):
        subs = self.data.get("subscriptions", {})
        if sid not in subs:
            raise Reply(404 if ns == WAZ else 400, "ResourceNotFound" if ns == WAZ else "40642",
                        "The subscription '%s' does not exist." % sid, ns)
        return subs[sid]

    # service management
    def deployment_xml(self, d):
        instances = [el("RoleInstance", children=[
            el("RoleName", i["roleName"]), el("InstanceName", i["instanceName"]),
            el("InstanceStatus", i["instanceStatus"]), el("InstanceUpgradeDomain", i.get("upgradeDomain", 0)),
            el("InstanceFaultDomain", i.get("faultDomain", 0)), el("InstanceSize", i.get("instanceSize"))])
            for i in d.get("roleInstances", [])]
        roles = [el("Role", children=[el("RoleName", r)]) for r in d.get("roles", [])]
        return [el("Name", d["name"]), el("DeploymentSlot", d["slot"]), el("PrivateID", d.get("privateId")),
                el("Status", d.get("status")), el("Url", d.get("url")),
                el("RoleInstanceList", children=instances), el("RoleList", children=roles)]

    def service(self, sid, name):
        return find(self.subscription(sid).get("hostedServices", []), name, "hosted service")

    def deployment(self, sid, service, key, by_slot):
        for d in self.service(sid, service).get("deployments", []):
            if (d["slot"] if by_slot else d["name"]).lower() == key.lower():
                return d
        raise Reply(404, "ResourceNotFound", "No deployment '%s' in hosted service '%s'." % (key, service))

    def instance(self, d, name):
        for i in d.get("roleInstances", []):
            if i["instanceName"].lower() == name.lower():
                return i
        raise Reply(404, "ResourceNotFound", "The role instance '%s' does not exist." % name)

    def role_operation(self, sid, service, key, by_slot, instance, comp):
        i = self.instance(self.deployment(sid, service, key, by_slot), instance)
        counter = {"reboot": "rebootCount", "reimage": "reimageCount"}[comp]
        i[counter] = i.get(counter, 0) + 1
        self.save()

    def rdp(self, sid, service, deployment, instance):
        d = self.deployment(sid, service, deployment, False)
        i = self.instance(d, instance)
        host = urlparse(d.get("url") or "").hostname or service + ".cloudapp.net"
        return "full address:s:%s\r\nLoadBalanceInfo:s:Cookie: mstshash=%s#%s\r\n" % (
            host, i["roleName"], i["instanceName"])

    # sql management
    def server(self, sid, name):
        return find(self.subscription(sid, SQL).get("sqlServers", []), name, "server", SQL)


def handle(model, method, path, query, body):
    """Returns (status, content type, text, extra headers)."""
    parts = [p for p in path.split("/") if p]
    sid = parts[0] if parts else ""
    rest = parts[1:]
    xml = "application/xml"
    if rest[:2] == ["services", "hostedservices"] and method == "GET":
        if len(rest) == 2:
            services = model.subscription(sid).get("hostedServices", [])
            return 200, xml, root("HostedServices", WAZ, [el("HostedService", children=[
                el("Url", s.get("url")), el("ServiceName", s["name"])]) for s in services]), {}
        if len(rest) == 3:
            s = model.service(sid, rest[2])
            children = [el("Url", s.get("url")), el("ServiceName", s["name"])]
            if query.get("embed-detail", ["false"])[0].lower() == "true":
                children.append(el("Deployments", children=[el("Deployment", children=model.deployment_xml(d))
                                                            for d in s.get("deployments", [])]))
            return 200, xml, root("HostedService", WAZ, children), {}
        if len(rest) == 5 and rest[3] == "deploymentslots":
            d = model.deployment(sid, rest[2], rest[4], True)
            return 200, xml, root("Deployment", WAZ, model.deployment_xml(d)), {}
        if len(rest) == 8 and rest[3] == "deployments" and rest[7].lower() == "modelfile":
            return 200, "application/x-rdp", model.rdp(sid, rest[2], rest[4], rest[6]), {}
    if rest[:2] == ["services", "hostedservices"] and method == "POST" and len(rest) == 7 and rest[5] == "roleinstances":
        comp = query.get("comp", [""])[0]
        if comp in ("reboot", "reimage"):
            model.role_operation(sid, rest[2], rest[4], rest[3] == "deploymentslots", rest[6], comp)
            return 202, xml, "", {"x-ms-request-id": str(uuid.uuid4())}
    if rest == ["services", "storageservices"] and method == "GET":
        return 200, xml, root("StorageServices", WAZ, [el("StorageService", children=[
            el("Url", a.get("url") or "https://%s.blob.core.windows.net/" % a["name"]), el("ServiceName", a["name"])])
            for a in model.subscription(sid).get("storageAccounts", [])]), {}
    if len(rest) == 5 and rest[:3] == ["services", "sqlservers", "servers"] and rest[4] == "databases":
        server = find(model.subscription(sid).get("sqlServers", []), rest[3], "server")
        return 200, xml, root("ServiceResources", WAZ, [el("ServiceResource", children=[
            el("Name", db["name"]), el("Type", "Microsoft.SqlAzure.Database"), el("State", db.get("state", "Normal")),
            el("Edition", db.get("edition", "Web")), el("MaxSizeGB", db.get("maxSizeGB", 1)),
            el("SizeMB", db.get("sizeMB", 0))]) for db in server.get("databases", [])]), {}
    if rest[:1] == ["servers"]:
        return handle_sql(model, method, sid, rest[1:], query, body)
    raise Reply(404, "ResourceNotFound", "No such resource: %s %s" % (method, path))


def handle_sql(model, method, sid, rest, query, body):
    xml = "application/xml"
    sub = model.subscription(sid, SQL)
    servers = sub.setdefault("sqlServers", [])
    if not rest and method == "GET":
        return 200, xml, root("Servers", SQL, [el("Server", children=[
            el("Name", s["name"]), el("AdministratorLogin", s.get("adminLogin")), el("Location", s.get("location")),
            el("FullyQualifiedDomainName", s.get("domainName"))]) for s in servers]), {}
    if not rest and method == "POST":
        login, password, location = (body_text(body, t) for t in ("AdministratorLogin", "AdministratorLoginPassword", "Location"))
        if not login or not password or not location:
            raise Reply(400, "40647", "AdministratorLogin, AdministratorLoginPassword and Location are required.", SQL)
        name = "s" + uuid.uuid4().hex[:9]
        servers.append({"name": name, "location": location, "domainName": name + ".database.windows.net",
                        "adminLogin": login, "adminPassword": password, "firewallRules": [], "databases": []})
        model.save()
        return 201, xml, '<ServerName xmlns="%s">%s</ServerName>' % (SQL, name), {}
    server = model.server(sid, rest[0])
    if len(rest) == 1 and method == "DELETE":
        servers.remove(server)
        model.save()
        return 200, xml, "", {}
    if len(rest) == 1 and method == "POST" and query.get("op", [""])[0] == "ResetPassword":
        password = body_text(body, None)
        if not password:
            raise Reply(400, "40632", "The password is empty.", SQL)
        server["adminPassword"] = password
        model.save()
        return 200, xml, "", {}
    rules = server.setdefault("firewallRules", [])
    if len(rest) == 2 and rest[1] == "firewallrules" and method == "GET":
        return 200, xml, root("FirewallRules", SQL, [el("FirewallRule", children=[
            el("Name", r["name"]), el("StartIpAddress", r["startIp"]), el("EndIpAddress", r["endIp"])]) for r in rules]), {}
    if len(rest) == 3 and rest[1] == "firewallrules" and method == "PUT":
        start, end = body_text(body, "StartIpAddress"), body_text(body, "EndIpAddress")
        if not start or not end or not re.match(r"^\d+\.\d+\.\d+\.\d+$", start) or not re.match(r"^\d+\.\d+\.\d+\.\d+$", end):
            raise Reply(400, "40649", "Invalid IP address range.", SQL)
        rules[:] = [r for r in rules if r["name"] != rest[2]] + [{"name": rest[2], "startIp": start, "endIp": end}]
        model.save()
        return 200, xml, "", {}
    if len(rest) == 3 and rest[1] == "firewallrules" and method == "DELETE":
        find(rules, rest[2], "firewall rule", SQL)
        rules[:] = [r for r in rules if r["name"].lower() != rest[2].lower()]
        model.save()
        return 200, xml, "", {}
    raise Reply(404, "ResourceNotFound", "No such resource.", SQL)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self):
        url = urlparse(self.path)
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8") if length else ""
        try:
            with LOCK:
                status, ctype, text, headers = handle(self.server.model, self.command, url.path, parse_qs(url.query), body)
        except Reply as r:
            if r.ns == SQL:
                status, ctype, headers = r.status, "application/xml", {}
                text = root("Error", SQL, [el("Code", r.code), el("Message", r.message), el("Severity", 16), el("State", 1)])
            else:
                status, ctype, headers = r.status, "application/xml", {}
                text = root("Error", WAZ, [el("Code", r.code), el("Message", r.message)])
        data = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        for k, v in headers.items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = do_PUT = do_DELETE = answer

    def log_message(self, fmt, *args):
        sys.stdout.write("azure-management: %s\n" % (fmt % args))
        sys.stdout.flush()


def main():
    if len(sys.argv) != 3:
        sys.exit("usage: azure_management.py MODEL.json PORT")
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Handler)
    server.model = Model(sys.argv[1])
    print("azure-management: listening on http://127.0.0.1:%s/" % sys.argv[2], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
