"""Maritime tracking: links, observations and decisions, alerts, ETA simulations, local export watches, sourced drafts."""
import csv, datetime, io, json, os
from email.message import EmailMessage
from email.utils import formatdate
from core import action, state_part, periodic, Refus, day, yes, text, rows, audit, settings, dossiers, sha256_file, profile_dir, now, later, user

CARRIERS = (("MSC", "https://www.msc.com", True), ("CMA CGM", "https://www.cma-cgm.com", True), ("Maersk", "https://www.maersk.com", True),
            ("Hapag-Lloyd", "https://www.hapag-lloyd.com", False), ("ONE", "https://www.one-line.com", False))


def observe(db, link, milestone, event_status, event_time, eta, source, raw, external_id=None):
    """Stores one event of a link as an observation; None when (link, external_id) was already imported.
    A revision (same link, milestone, event_status and source) replaces the current one, which stays (replaced = 1);
    an ETA differing from another source's current observation marks both conflict; an alert, and a queued job when the ETA differs from the dossier's."""
    ln = db.execute("SELECT l.*, d.eta AS dossier_eta FROM links l JOIN dossiers d ON d.id=l.dossier WHERE l.id=?", (link,)).fetchone()
    if not ln:
        raise Refus("Lien de suivi introuvable : %s" % link)
    external_id = text(external_id) or None
    if external_id and db.execute("SELECT 1 FROM observations WHERE link=? AND external_id=?", (ln["id"], external_id)).fetchone():
        return None
    eta, source = day(eta), text(source)
    old = db.execute("SELECT id, eta FROM observations WHERE link=? AND replaced=0 AND milestone IS ? AND event_status IS ? AND source=?",
                     (ln["id"], milestone, event_status, source)).fetchone()
    if old:
        db.execute("UPDATE observations SET replaced=1 WHERE id=?", (old["id"],))
    others = [r["id"] for r in db.execute("SELECT id FROM observations WHERE link=? AND replaced=0 AND source<>? AND COALESCE(eta,'')<>'' AND eta<>?",
                                          (ln["id"], source, eta))] if eta else []
    db.execute("UPDATE observations SET conflict=1 WHERE id IN (%s)" % ",".join("?" * len(others)), others)
    oid = db.execute("INSERT INTO observations(link, external_id, milestone, event_status, event_time, eta, previous_eta, retrieved, source, raw, conflict) "
                     "VALUES(?,?,?,?,?,?,?,?,?,?,?)", (ln["id"], external_id, milestone, event_status, text(event_time), eta,
                                                       old["eta"] if old else ln["dossier_eta"], now(), source,
                                                       raw if isinstance(raw, str) else json.dumps(raw or {}, ensure_ascii=False), 1 if others else 0)).lastrowid
    changed = bool(eta) and eta != ln["dossier_eta"]
    category = "Conflit de sources" if others else "ETA modifiée" if changed else "Nouvel événement"
    message = "%s %s : %s %s%s (source : %s)" % (ln["carrier"], ln["reference"], milestone or "", event_status or "", " — ETA " + eta if eta else "", source)
    db.execute("INSERT INTO alerts(category, message, status, ts, dossier, observation) VALUES(?,?, 'Ouverte', ?,?,?)", (category, message, now(), ln["dossier"], oid))
    if changed:
        db.execute("INSERT INTO eta_jobs(observation, status, ts) VALUES(?, 'En attente', ?)", (oid, now()))
    return oid


def observation(db, oid):
    o = db.execute("SELECT o.*, l.carrier, l.kind, l.reference, l.dossier, d.ref, d.eta AS dossier_eta, d.free_until FROM observations o "
                   "JOIN links l ON l.id=o.link JOIN dossiers d ON d.id=l.dossier WHERE o.id=?", (oid,)).fetchone()
    if not o:
        raise Refus("Observation introuvable.")
    return o


