"""Official carrier APIs (DCSA events collection) read into tracking observations, and the public AIS positions of Fintraffic."""
import datetime, gzip, json, urllib.error, urllib.parse, urllib.request
from core import action, state_part, periodic, Refus, num, day, yes, text, rows, audit, settings, protect, unprotect, now, later

CARRIERS = ("CMA CGM", "Maersk", "MSC")
HEADERS = ("KeyId", "Consumer-Key", "Authorization")
AIS_SCOPE = "Positions AIS publiques de Fintraffic (Digitraffic) : navires des eaux finlandaises et de la Baltique proche ; aucun lien avec un dossier."
AIS_ATTRIBUTION = "Source : Fintraffic / digitraffic.fi, licence CC 4.0 BY."


@action("api/configure", "resp")
def configure(db, p):
    carrier, endpoint, header, expires = text(p.get("carrier")), text(p.get("endpoint")), text(p.get("header")) or "KeyId", text(p.get("expires"))
    if carrier not in CARRIERS:
        raise Refus("Compagnie non prise en charge : %s (CMA CGM, Maersk ou MSC)." % carrier)
    if not endpoint.lower().startswith("https://"):
        raise Refus("L’adresse de la collection /events doit être en HTTPS.")
    if header not in HEADERS:
        raise Refus("En-tête inconnu : %s (KeyId, Consumer-Key ou Authorization)." % header)
    if expires:
        try:
            datetime.datetime.fromisoformat(expires)
        except ValueError:
            raise Refus("Expiration invalide (AAAA-MM-JJTHH:MM+01:00 attendu) : " + expires)
    interval = int(num(p.get("interval_seconds"), 900))
    if interval < 300:
        raise Refus("L’intervalle minimal est de 300 secondes.")
    if not text(p.get("secret")):
        raise Refus("Saisir la clé API ou le jeton fourni par la compagnie.")
    db.execute("INSERT INTO api_connections(carrier, endpoint, header, evidence, expires, interval_seconds, daily_limit, booking_param, bl_param, enabled, "
               "authorized, secret, bearer) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?) ON CONFLICT(carrier) DO UPDATE SET endpoint=excluded.endpoint, "
               "header=excluded.header, evidence=excluded.evidence, expires=excluded.expires, interval_seconds=excluded.interval_seconds, "
               "daily_limit=excluded.daily_limit, booking_param=excluded.booking_param, bl_param=excluded.bl_param, enabled=excluded.enabled, "
               "authorized=excluded.authorized, secret=excluded.secret, bearer=excluded.bearer, next_attempt='', failures=0",
               (carrier, endpoint, header, text(p.get("evidence")), expires, interval, int(num(p.get("daily_limit"), 100)),
                text(p.get("booking_param")) or "carrierBookingReference", text(p.get("bl_param")) or "transportDocumentReference",
                1 if yes(p.get("enabled")) else 0, 1 if yes(p.get("authorized")) else 0, protect(text(p["secret"])),
                protect(text(p["bearer"])) if text(p.get("bearer")) else ""))


@action("api/toggle", "resp")
def toggle(db, p):
    if not db.execute("UPDATE api_connections SET enabled=? WHERE carrier=?", (1 if yes(p.get("enabled")) else 0, text(p.get("carrier")))).rowcount:
        raise Refus("Connexion API inconnue : " + text(p.get("carrier")))


@action("api/watch", "op")
def watch(db, p, ctx):
    ln = db.execute("SELECT * FROM links WHERE id=?", (p.get("link"),)).fetchone()
    if not ln or ln["carrier"] not in CARRIERS:
        raise Refus("Lien de suivi introuvable pour une compagnie API (CMA CGM, Maersk ou MSC).")
    dest, start, end = text(p.get("destination")).upper(), day(p.get("window_start")), day(p.get("window_end"))
    if not (dest and start and end):
        raise Refus("Indiquer le port cible (UN/LOCODE) et la période de l’expédition.")
    on = 1 if yes(p.get("enabled")) else 0
    db.execute("INSERT OR REPLACE INTO api_watches(link, destination, window_start, window_end, enabled, last_status) VALUES(?,?,?,?,?,?)",
               (ln["id"], dest, start, end, on, "En attente" if on else "Inactive"))
    ctx["detail"] = "id=%s %s %s : %s du %s au %s, %s" % (ln["dossier"], ln["carrier"], ln["reference"], dest, start, end, "active" if on else "inactive")


