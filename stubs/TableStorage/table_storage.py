#!/usr/bin/env python3
"""Stand-in for Azure table storage (a server that can't be had here).

A small AtomPub table service over plain http on 127.0.0.1, for one or more accounts: tables
(create, list, delete), entities (insert, query with $filter/$top/$select, key lookup, MERGE, PUT,
DELETE with If-Match) and continuation headers. A $filter joins comparisons of properties with
strings, numbers and datetimes by `and`, in parentheses or not. Every request must carry a
SharedKeyLite signature made with the account's key. Data lives in memory.

    python3 table_storage.py PORT ACCOUNT:BASE64KEY [ACCOUNT:BASE64KEY ...] [--page N]

A query returns at most N entities (default 1000) and continuation headers for the rest.
"""
import base64
import datetime
import hashlib
import hmac
import re
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, unquote
from xml.etree import ElementTree as ET
from xml.sax.saxutils import escape, quoteattr

ATOM = "http://www.w3.org/2005/Atom"
META = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata"
DATA = "http://schemas.microsoft.com/ado/2007/08/dataservices"
PAGE = 1000
LOCK = threading.Lock()


class Fail(Exception):
    def __init__(self, status, code, message):
        super().__init__(message)
        self.status, self.code, self.message = status, code, message


def now_iso():
    return datetime.datetime.utcnow().strftime("%Y-%m-%dT%H:%M:%S.%f") + "0Z"


def parse_datetime(text):
    text = text.rstrip("Z")
    if "." in text:
        head, frac = text.split(".")
        text = head + "." + (frac + "000000")[:6]
        return datetime.datetime.strptime(text, "%Y-%m-%dT%H:%M:%S.%f")
    return datetime.datetime.strptime(text, "%Y-%m-%dT%H:%M:%S")


# typed values: (edm type, python value)
def typed(edm, text):
    if text is None:
        return (edm, None)
    if edm in ("Edm.Int32", "Edm.Int64"):
        return (edm, int(text))
    if edm == "Edm.Double":
        return (edm, float(text))
    if edm == "Edm.Boolean":
        return (edm, text.lower() == "true")
    if edm == "Edm.DateTime":
        return (edm, parse_datetime(text))
    return (edm or "Edm.String", text)


def untyped(value):
    edm, v = value
    if v is None:
        return None
    if edm == "Edm.Boolean":
        return "true" if v else "false"
    if edm == "Edm.DateTime":
        return v.strftime("%Y-%m-%dT%H:%M:%S.%f") + "Z"
    if edm == "Edm.Double":
        return repr(v)
    return str(v)


# $filter: a small recursive-descent parser giving a predicate over an entity's properties
TOKEN = re.compile(r"\s*(?:(\()|(\))|(datetime)'((?:[^']|'')*)'|'((?:[^']|'')*)'|"
                   r"(-?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?)[LdDfFmM]?|([A-Za-z_][A-Za-z0-9_]*))")


def tokenize(text):
    pos, out = 0, []
    while pos < len(text):
        if text[pos:].strip() == "":
            break
        m = TOKEN.match(text, pos)
        if not m:
            raise Fail(400, "InvalidInput", "Bad $filter near: " + text[pos:])
        pos = m.end()
        if m.group(1):
            out.append(("(", None))
        elif m.group(2):
            out.append((")", None))
        elif m.group(3):
            out.append(("lit", typed("Edm.DateTime", m.group(4).replace("''", "'"))))
        elif m.group(5) is not None:
            out.append(("lit", ("Edm.String", m.group(5).replace("''", "'"))))
        elif m.group(6):
            num = m.group(6)
            out.append(("lit", ("Edm.Double", float(num)) if re.search(r"[.eE]", num) else ("Edm.Int64", int(num))))
        else:
            word = m.group(7)
            if word in ("true", "false"):
                out.append(("lit", ("Edm.Boolean", word == "true")))
            elif word in ("and", "eq", "ne", "gt", "ge", "lt", "le"):
                out.append((word, None))
            else:
                out.append(("name", word))
    return out


