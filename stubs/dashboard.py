#!/usr/bin/env python3
"""Stand-in für das Dashboard (Server), nur für Tests und den Start von Hand.

python3 dashboard.py PORT DATENORDNER  (PORT 0 = ein freier; die Adresse steht in der ersten Zeile)

Liefert manifest.json und die Dateien des Datenordners (sha256 und groesse jedes Datei-Eintrags
aus der Datei), das Verbinden per Code mit Bestätigungsseite, die Prüfung des Werkzeug-Tokens,
das Entfernen eines verbundenen Werkzeugs und Box-Schlüssel für ein verbundenes Werkzeug.
"""
import hashlib, html, json, os, secrets, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

BETRIEB = "Testbetrieb"
NUTZER = "Monteur"
LEBENSDAUER = 600  # Sekunden, die ein Code gilt
ZEICHEN = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"

ordner = os.path.abspath(sys.argv[2])
sperre = threading.Lock()
anfragen = {}    # geraete_token -> {name, code, zeit, status, werkzeug_token}
werkzeuge = {}   # werkzeug_token -> name


def offen(code):
    """Die wartende Anfrage zu einem Code, sonst None (unter der Sperre rufen)."""
    return next((a for a in anfragen.values() if a["code"] == code and a["status"] == "wartet"), None)


def ergaenzen(knoten):
    """Füllt sha256 und groesse jedes Datei-Eintrags aus der Datei."""
    if isinstance(knoten, dict):
        pfad = os.path.join(ordner, str(knoten.get("datei", "")))
        if "datei" in knoten and os.path.isfile(pfad):
            with open(pfad, "rb") as f:
                knoten["sha256"] = hashlib.sha256(f.read()).hexdigest()
            knoten["groesse"] = os.path.getsize(pfad)
        for wert in knoten.values():
            ergaenzen(wert)
    elif isinstance(knoten, list):
        for wert in knoten:
            ergaenzen(wert)


class Dashboard(BaseHTTPRequestHandler):
    def antworten(self, status, daten, art="application/json; charset=utf-8"):
        roh = daten if isinstance(daten, bytes) else (
            json.dumps(daten) if art.startswith("application/json") else daten).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", art)
        self.send_header("Content-Length", str(len(roh)))
        self.end_headers()
        self.wfile.write(roh)

    def seite(self, inhalt):
        self.antworten(200, "<!doctype html><meta charset=utf-8><title>Dashboard</title>" + inhalt,
                       "text/html; charset=utf-8")

    def werkzeug(self):
        kopf = self.headers.get("Authorization", "")
        token = kopf[7:] if kopf.startswith("Bearer ") else ""
        with sperre:
            return token if token in werkzeuge else None

    def eingabe(self):
        roh = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8")
        if self.headers.get("Content-Type", "").startswith("application/json"):
            return json.loads(roh or "{}")
        return {k: v[0] for k, v in parse_qs(roh).items()}

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/manifest.json":
            with open(os.path.join(ordner, "manifest.json"), encoding="utf-8") as f:
                manifest = json.load(f)
            ergaenzen(manifest)
            return self.antworten(200, manifest)
        if url.path == "/api/werkzeug/pruefen":
            token = self.werkzeug()
            return self.antworten(200, {"betrieb": BETRIEB}) if token else self.antworten(401, {"fehler": "unbekannt"})
        if url.path == "/verbinden":
            code = parse_qs(url.query).get("code", [""])[0]
            with sperre:
                anfrage = offen(code)
            if anfrage is None:
                return self.seite("<p>Dieser Code ist unbekannt oder schon erledigt.</p>")
            c, n = html.escape(code), html.escape(anfrage["name"])
            return self.seite(f"<h1>Werkzeug verbinden</h1><p>{n} möchte sich mit {BETRIEB} verbinden. Code: <b>{c}</b></p>"
                              f"<form method=post><input type=hidden name=code value='{c}'>"
                              "<button name=antwort value=ja>Bestätigen</button> "
                              "<button name=antwort value=nein>Ablehnen</button></form>")
        if url.path == "/werkzeuge":
            with sperre:
                namen = sorted(set(werkzeuge.values()))
            zeilen = "".join(f"<li>{html.escape(n)} <form method=post action=/werkzeuge/entfernen style=display:inline>"
                             f"<input type=hidden name=name value='{html.escape(n)}'><button>Entfernen</button></form></li>"
                             for n in namen)
            return self.seite(f"<h1>Verbundene Werkzeuge</h1><ul>{zeilen}</ul>")
        pfad = os.path.normpath(os.path.join(ordner, url.path.lstrip("/")))
        if pfad.startswith(ordner + os.sep) and os.path.isfile(pfad):
            with open(pfad, "rb") as f:
                return self.antworten(200, f.read(), "application/octet-stream")
        self.antworten(404, {"fehler": "nicht gefunden"})

    def do_POST(self):
        pfad, daten = urlparse(self.path).path, self.eingabe()
        with sperre:
            if pfad == "/api/werkzeug/verbinden":
                geraete_token = secrets.token_hex(32)
                code = "".join(secrets.choice(ZEICHEN) for _ in range(8))
                code = code[:4] + "-" + code[4:]
                anfragen[geraete_token] = {"name": daten.get("name", ""), "code": code, "zeit": time.time(), "status": "wartet"}
                host = self.headers.get("Host", "127.0.0.1")
                return self.antworten(200, {"benutzer_code": code, "adresse": f"http://{host}/verbinden?code={code}",
                                            "geraete_token": geraete_token, "intervall": 5})
            if pfad == "/api/werkzeug/verbinden/stand":
                anfrage = anfragen.get(daten.get("geraete_token"))
                if anfrage is None:
                    return self.antworten(404, {"fehler": "unbekannt"})
                if anfrage["status"] == "wartet" and time.time() - anfrage["zeit"] > LEBENSDAUER:
                    anfrage["status"] = "abgelaufen"
                antwort = {"status": anfrage["status"]}
                if anfrage["status"] == "verbunden":
                    antwort.update(werkzeug_token=anfrage["werkzeug_token"], betrieb=BETRIEB, nutzer=NUTZER)
                return self.antworten(200, antwort)
            if pfad == "/verbinden":
                anfrage = offen(daten.get("code"))
                if anfrage is None:
                    return self.seite("<p>Dieser Code ist unbekannt oder schon erledigt.</p>")
                if daten.get("antwort") == "ja":
                    anfrage["status"] = "verbunden"
                    anfrage["werkzeug_token"] = secrets.token_hex(32)
                    werkzeuge[anfrage["werkzeug_token"]] = anfrage["name"]
                    return self.seite("<p>Verbunden. Das Werkzeug meldet sich gleich.</p>")
                anfrage["status"] = "abgelehnt"
                return self.seite("<p>Abgelehnt.</p>")
            if pfad == "/werkzeuge/entfernen":
                for token in [t for t, n in werkzeuge.items() if n == daten.get("name")]:
                    del werkzeuge[token]
                return self.seite("<p>Entfernt. <a href=/werkzeuge>Zurück</a></p>")
        if pfad == "/api/werkzeug/boxschluessel":
            if not self.werkzeug():
                return self.antworten(401, {"fehler": "unbekannt"})
            return self.antworten(200, {"schluessel": secrets.token_hex(24), "geraet": daten.get("geraet")})
        self.antworten(404, {"fehler": "nicht gefunden"})

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Dashboard)
print(f"http://127.0.0.1:{server.server_address[1]}", flush=True)
server.serve_forever()