def fetch(c, w):
    param = {"BL": c["bl_param"], "BOOKING": c["booking_param"]}.get(text(w["kind"]).upper(), "equipmentReference")
    url = c["endpoint"] + ("&" if "?" in c["endpoint"] else "?") + urllib.parse.urlencode({param: w["reference"]})
    key, h = unprotect(c["secret"]).decode("utf-8"), {"Accept": "application/json"}
    if c["header"] == "Authorization":
        h["Authorization"] = "Bearer " + key
    else:
        h[c["header"]] = key
        if c["bearer"]:
            h["Authorization"] = "Bearer " + unprotect(c["bearer"]).decode("utf-8")
    with urllib.request.urlopen(urllib.request.Request(url, headers=h), timeout=30) as r:
        data = json.loads(r.read() or b"[]")
    return data if isinstance(data, list) else data.get("events") or []


def arrival(w, events):
    """The actual, else the latest estimated, arrival at the watch's port within its window."""
    def port(e):
        tc = e.get("transportCall") or {}
        return tc.get("UNLocationCode") or (tc.get("location") or {}).get("UNLocationCode")
    found = [e for e in events if e.get("eventType") == "TRANSPORT" and e.get("transportEventTypeCode") == "ARRI" and e.get("eventClassifierCode") in ("EST", "ACT")
             and port(e) == w["destination"] and w["window_start"] <= text(e.get("eventDateTime"))[:10] <= w["window_end"]]
    return max(found, key=lambda e: (e["eventClassifierCode"] == "ACT", text(e.get("eventCreatedDateTime")))) if found else None


def api_read(db):
    """Reads one due watch of an enabled, authorized connection, within its interval, daily limit and token expiry."""
    import tracking
    ts, today, why = now(), now()[:10], []
    for c in rows(db, "SELECT * FROM api_connections c WHERE enabled=1 AND authorized=1 AND EXISTS(SELECT 1 FROM api_watches w JOIN links l ON l.id=w.link "
                      "WHERE w.enabled=1 AND l.carrier=c.carrier) ORDER BY next_attempt"):
        calls = c["calls"] if c["calls_day"] == today else 0
        exp = datetime.datetime.fromisoformat(c["expires"]) if c["expires"] else None
        if calls >= c["daily_limit"]:
            why.append("%s : plafond journalier atteint (%d appels)" % (c["carrier"], calls))
        elif c["next_attempt"] > ts:
            why.append("%s : prochaine tentative à %s" % (c["carrier"], c["next_attempt"]))
        elif exp and exp < datetime.datetime.now(exp.tzinfo):
            why.append("%s : jeton expiré le %s, à renouveler" % (c["carrier"], c["expires"]))
        else:
            break
    else:
        return {"skipped": "Aucune lecture due — " + " ; ".join(why) + "." if why else "Aucune référence active sur une connexion API active et autorisée."}
    w = db.execute("SELECT w.*, l.dossier, l.kind, l.reference FROM api_watches w JOIN links l ON l.id=w.link WHERE w.enabled=1 AND l.carrier=? "
                   "ORDER BY w.last_read LIMIT 1", (c["carrier"],)).fetchone()
    ok = True
    try:
        events = fetch(c, w)
        e = arrival(w, events)
        if not events:
            status = "Réponse vide : la compagnie n’est pas exclue."
        elif not e:
            status = "%d événements, aucune arrivée à %s entre le %s et le %s." % (len(events), w["destination"], w["window_start"], w["window_end"])
        else:
            tc = e.get("transportCall") or {}
            raw = {"vessel": (tc.get("vessel") or {}).get("vesselName", ""), "voyage": tc.get("importVoyageNumber") or tc.get("exportVoyageNumber") or "",
                   "port": w["destination"], "note": "API DCSA %s, événement %s" % (c["carrier"], e.get("eventID", ""))}
            oid = tracking.observe(db, w["link"], "Arrivée", "Réelle" if e["eventClassifierCode"] == "ACT" else "Estimée",
                                   e.get("eventCreatedDateTime") or e["eventDateTime"], e["eventDateTime"], "API DCSA " + c["carrier"], raw, e.get("eventID"))
            status = ("ETA %s à %s proposée, à valider." if oid else "ETA %s à %s déjà reçue.") % (e["eventDateTime"][:10], w["destination"])
    except urllib.error.HTTPError as x:
        ok = x.code == 404
        status = "Référence inconnue de l’API (404) : la compagnie n’est pas exclue." if ok else \
            "Accès refusé par l’API (HTTP %d) : vérifier la clé et l’en-tête." % x.code if x.code in (401, 403) else "Erreur HTTP %d de l’API." % x.code
    except Exception as x:
        ok, status = False, "Erreur de lecture de l’API : %s" % x
    failures = 0 if ok else c["failures"] + 1
    db.execute("UPDATE api_connections SET calls=?, calls_day=?, last_status=?, last_success=?, next_attempt=?, failures=? WHERE carrier=?",
               ((c["calls"] if c["calls_day"] == today else 0) + 1, today, status, ts if ok else c["last_success"],
                later(c["interval_seconds"] * 2 ** min(failures, 4)), failures, c["carrier"]))
    db.execute("UPDATE api_watches SET last_status=?, last_read=? WHERE link=?", (status, ts, w["link"]))
    audit(db, "api/read", "id=%s %s %s : %s" % (w["dossier"], c["carrier"], w["reference"], status))
    return {"status": "%s %s : %s" % (c["carrier"], w["reference"], status)}