class Filter:
    def __init__(self, text):
        self.tokens, self.i = tokenize(text), 0
        self.expr = self.parse_and()
        if self.i != len(self.tokens):
            raise Fail(400, "InvalidInput", "Bad $filter: " + text)

    def peek(self):
        return self.tokens[self.i][0] if self.i < len(self.tokens) else None

    def take(self):
        self.i += 1
        return self.tokens[self.i - 1]

    def parse_and(self):
        left = self.parse_term()
        while self.peek() == "and":
            self.take()
            right, l = self.parse_term(), left
            left = lambda e, l=l, r=right: l(e) and r(e)
        return left

    def parse_term(self):
        if self.peek() == "(":
            self.take()
            inner = self.parse_and()
            if self.take()[0] != ")":
                raise Fail(400, "InvalidInput", "Unbalanced parentheses in $filter")
            return inner
        return self.parse_comparison()

    def operand(self):
        kind, value = self.take()
        if kind == "name":
            return lambda e, n=value: e.get(n)
        if kind == "lit":
            return lambda e, v=value: v
        raise Fail(400, "InvalidInput", "Bad operand in $filter")

    def parse_comparison(self):
        left = self.operand()
        op = self.take()[0]
        if op not in ("eq", "ne", "gt", "ge", "lt", "le"):
            raise Fail(400, "InvalidInput", "Bad operator in $filter: " + str(op))
        right = self.operand()
        return lambda e: compare(left(e), op, right(e))


def compare(a, op, b):
    if a is None or b is None or a[1] is None or b[1] is None:
        return op == "ne" and (a is None) != (b is None)
    x, y = a[1], b[1]
    numeric = ("Edm.Int32", "Edm.Int64", "Edm.Double")
    if (a[0] in numeric) != (b[0] in numeric) or (a[0] not in numeric and a[0] != b[0]):
        return op == "ne"
    return {"eq": x == y, "ne": x != y, "gt": x > y, "ge": x >= y, "lt": x < y, "le": x <= y}[op]


class Store:
    def __init__(self, accounts):
        self.accounts = accounts
        self.tables = {}  # (account, table) -> {(pk, rk): {name: (edm, value)}}

    def table(self, account, name):
        if (account, name) not in self.tables:
            raise Fail(404, "TableNotFound", "The table specified does not exist.")
        return self.tables[(account, name)]


def read_properties(body):
    root = ET.fromstring(body)
    props = root.find("{%s}content/{%s}properties" % (ATOM, META))
    if props is None:
        raise Fail(400, "InvalidInput", "No properties in entry")
    out = {}
    for p in props:
        name = p.tag.split("}")[1]
        null = p.get("{%s}null" % META) == "true"
        out[name] = typed(p.get("{%s}type" % META) or "Edm.String", None if null else (p.text or ""))
    return out


def etag(entity):
    return "W/\"datetime'%s'\"" % untyped(entity["Timestamp"]).replace(":", "%3A")


def entry_xml(base, account, table, entity, select=None):
    key = "%s(PartitionKey='%s',RowKey='%s')" % (table, entity["PartitionKey"][1].replace("'", "''"), entity["RowKey"][1].replace("'", "''"))
    props = []
    for name, value in entity.items():
        if select and name not in select:
            continue
        attr = "" if value[0] == "Edm.String" else ' m:type="%s"' % value[0]
        text = untyped(value)
        props.append('<d:%s%s%s>' % (name, attr, ' m:null="true"/' if text is None else "") +
                     ("" if text is None else escape(text) + "</d:%s>" % name))
    return ('<entry m:etag=%s><id>%s</id><title type="text"/><updated>%s</updated><author><name/></author>'
            '<link rel="edit" title="%s" href="%s"/><category term="%s.%s" scheme="http://schemas.microsoft.com/ado/2007/08/dataservices/scheme"/>'
            '<content type="application/xml"><m:properties>%s</m:properties></content></entry>') % (
        quoteattr(etag(entity)), escape(base + "/" + key), now_iso(), escape(table), escape(key), account, table, "".join(props))


