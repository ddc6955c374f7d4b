#!/usr/bin/env python3
"""Stand-in for the RanCom telephone exchange, which can't be had here.

The RanCom client stand-in (stubs/RanComStandIn) connects to its client port and speaks one JSON
object a line: {"op": "OpenLine", "args": [...]} is answered by {"ok": true, "result": ...} or
{"ok": false, "error": "..."}, and call events come as {"event": "NewCall2", "args": [...]} to the
clients that opened the call's line. The control port (HTTP) rings, answers, hangs up and dials
like the phones would, and tells the exchange's state:
  GET /state
  GET /ring?line=NAME&from=NUMBER[&to=NUMBER&ddi=NUMBER&ddiname=TEXT&co=N]
  GET /answer?call=ID   GET /hangup?call=ID   GET /dial?line=NAME&to=NUMBER
  GET /setpassword?value=TEXT   (the password it takes from now on)
Usage: exchange.py --lines 101,102,CO01 [--port 8092] [--control-port 8093]
                   [--user brimero --password ranc0m] [--prefix 9]
"""
import argparse
import json
import socketserver
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlparse

STATES = {"idle": 0, "connected": 1, "ringing": 2, "dialing": 3, "busy": 4, "hold": 5}


class Exchange:
    def __init__(self, names, user, password, prefix):
        self.lock = threading.RLock()
        self.lines = [{"id": i + 1, "name": n, "acd": False, "acdTime": 0} for i, n in enumerate(names)]
        self.user, self.password, self.prefix = user, password, prefix
        self.calls = {}
        self.sessions = []
        self.logins, self.dials, self.redirects = [], [], []
        self.disconnects = 0

    def line(self, key):
        for line in self.lines:
            if key in (line["id"], line["name"]):
                return line
        raise KeyError("no line %s" % key)

    def opened_by(self, line_id):
        return [s for s in self.sessions if line_id in s.opened]

    def state(self):
        with self.lock:
            lines = [dict(l, open=bool(self.opened_by(l["id"]))) for l in self.lines]
            return {"lines": lines, "calls": [self.info(c) for c in self.calls.values()],
                    "logins": self.logins, "dials": self.dials, "redirects": self.redirects,
                    "sessions": len(self.sessions), "disconnects": self.disconnects}

    def info(self, call):
        names = [l["name"] for l in self.lines]
        return {"CallId": call["id"], "LineId": call["line"], "State": call["state"],
                "Phone": self.line(call["line"])["name"], "CallerId": call["caller"],
                "CalledId": call["called"], "CallerIdName": "caller " + call["caller"],
                "CalledIdName": "called " + call["called"],
                "ConnectedId": call["called"] if call["state"] == "connected" else "",
                "RedirectingId": call["redirecting"], "RedirectionId": call["redirection"],
                "IsInternal": int(call["caller"] in names and call["called"] in names),
                "IsIncoming": call["incoming"], "CO": call["co"],
                "DDIName": call["ddiName"], "DDINumber": call["ddi"]}

    def send(self, line_id, event, *args):
        for session in self.opened_by(line_id):
            session.write({"event": event, "args": list(args)})

    def new_call(self, line, caller, called, incoming, ddi="", ddi_name="", co=None):
        if co is None:
            co = int(line["name"][2:]) if line["name"].startswith("CO") and line["name"][2:].isdigit() else -1
        call = {"id": len(self.calls) + 1, "line": line["id"], "caller": caller, "called": called,
                "incoming": incoming, "co": co, "ddi": ddi or called, "ddiName": ddi_name or line["name"],
                "state": "ringing" if incoming else "dialing", "redirecting": "", "redirection": ""}
        self.calls[call["id"]] = call
        return call

    def set_state(self, call, state):
        call["state"] = state
        self.send(call["line"], "CallStateChanged2", call["id"], call["line"], STATES[state])

    def strip_prefix(self, phone):
        return phone[len(self.prefix):] if self.prefix and phone.startswith(self.prefix) else phone

    # control commands
    def ring(self, q):
        line = self.line(q["line"])
        call = self.new_call(line, q["from"], q.get("to", line["name"]), 1, q.get("ddi", ""),
                             q.get("ddiname", ""), int(q["co"]) if "co" in q else None)
        self.send(line["id"], "NewCall2", line["id"], call["id"])
        self.set_state(call, "ringing")
        return {"callId": call["id"]}

    def dial(self, q):
        line = self.line(q["line"])
        call = self.new_call(line, line["name"], self.strip_prefix(q["to"]), 0)
        self.set_state(call, "dialing")
        return {"callId": call["id"]}

    def answer(self, q):
        self.set_state(self.calls[int(q["call"])], "connected")
        return {}

    def hangup(self, q):
        self.set_state(self.calls[int(q["call"])], "idle")
        return {}

    def setpassword(self, q):
        self.password = q["value"]
        return {}


