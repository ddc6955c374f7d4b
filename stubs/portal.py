#!/usr/bin/env python3
"""Stand-in for the CRM portal (its REST API under /rest/), which can't be had here.

It holds seed users (each with an access token), CRM contacts, leads and companies, and keeps
state: bound events and placements, lead user fields, registered calls with the users they were
shown to and hidden from, finish durations, status codes and reasons, and attached records. Every
REST call checks `auth` (or the Bearer header) against the tokens it issued; an unknown token gets
401.
  GET /          200, as the portal's front page
  GET /_state    the whole state as JSON, for runs and tests
SIGUSR1 takes it off the network and back, keeping its state: while off, every connection is closed
unanswered, as when the portal can't be reached.
Usage: portal.py [--port 8091]
"""
import argparse
import json
import signal
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlparse

USERS = [
    {"ID": "1", "NAME": "Anna", "LAST_NAME": "Admin", "UF_PHONE_INNER": "101", "ADMIN": True, "TOKEN": "token-anna"},
    {"ID": "2", "NAME": "Boris", "LAST_NAME": "Sales", "UF_PHONE_INNER": "102", "ADMIN": False, "TOKEN": "token-boris"},
    {"ID": "3", "NAME": "Vera", "LAST_NAME": "Nophone", "UF_PHONE_INNER": "", "ADMIN": False, "TOKEN": "token-vera"},
    {"ID": "4", "NAME": "Gleb", "LAST_NAME": "Manager", "UF_PHONE_INNER": "104", "ADMIN": False, "TOKEN": "token-gleb"},
    {"ID": "5", "NAME": "Dina", "LAST_NAME": "Nofield", "ADMIN": False, "TOKEN": "token-dina"},
]
USER_FIELDS = ["EMAIL", "SECOND_NAME", "PERSONAL_GENDER", "PERSONAL_PROFESSION", "PERSONAL_WWW",
               "PERSONAL_BIRTHDAY", "PERSONAL_PHOTO", "PERSONAL_ICQ", "PERSONAL_PHONE", "PERSONAL_FAX",
               "PERSONAL_MOBILE", "PERSONAL_PAGER", "PERSONAL_STREET", "PERSONAL_CITY", "PERSONAL_STATE",
               "PERSONAL_ZIP", "PERSONAL_COUNTRY", "WORK_COMPANY", "WORK_POSITION", "WORK_PHONE",
               "UF_INTERESTS", "UF_SKILLS", "UF_WEB_SITES", "UF_XING", "UF_LINKEDIN", "UF_FACEBOOK",
               "UF_TWITTER", "UF_SKYPE", "UF_DISTRICT"]
CRM = {
    "CONTACT": [{"ID": "1", "NAME": "Contact One", "PHONE": "74951110001", "ASSIGNED_BY_ID": "4"}],
    "LEAD": [{"ID": "1", "TITLE": "Lead One", "PHONE": "74951110002", "ASSIGNED_BY_ID": "2"}],
    "COMPANY": [{"ID": "1", "TITLE": "Company One", "PHONE": "74951110003", "ASSIGNED_BY_ID": "1"}],
}