@action("api/read", "op", write=False)
def api_read_now(db, p):
    return api_read(db)


@periodic
def api_job(db):
    api_read(db)


def ais_read(db):
    """Reads the public AIS positions at the setting ais_url, at most every 15 minutes; keeps the latest position of each vessel."""
    c = db.execute("SELECT * FROM ais_control").fetchone()
    if c["next_attempt"] > now():
        return {"skipped": "Lecture AIS limitée à une toutes les 15 minutes : prochaine lecture autorisée à %s." % c["next_attempt"]}
    db.execute("UPDATE ais_control SET next_attempt=?", (later(900),))
    try:
        req = urllib.request.Request(settings(db)["ais_url"], headers={"Accept-Encoding": "gzip", "Digitraffic-User": "RC360"})
        with urllib.request.urlopen(req, timeout=60) as r:
            body = r.read()
            features = json.loads(gzip.decompress(body) if r.headers.get("Content-Encoding") == "gzip" else body)["features"]
    except Exception as x:
        audit(db, "ais/read", "Erreur : %s" % x)
        return {"ok": False, "error": "Lecture AIS impossible : %s" % x}
    utc = lambda t: t.astimezone(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")
    retrieved = utc(datetime.datetime.now(datetime.timezone.utc))
    for f in features:
        pr = f.get("properties") or {}
        lon, lat = f["geometry"]["coordinates"][:2]
        db.execute("INSERT OR REPLACE INTO ais_positions(mmsi, longitude, latitude, event_utc, retrieved) VALUES(?,?,?,?,?)",
                   (f.get("mmsi") or pr.get("mmsi"), lon, lat, utc(datetime.datetime.fromtimestamp(pr["timestampExternal"] / 1000, datetime.timezone.utc)) if pr.get("timestampExternal") else "", retrieved))
    db.execute("UPDATE ais_control SET last_success=?", (now(),))
    audit(db, "ais/read", "%d positions AIS" % len(features))
    return {"ok": True, "count": len(features)}


@action("ais/read", "op", write=False)
def ais_read_now(db, p):
    return ais_read(db)


@action("ais/control", "op")
def ais_control(db, p):
    db.execute("UPDATE ais_control SET enabled=?", (1 if yes(p.get("enabled")) else 0,))


@periodic
def ais_job(db):
    if db.execute("SELECT enabled FROM ais_control").fetchone()[0]:
        ais_read(db)


@state_part
def part(db, out):
    out["api_connectors"] = {
        "connections": rows(db, "SELECT carrier, enabled, last_status, last_success, next_attempt, CASE WHEN calls_day=? THEN calls ELSE 0 END AS calls "
                                "FROM api_connections ORDER BY carrier", (now()[:10],)),
        "watches": rows(db, "SELECT l.carrier, l.reference, w.destination, w.window_start, w.window_end, w.last_status FROM api_watches w "
                            "JOIN links l ON l.id=w.link ORDER BY l.carrier, l.reference")}
    c = db.execute("SELECT enabled, last_success, next_attempt FROM ais_control").fetchone()
    out["ais"] = {"scope": AIS_SCOPE, "attribution": AIS_ATTRIBUTION, "control": dict(c),
                  "positions": rows(db, "SELECT mmsi, longitude, latitude, event_utc, retrieved FROM ais_positions ORDER BY event_utc DESC")}
