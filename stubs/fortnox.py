#!/usr/bin/env python3
"""Stand-in for the Fortnox API and its OAuth2 service, for the tests and for runs by hand.

Not the real service: it answers only the requests that src/ sends, and keeps all state in memory.
  python3 stubs/fortnox.py --port 8080 --client-id ID --client-secret SECRET --authorization-code CODE [--page-size N]
The browser login is stood in for by GET /oauth-v1/auth, which redirects at once with a code.
"""
import argparse
import base64
import json
import math
import secrets
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlencode, urlsplit

# name: (root, list root, key, fields with the value they have until set)
RECORDS = {
    "customers": ("Customer", "Customers", "CustomerNumber", dict(
        {"Active": False},
        **dict.fromkeys(["Name", "CountryCode", "ZipCode", "City", "Address1", "Address2", "Email",
                         "OrganisationNumber", "OurReference", "Currency", "Phone1", "Phone2", "Type",
                         "DeliveryName", "DeliveryCountryCode", "DeliveryCity", "DeliveryAddress1",
                         "DeliveryAddress2", "DeliveryPhone1", "DeliveryPhone2", "DeliveryZipCode"]))),
    "articles": ("Article", "Articles", "ArticleNumber", dict(
        {"Active": False},
        **dict.fromkeys(["Description", "Manufacturer", "ManufacturerArticleNumber", "StockPlace",
                         "SupplierName", "SupplierNumber", "Unit"]),
        **dict.fromkeys(["PurchasePrice", "SalesPrice", "FreightCost", "OtherCost", "QuantityInStock",
                         "ReservedQuantity", "StockValue", "VAT"], 0))),
    "orders": ("Order", "Orders", "DocumentNumber",
               {"CustomerNumber": None, "Cancelled": False, "InvoiceReference": 0, "OrderRows": []}),
}
FILTERS = {"articlenumber": "ArticleNumber", "manufacturerarticlenumber": "ManufacturerArticleNumber"}


class State:
    def __init__(self, args):
        self.args = args
        self.lock = threading.Lock()
        self.codes = {}  # authorization code -> redirect_uri, single use
        self.refresh_tokens = set()
        self.access_tokens = set()
        self.legacy_tokens = set()
        self.records = {name: {} for name in RECORDS}

    def issue_pair(self):
        access, refresh = secrets.token_hex(16), secrets.token_hex(16)
        self.access_tokens.add(access)
        self.refresh_tokens.add(refresh)
        return 200, {"access_token": access, "refresh_token": refresh, "expires_in": 3600}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keeps connections open, as HttpClient expects

    def do_GET(self):
        self.handle_request()

    def do_POST(self):
        self.handle_request()

    def do_PUT(self):
        self.handle_request()

    def handle_request(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8") if length else ""
        with STATE.lock:
            if url.path == "/oauth-v1/auth" and self.command == "GET":
                return self.authorize(query)
            if url.path == "/oauth-v1/token" and self.command == "POST":
                status, answer = self.token({k: v[0] for k, v in parse_qs(body).items()})
            elif url.path.startswith("/3/"):
                status, answer = self.api(url.path[3:].split("/"), query, body)
            else:
                status, answer = 404, {"error": "not found"}
        self.answer(status, answer)

    def answer(self, status, answer):
        data = json.dumps(answer).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorize(self, query):
        if query.get("client_id") != STATE.args.client_id or "redirect_uri" not in query:
            return self.answer(400, {"error": "invalid_request"})
        code = secrets.token_hex(8)
        STATE.codes[code] = query["redirect_uri"]
        self.send_response(302)
        self.send_header("Location", query["redirect_uri"] + "?" + urlencode({"code": code, "state": query.get("state", "")}))
        self.send_header("Content-Length", "0")
        self.end_headers()

    def token(self, form):
        expected = "Basic " + base64.b64encode(f"{STATE.args.client_id}:{STATE.args.client_secret}".encode()).decode()
        if self.headers.get("Authorization") != expected:
            return 401, {"error": "invalid_client"}
        grant = form.get("grant_type")
        if grant == "authorization_code" and form.get("code") in STATE.codes:
            if STATE.codes.pop(form["code"]) == form.get("redirect_uri"):
                return STATE.issue_pair()
        if grant == "refresh_token" and form.get("refresh_token") in STATE.refresh_tokens:
            STATE.refresh_tokens.remove(form["refresh_token"])
            return STATE.issue_pair()
        return 400, {"error": "invalid_grant"}

    def authorized(self):
        bearer = self.headers.get("Authorization", "")
        if bearer.startswith("Bearer ") and bearer[7:] in STATE.access_tokens:
            return True
        return (self.headers.get("Access-Token") in STATE.legacy_tokens
                and self.headers.get("Client-Secret") == STATE.args.client_secret)

    def api(self, parts, query, body):
        unauthorized = 401, {"ErrorInformation": {"message": "Unauthorized"}}
        if "Authorization-Code" in self.headers:  # the older scheme's token request
            if (parts != ["customers"] or self.headers["Authorization-Code"] != STATE.args.authorization_code
                    or self.headers.get("Client-Secret") != STATE.args.client_secret):
                return unauthorized
            token = secrets.token_hex(16)
            STATE.legacy_tokens.add(token)
            return 200, {"Authorization": {"AccessToken": token}}
        if not self.authorized():
            return unauthorized
        if parts[0] not in RECORDS or len(parts) > 2:
            return 404, {"ErrorInformation": {"message": "Not found"}}
        root, list_root, key, defaults = RECORDS[parts[0]]
        records = STATE.records[parts[0]]
        if len(parts) == 2:
            record = records.get(unquote(parts[1]))
            if record is None:
                return 404, {"ErrorInformation": {"message": "Not found"}}
            if self.command == "PUT":
                record.update(json.loads(body)[root])
                record[key] = unquote(parts[1])
            return 200, {root: record}
        if self.command == "POST":
            record = dict(defaults, **json.loads(body)[root])
            if not record.get(key):
                record[key] = str(max([int(k) for k in records if k.isdigit()] + [0]) + 1)
            if record[key] in records:
                return 400, {"ErrorInformation": {"message": f"{key} is already used"}}
            records[record[key]] = record
            return 201, {root: record}
        found = [r for r in records.values()
                 if all(v.lower() in str(r[FILTERS[f]] or "").lower() for f, v in query.items() if f in FILTERS)]
        size = STATE.args.page_size
        page = int(query.get("page", 1))
        return 200, {list_root: found[(page - 1) * size:page * size],
                     "MetaInformation": {"@TotalResources": len(found),
                                         "@TotalPages": math.ceil(len(found) / size),
                                         "@CurrentPage": page}}


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="Stand-in for the Fortnox API.")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--client-id", required=True)
    parser.add_argument("--client-secret", required=True)
    parser.add_argument("--authorization-code", required=True)
    parser.add_argument("--page-size", type=int, default=100)
    STATE = State(parser.parse_args())
    server = ThreadingHTTPServer(("127.0.0.1", STATE.args.port), Handler)
    print(f"Fortnox stand-in listening on http://127.0.0.1:{STATE.args.port}/", flush=True)
    server.serve_forever()