class Portal:
    def __init__(self):
        self.lock = threading.Lock()
        self.down = False
        self.events, self.placements, self.userfields = [], [], []
        self.calls, self.records = {}, []
        self.crm = {kind: [dict(r) for r in rows] for kind, rows in CRM.items()}

    def state(self):
        return {"events": self.events, "placements": self.placements, "userfields": self.userfields,
                "calls": list(self.calls.values()), "leads": self.crm["LEAD"], "records": self.records}

    @staticmethod
    def user_view(user):
        view = {k: v for k, v in user.items() if k not in ("ADMIN", "TOKEN")}
        view.update({f: "" for f in USER_FIELDS}, ACTIVE=True, UF_DEPARTMENT=[1])
        return view

    def find_crm(self, phone):
        return {kind: [int(r["ID"]) for r in rows if r["PHONE"] == phone] for kind, rows in self.crm.items()}

    def call(self, q):
        if q.get("CALL_ID") not in self.calls:
            raise LookupError("call %s not found" % q.get("CALL_ID"))
        return self.calls[q["CALL_ID"]]

    def rest(self, method, q, user):
        if method == "user.admin":
            return user["ADMIN"]
        if method == "user.get":
            found = [u for u in USERS if all(u.get(k) == q[k] for k in ("ID", "UF_PHONE_INNER") if k in q)]
            return [self.user_view(u) for u in found]
        if method == "event.get":
            return self.events
        if method == "event.bind":
            self.events.append({"event": q["event"], "handler": q["handler"]})
            return True
        if method == "event.unbind":
            self.events[:] = [e for e in self.events if (e["event"], e["handler"]) != (q["event"], q["handler"])]
            return True
        if method == "placement.get":
            return self.placements
        if method == "placement.bind":
            self.placements.append({"placement": q["PLACEMENT"], "handler": q["HANDLER"],
                                    "title": "", "description": q.get("DESCRIPTION", "")})
            return True
        if method == "placement.unbind":
            self.placements[:] = [p for p in self.placements if p["placement"] != q["PLACEMENT"]]
            return True
        if method == "crm.lead.userfield.list":
            return self.userfields
        if method == "crm.lead.userfield.add":
            field = {"ID": str(len(self.userfields) + 1), "ENTITY_ID": "CRM_LEAD", "FIELD_NAME": "UF_CRM_" + q["FIELD_NAME"],
                     "USER_TYPE_ID": q["USER_TYPE_ID"], "XML_ID": q.get("XML_ID", "")}
            self.userfields.append(field)
            return int(field["ID"])
        if method == "telephony.externalcall.register":
            return self.register(q)
        if method == "telephony.externalcall.show":
            self.call(q)["shown"].append(q["USER_ID"])
            return True
        if method == "telephony.externalcall.hide":
            self.call(q)["hidden"].append(q["USER_ID"])
            return True
        if method == "telephony.externalcall.finish":
            call = self.call(q)
            call["finished"], call["duration"] = True, int(q.get("DURATION", 0))
            call.update(status_code=q.get("STATUS_CODE"), failed_reason=q.get("FAILED_REASON"))
            return {"CALL_ID": call["CALL_ID"], "DURATION": call["duration"]}
        if method == "telephony.externalcall.attachrecord":
            self.call(q)
            self.records.append({"CALL_ID": q["CALL_ID"], "FILENAME": q["FILENAME"], "FILE_CONTENT": q["FILE_CONTENT"]})
            return {"FILE_ID": len(self.records)}
        if method == "crm.lead.update":
            lead = next(l for l in self.crm["LEAD"] if l["ID"] == q["id"])
            lead.update({k[7:-1]: v for k, v in q.items() if k.startswith("fields[")})
            return True
        if method == "crm.duplicate.findbycomm":
            found = {k: v for k, v in self.find_crm(q["values[]"]).items() if v}
            return found or []
        for kind in self.crm:
            if method == "crm.%s.get" % kind.lower():
                return next(r for r in self.crm[kind] if r["ID"] == q["ID"])
        raise NameError("method %s not found" % method)

    def register(self, q):
        call_id = "externalCall.%d" % (len(self.calls) + 1)
        found = self.find_crm(q["PHONE_NUMBER"])
        entity_type, entity_id, created = None, None, None
        for kind in ("CONTACT", "COMPANY", "LEAD"):
            if found[kind]:
                entity_type, entity_id = kind, str(found[kind][0])
                break
        if entity_type is None and q.get("CRM_CREATE") == "1":
            lead = {"ID": str(len(self.crm["LEAD"]) + 1), "TITLE": "Call from " + q["PHONE_NUMBER"],
                    "PHONE": q["PHONE_NUMBER"], "ASSIGNED_BY_ID": q["USER_ID"]}
            self.crm["LEAD"].append(lead)
            entity_type, entity_id, created = "LEAD", lead["ID"], lead["ID"]
        self.calls[call_id] = {"CALL_ID": call_id, "USER_ID": q["USER_ID"], "USER_PHONE_INNER": q.get("USER_PHONE_INNER"),
                               "PHONE_NUMBER": q["PHONE_NUMBER"], "TYPE": q["TYPE"], "CRM_CREATE": q.get("CRM_CREATE"),
                               "shown": [], "hidden": [], "finished": False, "duration": None}
        return {"CALL_ID": call_id, "CRM_CREATED_LEAD": created, "CRM_ENTITY_TYPE": entity_type, "CRM_ENTITY_ID": entity_id}


class Handler(BaseHTTPRequestHandler):
    def handle(self):
        if not self.server.portal.down:
            super().handle()

    def reply(self, code, body):
        data = json.dumps(body, separators=(",", ":")).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self, body=None):
        portal = self.server.portal
        url = urlparse(self.path)
        if url.path in ("", "/"):
            return self.reply(200, {"portal": "stand-in"})
        if url.path == "/_state":
            with portal.lock:
                return self.reply(200, portal.state())
        if not url.path.startswith("/rest/"):
            return self.reply(404, {"error": "NOT_FOUND"})
        q = dict(parse_qsl(url.query, keep_blank_values=True))
        q.update(body or {})
        bearer = self.headers.get("Authorization", "")[len("Bearer "):]
        token = q.pop("auth", None) or bearer
        user = next((u for u in USERS if u["TOKEN"] == token), None)
        if user is None:
            return self.reply(401, {"error": "expired_token", "error_description": "The access token provided is invalid."})
        method = url.path[len("/rest/"):].lower()
        method = method[:-5] if method.endswith(".json") else method
        try:
            with portal.lock:
                result = portal.rest(method, q, user)
            self.reply(200, {"result": result})
        except (KeyError, LookupError, StopIteration, NameError) as e:
            self.reply(400, {"error": "ERROR_CORE", "error_description": "%s: %r" % (method, e)})

    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        raw = self.rfile.read(length).decode() if length else ""
        if self.headers.get("Content-Type", "").startswith("application/json"):
            body = json.loads(raw or "{}")
        else:
            body = dict(parse_qsl(raw, keep_blank_values=True))
        self.do_GET(body)

    def log_message(self, *args):
        pass


def main():
    p = argparse.ArgumentParser(description="CRM portal stand-in")
    p.add_argument("--port", type=int, default=8091)
    a = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.daemon_threads = True
    server.portal = Portal()
    signal.signal(signal.SIGUSR1, lambda *_: setattr(server.portal, "down", not server.portal.down))
    server.serve_forever()


if __name__ == "__main__":
    main()