def feed(base, title, entries):
    return ('<?xml version="1.0" encoding="utf-8" standalone="yes"?><feed xml:base=%s xmlns="%s" xmlns:m="%s" xmlns:d="%s">'
            '<title type="text">%s</title><id>%s/%s</id><updated>%s</updated>%s</feed>') % (
        quoteattr(base + "/"), ATOM, META, DATA, title, escape(base), title, now_iso(), "".join(entries))


def single(base, entry):
    return entry.replace("<entry ", '<?xml version="1.0" encoding="utf-8" standalone="yes"?><entry xml:base=%s xmlns="%s" xmlns:m="%s" xmlns:d="%s" ' % (
        quoteattr(base + "/"), ATOM, META, DATA), 1)


KEY = re.compile(r"^(\w+)\(PartitionKey='((?:[^']|'')*)',RowKey='((?:[^']|'')*)'\)$")


def handle(store, method, raw_path, query, headers, body, host):
    parts = raw_path.lstrip("/").split("/", 1)
    account = parts[0]
    if account not in store.accounts:
        raise Fail(403, "AuthenticationFailed", "Unknown account.")
    check_signature(store.accounts[account], account, raw_path, headers)
    resource = unquote(parts[1]) if len(parts) > 1 else ""
    base = "http://%s/%s" % (host, account)
    atom = "application/atom+xml;charset=utf-8"

    if resource == "Tables" or resource.startswith("Tables("):
        if method == "GET":
            names = sorted(t for (a, t) in store.tables if a == account)
            return 200, atom, feed(base, "Tables", ['<entry><id>%s/Tables(\'%s\')</id><title type="text"/><updated>%s</updated><author><name/></author><content type="application/xml"><m:properties><d:TableName>%s</d:TableName></m:properties></content></entry>' % (base, n, now_iso(), n) for n in names]), {}
        if method == "POST":
            name = read_properties(body)["TableName"][1]
            if not re.match(r"^[A-Za-z][A-Za-z0-9]{2,62}$", name):
                raise Fail(400, "InvalidResourceName", "The table name is not valid.")
            if (account, name) in store.tables:
                raise Fail(409, "TableAlreadyExists", "The table specified already exists.")
            store.tables[(account, name)] = {}
            return 201, atom, single(base, '<entry ><id>%s/Tables(\'%s\')</id><content type="application/xml"><m:properties><d:TableName>%s</d:TableName></m:properties></content></entry>' % (base, name, name)), {"Location": "%s/Tables('%s')" % (base, name)}
        if method == "DELETE":
            name = re.match(r"^Tables\('([^']*)'\)$", resource).group(1)
            store.table(account, name)
            del store.tables[(account, name)]
            return 204, None, "", {}

    m = KEY.match(resource)
    if m:
        table, pk, rk = m.group(1), m.group(2).replace("''", "'"), m.group(3).replace("''", "'")
        rows = store.table(account, table)
        entity = rows.get((pk, rk))
        if method == "GET":
            if entity is None:
                raise Fail(404, "ResourceNotFound", "The specified resource does not exist.")
            return 200, atom, single(base, entry_xml(base, account, table, entity)), {"ETag": etag(entity)}
        if entity is None:
            raise Fail(404, "ResourceNotFound", "The specified resource does not exist.")
        match = headers.get("If-Match")
        if match and match != "*" and match != etag(entity):
            raise Fail(412, "UpdateConditionNotSatisfied", "The update condition specified in the request was not satisfied.")
        if method == "DELETE":
            del rows[(pk, rk)]
            return 204, None, "", {}
        if method in ("MERGE", "PUT"):
            props = read_properties(body)
            new = dict(entity) if method == "MERGE" else {}
            new.update(props)
            new["PartitionKey"], new["RowKey"] = ("Edm.String", pk), ("Edm.String", rk)
            new["Timestamp"] = ("Edm.DateTime", datetime.datetime.utcnow())
            rows[(pk, rk)] = new
            return 204, None, "", {"ETag": etag(new)}

    table = resource[:-2] if resource.endswith("()") else resource
    if not re.match(r"^\w+$", table):
        raise Fail(400, "InvalidUri", "The requested URI does not represent any resource on the server.")
    rows = store.table(account, table)
    if method == "POST":
        props = read_properties(body)
        pk, rk = props.get("PartitionKey", ("", None))[1], props.get("RowKey", ("", None))[1]
        if pk is None or rk is None:
            raise Fail(400, "PropertiesNeedValue", "PartitionKey and RowKey are required.")
        if (pk, rk) in rows:
            raise Fail(409, "EntityAlreadyExists", "The specified entity already exists.")
        props["Timestamp"] = ("Edm.DateTime", datetime.datetime.utcnow())
        rows[(pk, rk)] = props
        entry = entry_xml(base, account, table, props)
        return 201, atom, single(base, entry), {"ETag": etag(props), "Location": "%s/%s(PartitionKey='%s',RowKey='%s')" % (base, table, pk, rk)}
    if method == "GET":
        keys = sorted(rows)
        if "NextPartitionKey" in query:
            start = (query["NextPartitionKey"][0], query.get("NextRowKey", [""])[0])
            keys = [k for k in keys if k >= start]
        predicate = Filter(query["$filter"][0]).expr if "$filter" in query else (lambda e: True)
        top = int(query["$top"][0]) if "$top" in query else PAGE
        limit = min(top, PAGE)
        select = set(query["$select"][0].split(",")) if "$select" in query else None
        found, extra = [], {}
        for k in keys:
            if predicate(rows[k]):
                if len(found) == limit:
                    extra = {"x-ms-continuation-NextPartitionKey": k[0], "x-ms-continuation-NextRowKey": k[1]}
                    break
                found.append(rows[k])
        return 200, atom, feed(base, table, [entry_xml(base, account, table, e, select) for e in found]), extra
    raise Fail(405, "UnsupportedHttpVerb", "The resource doesn't support the specified HTTP verb.")