def read(path, fmt):
    """Rows of an export: JSON (a list of objects) or CSV with a header (`;`, else `,`)."""
    try:
        with open(path, encoding="utf-8-sig") as f:
            data = f.read()
        if fmt == "csv":
            out = list(csv.DictReader(io.StringIO(data), delimiter=";" if ";" in data.split("\n")[0] else ","))
        else:
            out = json.loads(data)
            out = out if isinstance(out, list) else [out]
    except (OSError, ValueError) as e:
        raise Refus("Export illisible : %s" % e)
    return [{text(k).lower(): v for k, v in r.items()} for r in out if isinstance(r, dict)]


def store(db, events, source):
    """Observations of the events (the template's placeholder excluded) → the count stored."""
    n = 0
    for e in events:
        if text(e.get("external_id")) not in ("", "A-REMPLACER"):
            n += observe(db, e.get("link"), text(e.get("milestone")), text(e.get("event_status")), e.get("event_time"), e.get("eta"), source, e, e.get("external_id")) is not None
    return n


def ingest(db, path, source, events):
    """ETA updates read from an export; the dossier's ETA is never changed here."""
    n = 0
    for e in events:
        ref, ev, ed, eta = text(e.get("ref")), text(e.get("event")), day(e.get("event_date")), day(e.get("eta"))
        if db.execute("SELECT 1 FROM eta_updates WHERE ref=? AND event=? AND event_date IS ? AND eta IS ? AND source=?", (ref, ev, ed, eta, source)).fetchone():
            continue
        d = db.execute("SELECT id, eta FROM dossiers WHERE ref=?", (ref,)).fetchone()
        status = "Dossier inconnu" if not d else "Sans ETA" if not eta else "Identique" if eta == d["eta"] else "Écart à valider"
        db.execute("INSERT INTO eta_updates(dossier, ref, event, event_date, eta, previous_eta, status, source, path, ts) VALUES(?,?,?,?,?,?,?,?,?,?)",
                   (d["id"] if d else None, ref, ev, ed, eta, d["eta"] if d else None, status, source, path, now()))
        n += 1
    return n


def fmt_of(path):
    return "json" if path.lower().endswith(".json") else "csv"


def watch(db, kind, path, enabled, source=None, fmt=None):
    db.execute("INSERT INTO file_watches(kind, path, source, format, enabled, sha256, next_attempt) VALUES(?,?,?,?,?,?,?) "
               "ON CONFLICT(kind, path) DO UPDATE SET enabled=excluded.enabled, failures=0, next_attempt=excluded.next_attempt",
               (kind, path, source, fmt, 1 if enabled else 0, sha256_file(path) if os.path.exists(path) else None, now() if enabled else ""))


@periodic
def reread(db):
    """Each enabled watched export is checked every 5 minutes and read again when it changed; a failing file (unreadable, or a line refused)
    is left unread, counts a failure and pushes its next attempt back, without holding up the other watches."""
    for w in rows(db, "SELECT * FROM file_watches WHERE enabled=1 AND COALESCE(next_attempt, '')<=?", (now(),)):
        key = (w["kind"], w["path"])
        db.execute("SAVEPOINT watch")
        try:
            h = sha256_file(w["path"])
            events = read(w["path"], w["format"] or fmt_of(w["path"])) if h != w["sha256"] else None
            n = None if events is None else store(db, events, w["source"]) if w["kind"] == "tracking" else ingest(db, w["path"], w["source"], events)
        except (OSError, Refus):
            db.execute("ROLLBACK TO watch")
            db.execute("UPDATE file_watches SET failures=failures+1, last_checked=?, next_attempt=? WHERE kind=? AND path=?",
                       (now(), later(300 * 2 ** min(w["failures"] + 1, 6))) + key)
            continue
        finally:
            db.execute("RELEASE watch")
        if events is not None:
            audit(db, w["kind"] + "/relecture", "Relecture de %s : %s nouvelle(s) ligne(s)" % (w["path"], n))
        db.execute("UPDATE file_watches SET sha256=?, failures=0, last_checked=?, last_success=?, next_attempt=? WHERE kind=? AND path=?",
                   (h, now(), now(), later(300)) + key)


MISSING = "Ressources manquantes : aucune équipe validée, capacité journalière paramétrée."