class Session(socketserver.StreamRequestHandler):
    """One connected RanCom client."""

    def setup(self):
        super().setup()
        self.opened, self.logged_in, self.wlock = set(), False, threading.Lock()

    def write(self, obj):
        with self.wlock:
            self.wfile.write((json.dumps(obj) + "\n").encode())
            self.wfile.flush()

    def handle(self):
        ex = self.server.exchange
        for raw in self.rfile:
            request = json.loads(raw)
            op, args = request["op"], request.get("args", [])
            try:
                with ex.lock:
                    result = self.command(ex, op, args)
                self.write({"ok": True, "result": result})
            except Exception as e:  # the client turns this into an exception of its own
                self.write({"ok": False, "error": "%s: %s" % (op, e)})
        self.close(ex)

    def close(self, ex):
        with ex.lock:
            if self in ex.sessions:
                ex.sessions.remove(self)

    def command(self, ex, op, args):
        if op == "Connect":
            ok = args[1] == ex.user and args[2] == ex.password
            ex.logins.append({"user": args[1], "ok": ok})
            if not ok:
                raise PermissionError("wrong user or password")
            self.logged_in = True
            ex.sessions.append(self)
            return None
        if not self.logged_in:
            raise PermissionError("not connected")
        if op == "GetLineNames":
            return [l["name"] for l in ex.lines]
        if op == "OpenLine":
            line = ex.line(args[0])
            self.opened.add(line["id"])
            return line["id"]
        if op == "CloseLine":
            self.opened.discard(ex.line(args[0])["id"])
            return None
        if op == "SetACDMode":
            line = ex.line(args[0])
            line["acd"], line["acdTime"] = True, args[1]
            return None
        if op == "SetACD":
            ex.line(args[0])["acd"] = bool(args[1])
            return None
        if op == "Redirect":
            call = ex.calls[args[0]]
            call["redirecting"], call["redirection"] = ex.line(call["line"])["name"], args[1]
            ex.redirects.append({"callId": args[0], "phone": args[1]})
            return None
        if op == "Dial2":
            ex.dials.append({"lineId": args[0], "phone": args[1]})
            call = ex.new_call(ex.line(args[0]), ex.line(args[0])["name"], ex.strip_prefix(args[1]), 0)
            threading.Thread(target=self.later, args=(ex, call)).start()
            return None
        if op == "GetCallInfo2":
            return ex.info(ex.calls[args[0]])
        if op == "Disconnect":
            self.opened.clear()
            self.logged_in = False
            ex.disconnects += 1
            ex.sessions.remove(self)
            return None
        raise ValueError("unknown command")

    @staticmethod
    def later(ex, call):
        """The dialling event follows the answer to Dial2, as the exchange sends it."""
        with ex.lock:
            ex.set_state(call, "dialing")


class Control(BaseHTTPRequestHandler):
    def do_GET(self):
        ex = self.server.exchange
        url = urlparse(self.path)
        query = dict(parse_qsl(url.query, keep_blank_values=True))
        action = url.path.strip("/")
        try:
            with ex.lock:
                body = ex.state() if action == "state" else getattr(ex, action)(query)
            code = 200
        except (AttributeError, KeyError, ValueError) as e:
            body, code = {"error": "%s: %s" % (action, e)}, 400
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_POST = do_GET

    def log_message(self, *args):
        pass


def main():
    p = argparse.ArgumentParser(description="RanCom exchange stand-in")
    p.add_argument("--lines", required=True, help="comma-separated line names")
    p.add_argument("--port", type=int, default=8092)
    p.add_argument("--control-port", type=int, default=8093)
    p.add_argument("--user", default="brimero")
    p.add_argument("--password", default="ranc0m")
    p.add_argument("--prefix", default="9", help="outside-line prefix, left out of dialled numbers")
    a = p.parse_args()
    exchange = Exchange(a.lines.split(","), a.user, a.password, a.prefix)
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    clients = socketserver.ThreadingTCPServer(("127.0.0.1", a.port), Session)
    control = ThreadingHTTPServer(("127.0.0.1", a.control_port), Control)
    clients.daemon_threads = control.daemon_threads = True
    clients.exchange = control.exchange = exchange
    threading.Thread(target=clients.serve_forever, daemon=True).start()
    control.serve_forever()


if __name__ == "__main__":
    main()