def check_signature(key, account, raw_path, headers):
    auth, date = headers.get("Authorization") or "", headers.get("x-ms-date") or headers.get("Date") or ""
    expected = base64.b64encode(hmac.new(base64.b64decode(key), ("%s\n/%s%s" % (date, account, raw_path)).encode("utf-8"), hashlib.sha256).digest()).decode()
    if not hmac.compare_digest(auth, "SharedKeyLite %s:%s" % (account, expected)):
        raise Fail(403, "AuthenticationFailed", "Server failed to authenticate the request.")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self):
        url = urlsplit(self.path)
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8") if length else ""
        try:
            with LOCK:
                status, ctype, text, extra = handle(self.server.store, self.command, url.path, parse_qs(url.query),
                                                    self.headers, body, self.headers.get("Host"))
        except Fail as f:
            status, ctype, extra = f.status, "application/xml", {}
            text = '<?xml version="1.0" encoding="utf-8" standalone="yes"?><error xmlns="%s"><code>%s</code><message xml:lang="en-US">%s</message></error>' % (META, f.code, escape(f.message))
        except Exception as e:  # a malformed request
            status, ctype, extra = 400, "application/xml", {}
            text = '<?xml version="1.0" encoding="utf-8"?><error xmlns="%s"><code>InvalidInput</code><message>%s</message></error>' % (META, escape(str(e)))
        data = text.encode("utf-8")
        self.send_response(status)
        if ctype:
            self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("DataServiceVersion", "1.0;")
        for k, v in extra.items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = do_PUT = do_DELETE = do_MERGE = answer

    def log_message(self, fmt, *args):
        sys.stdout.write("table-storage: %s\n" % (fmt % args))
        sys.stdout.flush()


def main():
    args = sys.argv[1:]
    global PAGE
    if "--page" in args:
        i = args.index("--page")
        PAGE = int(args[i + 1])
        del args[i:i + 2]
    if len(args) < 2:
        sys.exit("usage: table_storage.py PORT ACCOUNT:BASE64KEY [...] [--page N]")
    accounts = dict(a.split(":", 1) for a in args[1:])
    server = ThreadingHTTPServer(("127.0.0.1", int(args[0])), Handler)
    server.store = Store(accounts)
    print("table-storage: listening on http://127.0.0.1:%s/ for %s" % (args[0], ", ".join(accounts)), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