def simulate(db, o, d=None):
    """The forecast and the programme comparison recomputed with the observed ETA; nothing is written."""
    import planning
    ds = dossiers(db)
    for x in ds:
        if x["id"] == o["dossier"] and o["eta"]:
            x["eta"] = o["eta"]
    warnings = [w for c, w in ((o["conflict"], "Sources en conflit : comparez les observations avant de décider."),
                               (o["replaced"], "Observation remplacée par une révision plus récente."),
                               (not o["eta"], "Aucune ETA observée : la simulation reprend l’ETA acceptée."),
                               (not any(r["kind"] == "Équipe" and r["validated"] for r in planning.resources(db)), MISSING)) if c]
    return {"accepted_eta": o["dossier_eta"] or "", "observed_eta": o["eta"] or "", "warnings": warnings,
            "financial_limit": "Exposition indicative au tarif journalier de %s € après la franchise (%s) : ni facture ni engagement."
                               % (settings(db)["daily_fee"], o["free_until"] or "non renseignée"),
            "forecast": planning.forecast_for(db, 30, ds), "programs": planning.compare_for(db, d or datetime.date.today().isoformat(), ds)}


@periodic
def run_jobs(db):
    """Up to five queued ETA simulations per actualisation."""
    for j in rows(db, "SELECT id, observation FROM eta_jobs WHERE status='En attente' ORDER BY id LIMIT 5"):
        o = observation(db, j["observation"])
        try:
            status = "Incomplet — " + MISSING if MISSING in simulate(db, o)["warnings"] else "Terminé"
        except Exception as e:
            status = "Incomplet : %s" % e
        db.execute("UPDATE eta_jobs SET status=?, ts=? WHERE id=?", (status, now(), j["id"]))
        audit(db, "tracking/simulation", "id=%s observation=%s %s" % (o["dossier"], o["id"], status))


def eml(path, recipient, subject, body):
    """Writes an unsent draft (.eml)."""
    if not text(recipient):
        raise Refus("Indiquer le destinataire.")
    m = EmailMessage()
    m["To"], m["Subject"], m["Date"], m["X-Unsent"] = text(recipient), subject, formatdate(localtime=True), "1"
    m.set_content(body)
    with open(path, "wb") as f:
        f.write(bytes(m))


def draft(db, dossier, observation_id, recipient, subject, body, path=None):
    cid = db.execute("INSERT INTO tracking_drafts(dossier, observation, recipient, subject, body, status, ts) VALUES(?,?,?,?,?, 'Brouillon non envoyé', ?)",
                     (dossier, observation_id, text(recipient), subject, body, now())).lastrowid
    if not path:
        os.makedirs(os.path.join(profile_dir(), "brouillons"), exist_ok=True)
        path = os.path.join(profile_dir(), "brouillons", "relance-%s.eml" % cid)
    eml(path, recipient, subject, body)
    db.execute("UPDATE tracking_drafts SET path=? WHERE id=?", (path, cid))
    return {"id": cid, "path": path}


# Suivi maritime: « Sources et événements » and its modals
@action("tracking/link")
def link(db, p):
    if not text(p.get("reference")):
        raise Refus("Indiquer la référence de suivi.")
    return {"id": db.execute("INSERT INTO links(dossier, carrier, kind, reference) VALUES(?,?,?,?)",
                             (p.get("dossier"), text(p.get("carrier")), text(p.get("kind")).upper(), text(p.get("reference")))).lastrowid}


@action("tracking/import")
def import_events(db, p):
    if not yes(p.get("authorized")):
        raise Refus("Import refusé : confirmez le droit d’utiliser cet export (OUI).")
    path, fmt, source = text(p.get("path")), text(p.get("format")) or "json", text(p.get("source"))
    events = read(path, fmt)
    n = store(db, events, source)
    if yes(p.get("watch")):
        watch(db, "tracking", path, True, source, fmt)
    return {"events": len(events), "imported": n}


@action("tracking/preview", "read", write=False)
def preview(db, p):
    return simulate(db, observation(db, p.get("id")), day(p.get("day")))


@action("tracking/decision")
def decision(db, p, ctx):
    o, accept = observation(db, p.get("id")), text(p.get("choice")).upper() == "ACCEPT"
    if accept and not o["eta"]:
        raise Refus("Cette observation ne porte pas d’ETA.")
    if accept:
        db.execute("UPDATE dossiers SET eta=?, updated=? WHERE id=?", (o["eta"], now(), o["dossier"]))
    label = "Acceptée" if accept else "Refusée"
    db.execute("UPDATE observations SET decision=?, reason=? WHERE id=?", (label, text(p.get("reason")), o["id"]))
    ctx["detail"] = "id=%s observation=%s %s : %s" % (o["dossier"], o["id"], label, text(p.get("reason")))


@action("tracking/draft")
def tracking_draft(db, p, ctx):
    o = observation(db, p.get("alert_id"))  # the caller sends the observation's id
    body = ("Bonjour,\n\nPour le dossier %s (%s %s %s), la source « %s » indique : %s / %s, heure source %s, récupérée le %s.\n"
            "ETA observée : %s ; ETA retenue : %s.\n\nPouvez-vous confirmer l’ETA et la disponibilité ?\n\nCordialement"
            % (o["ref"], o["carrier"], o["kind"], o["reference"], o["source"], o["milestone"], o["event_status"], o["event_time"], o["retrieved"],
               o["eta"] or "non communiquée", o["dossier_eta"] or "non renseignée"))
    ctx["detail"] = "id=%s observation=%s brouillon pour %s" % (o["dossier"], o["id"], text(p.get("recipient")))
    return draft(db, o["dossier"], o["id"], p.get("recipient"), "Relance ETA — %s — %s" % (o["ref"], o["reference"]), body)


@action("tracking/acknowledge")
def acknowledge(db, p, ctx):
    a = db.execute("SELECT dossier FROM alerts WHERE id=?", (p.get("id"),)).fetchone()
    if not a:
        raise Refus("Alerte introuvable.")
    db.execute("UPDATE alerts SET status='Acquittée' WHERE id=?", (p.get("id"),))
    ctx["detail"] = "id=%s alerte=%s acquittée" % (a["dossier"], p.get("id"))


@action("tracking/watch")
def tracking_watch(db, p):
    watch(db, "tracking", text(p.get("path")), yes(p.get("enabled")))


@action("tracking/mail-review")
def mail_review(db, p, ctx):
    c = db.execute("SELECT path, dossier FROM tracking_drafts WHERE id=?", (p.get("id"),)).fetchone()
    if not c or not os.path.exists(c["path"] or ""):
        raise Refus("Brouillon introuvable.")
    h = sha256_file(c["path"])
    db.execute("INSERT OR REPLACE INTO draft_reviews(communication, sha256, approved, actor, ts) VALUES(?,?,?,?,?)",
               (p.get("id"), h, 1 if yes(p.get("approved")) else 0, user(), now()))
    ctx["detail"] = "id=%s brouillon=%s %s sha256=%s" % (c["dossier"], p.get("id"), "validé" if yes(p.get("approved")) else "non validé", h)
    return {"sha256": h}


# « Importer / contrôler un export », « Écarts ETA et relances », « Surveillances locales »
@action("maritime/ingest")
def maritime_ingest(db, p):
    path = text(p.get("path"))
    return {"count": ingest(db, path, text(p.get("source")), read(path, fmt_of(path)))}


@action("maritime/watch")
def maritime_watch(db, p):
    path = text(p.get("path"))
    src = db.execute("SELECT source FROM eta_updates WHERE path=? ORDER BY id DESC LIMIT 1", (path,)).fetchone()
    watch(db, "maritime", path, yes(p.get("enabled")), src["source"] if src else "", fmt_of(path))


@action("maritime/accept", "resp")
def maritime_accept(db, p, ctx):
    u = db.execute("SELECT * FROM eta_updates WHERE id=?", (p.get("id"),)).fetchone()
    if not u or not u["dossier"]:
        raise Refus("Dossier introuvable.")
    if not u["eta"]:
        raise Refus("Cette ligne ne porte pas d’ETA.")
    db.execute("UPDATE dossiers SET eta=?, updated=? WHERE id=?", (u["eta"], now(), u["dossier"]))
    db.execute("UPDATE eta_updates SET status='Validée' WHERE id=?", (u["id"],))
    ctx["detail"] = "id=%s ETA validée %s (source : %s)" % (u["dossier"], u["eta"], u["source"])


@action("maritime/draft")
def maritime_draft(db, p):
    d = db.execute("SELECT id, ref, eta FROM dossiers WHERE id=?", (p.get("dossier"),)).fetchone()
    if not d:
        raise Refus("Dossier introuvable.")
    lines = ["- %s le %s : ETA %s (source : %s)" % (u["event"], u["event_date"] or "?", u["eta"] or "non communiquée", u["source"])
             for u in db.execute("SELECT * FROM eta_updates WHERE dossier=? ORDER BY id DESC LIMIT 10", (d["id"],))]
    body = ("Bonjour,\n\nPour le dossier %s, notre ETA retenue est %s. Les informations reçues :\n%s\n\nPouvez-vous confirmer l’ETA et la disponibilité ?\n\nCordialement"
            % (d["ref"], d["eta"] or "non renseignée", "\n".join(lines) or "- aucune mise à jour sourcée enregistrée"))
    return draft(db, d["id"], None, p.get("recipient"), "Relance ETA — %s" % d["ref"], body, text(p.get("path")))


def age(t):
    try:
        x = datetime.datetime.fromisoformat(text(t).replace("Z", "+00:00"))
    except ValueError:
        return ""
    h = int(((datetime.datetime.now(x.tzinfo) if x.tzinfo else datetime.datetime.now()) - x).total_seconds() // 3600)
    return "%d j %d h" % divmod(h, 24) if h >= 0 else "à venir"


@state_part
def tracking_state(db, out):
    obs = rows(db, "SELECT o.id, l.carrier, l.reference, o.milestone, o.event_status, o.eta, o.previous_eta, o.event_time, o.retrieved, o.source, "
                   "o.conflict, o.replaced, o.decision, l.dossier, o.raw FROM observations o JOIN links l ON l.id=o.link ORDER BY o.id DESC")
    for o in obs:
        raw = json.loads(o["raw"] or "{}")
        o.update(freshness=age(o["event_time"]), raw=raw if isinstance(raw, dict) else {"note": text(raw)})
    reviews = [{"communication": r["communication"], "valid": bool(r["approved"]) and os.path.exists(r["path"] or "") and sha256_file(r["path"]) == r["sha256"]}
               for r in rows(db, "SELECT r.*, c.path FROM draft_reviews r JOIN tracking_drafts c ON c.id=r.communication")]
    out["tracking"] = {
        "carriers": [{"carrier": c, "url": u, "mode": "Site officiel ; API officielle" if api else "Site officiel",
                      "automatic": "API à configurer avec un accès autorisé" if api else "Consultation du site"} for c, u, api in CARRIERS],
        "observations": obs, "reviews": reviews,
        "links": rows(db, "SELECT l.id, d.ref AS dossier_ref, l.dossier, l.carrier, l.kind, l.reference FROM links l JOIN dossiers d ON d.id=l.dossier ORDER BY l.id"),
        "alerts": rows(db, "SELECT id, category, message, status, ts, dossier, observation FROM alerts ORDER BY id DESC"),
        "jobs": rows(db, "SELECT observation, status, ts FROM eta_jobs ORDER BY id DESC"),
        "watches": rows(db, "SELECT path, enabled, next_attempt, failures, last_success FROM file_watches WHERE kind='tracking' ORDER BY path")}
    out["maritime"] = {
        "watches": rows(db, "SELECT path, source, enabled, last_checked FROM file_watches WHERE kind='maritime' ORDER BY path"),
        "updates": rows(db, "SELECT id, ref, event, event_date, eta, previous_eta, status, source FROM eta_updates ORDER BY id DESC"),
        "communications": rows(db, "SELECT id, recipient, subject, body, status, path FROM tracking_drafts ORDER BY id DESC")}
