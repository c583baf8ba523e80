"""Professional mailbox (IMAP and SMTP over TLS: reading, linking, drafts approved then sent) and local e-mail notification folders."""
import email, email.policy, email.utils, glob, hashlib, imaplib, os, re, smtplib, ssl
from email.message import EmailMessage
from core import action, state_part, periodic, Refus, num, day, yes, text, rows, audit, profile_dir, protect, unprotect, now, later, user

CADENCE = 300  # seconds between two reads of an account or a folder; doubled after each error, up to 32 times


def backoff(failures=0):
    return later(CADENCE * 2 ** min(failures, 5))


def keep(db, raw, kind):
    """Keeps an .eml as evidence among the profile's documents (sealed on a protected profile); returns (file name, sha256)."""
    import backup
    sha = hashlib.sha256(raw).hexdigest()
    name = "%s-%s.eml" % (kind, sha)
    with open(os.path.join(profile_dir(), "documents", name), "wb") as f:
        f.write(backup.seal(db, raw))
    return name, sha


def parse(raw):
    return email.message_from_bytes(raw, policy=email.policy.default)


def body(m, kinds=("plain", "html")):
    part = m.get_body(kinds)
    try:
        return part.get_content() if part else None
    except LookupError:  # unknown charset: read it as UTF-8 rather than stall the mailbox or folder on this message
        return part.get_payload(decode=True).decode("utf-8", "replace")


# Accounts
@action("mailbox/configure", "resp")
def configure(db, p, ctx):
    editing = p.get("id") not in (None, "")
    f = {k: text(p.get(k)) for k in ("address", "imap_host", "smtp_host", "username", "folder", "evidence")}
    if not (f["address"] and f["imap_host"] and f["smtp_host"]):
        raise Refus("Indiquer l’adresse et les serveurs IMAP et SMTP.")
    f.update(folder=f["folder"] or "INBOX", smtp_port=int(num(p.get("smtp_port"), 465)),
             authorized=1 if yes(p.get("authorized")) else 0, enabled=1 if yes(p.get("enabled")) else 0)
    f["status"] = "Non autorisée" if not f["authorized"] else "Active" if f["enabled"] else "Inactive"
    secret = p.get("password") or ""
    if editing:
        if not db.execute("SELECT 1 FROM mail_accounts WHERE id=?", (p["id"],)).fetchone():
            raise Refus("Boîte introuvable.")
        f = {k: v for k, v in f.items() if v != "" or k not in ("username", "evidence")}  # the form does not prefill them
        db.execute("UPDATE mail_accounts SET %s, next_read=NULL, last_uid=CASE WHEN folder=? THEN last_uid ELSE 0 END WHERE id=?" % ", ".join(k + "=?" for k in f),
                   (*f.values(), f["folder"], p["id"]))  # UIDs belong to a folder: another folder is read from its first message
        ident = int(p["id"])
    elif not secret:
        raise Refus("Indiquer le secret de la boîte.")
    else:
        ident = db.execute("INSERT INTO mail_accounts(%s) VALUES(%s)" % (", ".join(f), ", ".join("?" * len(f))), tuple(f.values())).lastrowid
    if secret:
        db.execute("UPDATE mail_accounts SET secret=? WHERE id=?", (protect(secret), ident))
    evidence = db.execute("SELECT evidence FROM mail_accounts WHERE id=?", (ident,)).fetchone()[0]
    ctx["detail"] = "Boîte %s (%s) : %s ; autorisation : %s%s" % (ident, f["address"], f["status"], evidence or "non précisée",
                                                               " ; secret remplacé" if secret else "")
    return {"id": ident}


def login(a):
    return a["username"] or a["address"], unprotect(a["secret"]).decode("utf-8")


@action("mailbox/read", "resp")
def read(db, p, ctx):
    a = db.execute("SELECT * FROM mail_accounts WHERE enabled=1 AND authorized=1 AND COALESCE(next_read, '')<=? ORDER BY COALESCE(next_read, ''), id LIMIT 1",
                   (now(),)).fetchone()
    if not a:
        ctx["detail"] = "Aucune boîte active et autorisée n’est due."
        return {"skipped": ctx["detail"]}
    host, _, port = a["imap_host"].partition(":")
    try:
        imap = imaplib.IMAP4_SSL(host, int(port or 993), ssl_context=ssl.create_default_context(), timeout=60)
        try:
            imap.login(*login(a))
            typ, data = imap.select(a["folder"])
            if typ != "OK":
                raise ValueError("dossier %s : %s" % (a["folder"], data))
            uids = sorted(u for u in map(int, imap.uid("SEARCH", "ALL")[1][0].split()) if u > a["last_uid"])
            got = [(u, imap.uid("FETCH", str(u), "(RFC822)")[1][0][1]) for u in uids]
        finally:
            imap.logout()
    except Exception as e:
        status = "Erreur : %s" % e
        db.execute("UPDATE mail_accounts SET status=?, failures=failures+1, next_read=? WHERE id=?", (status, backoff(a["failures"] + 1), a["id"]))
        ctx["detail"] = "Boîte %s (%s) : %s" % (a["id"], a["address"], status)
        return {"status": "Lecture impossible de %s : %s" % (a["address"], e)}
    refs = sorted(rows(db, "SELECT id, ref FROM dossiers WHERE COALESCE(ref, '')<>''"), key=lambda d: -len(d["ref"]))
    found = []
    for uid, raw in got:
        m = parse(raw)
        path, sha = keep(db, raw, "courriel")
        words = "%s\n%s" % (m["subject"] or "", body(m) or "")
        d = next((d for d in refs if re.search(r"(?<![\w-])%s(?![\w-])" % re.escape(d["ref"]), words)), None)
        mid = db.execute("INSERT INTO mail_messages(account, uid, ts, path, sha256, dossier, classification) VALUES(?,?,?,?,?,?,?)",
                         (a["id"], uid, now(), path, sha, d and d["id"], "Dossier proposé" if d else "Non classé")).lastrowid
        if d:
            found.append("id=%s message=%s proposé pour %s" % (d["id"], mid, d["ref"]))
    status = "%s : %d message(s) lu(s), %d dossier(s) proposé(s)." % (a["address"], len(got), len(found))
    db.execute("UPDATE mail_accounts SET status=?, failures=0, next_read=?, last_uid=? WHERE id=?",
               ("Lue le " + now(), backoff(), max(uids, default=a["last_uid"]), a["id"]))
    ctx["detail"] = " ; ".join([status] + found)
    return {"status": status}


@action("mailbox/message", "resp", write=False)
def message(db, p):
    r = db.execute("SELECT id, path FROM mail_messages WHERE id=?", (p.get("id"),)).fetchone()
    if not r:
        raise Refus("Message introuvable.")
    import backup
    with open(os.path.join(profile_dir(), "documents", r["path"]), "rb") as f:
        m = parse(backup.unseal(db, f.read()))
    return {"id": r["id"], "subject": str(m["subject"] or ""), "sender": str(m["from"] or ""), "body": body(m) or ""}


@action("mailbox/link", "resp")
def link(db, p, ctx):
    m = db.execute("SELECT m.id, d.ref FROM mail_messages m LEFT JOIN dossiers d ON d.id=m.dossier WHERE m.id=?", (p.get("message_id"),)).fetchone()
    d = db.execute("SELECT id, ref FROM dossiers WHERE id=?", (p.get("dossier"),)).fetchone()
    if not m or not d:
        raise Refus("Message ou dossier introuvable.")
    db.execute("UPDATE mail_messages SET linked=?, classification='Rapproché', justification=? WHERE id=?", (d["id"], text(p.get("justification")), m["id"]))
    ctx["detail"] = "id=%s message=%s rapproché à %s ; proposition initiale : %s ; raison : %s" % (d["id"], m["id"], d["ref"], m["ref"] or "aucune",
                                                                                               text(p.get("justification")))


# Drafts: written from the dossier, approved on the exact content shown, then sent on confirmation
def digest(r):
    return hashlib.sha256(("À : %s\nObjet : %s\n\n%s" % (r["recipient"], r["subject"], r["body"])).encode("utf-8")).hexdigest()


@action("mailbox/draft", "resp")
def draft(db, p, ctx):
    a = db.execute("SELECT id, address FROM mail_accounts WHERE id=?", (p.get("account"),)).fetchone()
    d = db.execute("SELECT * FROM dossiers WHERE id=?", (p.get("dossier"),)).fetchone()
    if not a or not d:
        raise Refus("Boîte ou dossier introuvable.")
    r = {"recipient": text(p.get("recipient")), "subject": "%s — dossier %s" % (text(p.get("purpose")) or "Demande", d["ref"])}
    if not r["recipient"]:
        raise Refus("Indiquer le destinataire vérifié.")
    note = text(p.get("note"))
    r["body"] = ("Bonjour,\n\n%s concernant notre dossier %s%s.\nETA actuellement retenue : %s.\n%s\nMerci de nous confirmer l’ETA et tout changement "
                 "prévu, avec la source de l’information.\n\nCordialement,\n%s" % (text(p.get("purpose")) or "Demande", d["ref"],
                 " (fournisseur %s)" % d["supplier"] if d["supplier"] else "", d["eta"] or "non communiquée", note + "\n" if note else "", a["address"]))
    ident = db.execute("INSERT INTO mail_drafts(account, dossier, recipient, subject, body, status, sha256, ts) VALUES(?,?,?,?,?, 'Brouillon', ?,?)",
                       (a["id"], d["id"], r["recipient"], r["subject"], r["body"], digest(r), now())).lastrowid
    ctx["detail"] = "id=%s brouillon %s pour %s depuis %s : %s" % (d["id"], ident, r["recipient"], a["address"], r["subject"])
    return {"id": ident}


def stored_draft(db, p):
    r = db.execute("SELECT * FROM mail_drafts WHERE id=?", (p.get("id"),)).fetchone()
    if not r:
        raise Refus("Brouillon introuvable.")
    return r


@action("mailbox/review", "resp", write=False)
def review(db, p):
    r = stored_draft(db, p)
    return {"id": r["id"], "subject": r["subject"], "recipient": r["recipient"], "body": r["body"], "status": r["status"], "sha256": digest(r)}


def checked(db, p, expected_status, confirm_key):
    r = stored_draft(db, p)
    if r["status"] != expected_status:
        raise Refus("Brouillon à l’état « %s » : « %s » attendu." % (r["status"], expected_status))
    if not text(p.get("sha256")) == digest(r) == r["sha256"]:
        raise Refus("Le contenu du brouillon a changé depuis sa relecture : préparer un nouveau brouillon.")
    if not yes(p.get(confirm_key)):
        raise Refus("Confirmation manquante.")
    return r


@action("mailbox/approve", "resp")
def approve(db, p, ctx):
    r = checked(db, p, "Brouillon", "approved")
    db.execute("UPDATE mail_drafts SET status='Validé', approved_by=?, approved_at=? WHERE id=?", (user(), now(), r["id"]))
    ctx["detail"] = "id=%s brouillon %s validé pour %s ; sha256=%s" % (r["dossier"], r["id"], r["recipient"], r["sha256"])


@action("mailbox/send", "resp")
def send(db, p, ctx):
    r = checked(db, p, "Validé", "confirmed")
    a = db.execute("SELECT * FROM mail_accounts WHERE id=?", (r["account"],)).fetchone()
    if not (a and a["enabled"] and a["authorized"]):
        raise Refus("Boîte inactive ou non autorisée : aucun envoi.")
    m = EmailMessage()
    m["From"], m["To"], m["Subject"] = a["address"], r["recipient"], r["subject"]
    m["Date"], m["Message-ID"] = email.utils.formatdate(localtime=True), email.utils.make_msgid()
    m.set_content(r["body"])
    tls = ssl.create_default_context()
    try:
        port = a["smtp_port"]
        with (smtplib.SMTP(a["smtp_host"], port, timeout=60) if port == 587 else smtplib.SMTP_SSL(a["smtp_host"], port, context=tls, timeout=60)) as s:
            if port == 587:
                s.starttls(context=tls)
            s.login(*login(a))
            s.send_message(m)
    except Exception as e:
        raise Refus("Envoi impossible : %s" % e)
    db.execute("UPDATE mail_drafts SET status='Envoyé', sent_at=? WHERE id=?", (now(), r["id"]))
    ctx["detail"] = "id=%s brouillon %s envoyé à %s par %s ; sha256=%s ; %s" % (r["dossier"], r["id"], r["recipient"], a["address"], r["sha256"], m["Message-ID"])
    return {"status": "Envoyé"}


# Local notification folders: a recognised message becomes an observation of its link (a proposal), any other waits for a person
@action("notifications/configure", "resp")
def notif_configure(db, p, ctx):
    ln = db.execute("SELECT id, dossier, reference FROM links WHERE id=?", (p.get("tracking"),)).fetchone()
    f = {k: text(p.get(k)) for k in ("folder", "sender", "destination")}
    if not ln:
        raise Refus("Référence de suivi introuvable.")
    if not all(f.values()):
        raise Refus("Indiquer le dossier local, l’expéditeur exact et le port cible.")
    authorized = 1 if yes(p.get("authorized")) else 0
    ident = db.execute("INSERT INTO notif_watches(link, folder, sender, destination, period_start, period_end, authorized, enabled, status) VALUES(?,?,?,?,?,?,?,?,?)",
                       (ln["id"], f["folder"], f["sender"], f["destination"], day(p.get("start")), day(p.get("end")), authorized,
                        1 if yes(p.get("enabled")) else 0, "En attente" if authorized else "Non autorisée")).lastrowid
    ctx["detail"] = "id=%s surveillance %s de %s : %s, expéditeur %s, port %s" % (ln["dossier"], ident, ln["reference"], f["folder"], f["sender"], f["destination"])
    return {"id": ident}


@action("notifications/toggle", "resp")
def notif_toggle(db, p):
    if not db.execute("UPDATE notif_watches SET enabled=?, next_attempt=NULL WHERE id=?", (1 if yes(p.get("enabled")) else 0, p.get("id"))).rowcount:
        raise Refus("Surveillance introuvable.")


def examine(db, w, raw):
    """(status, reason) of one notification; a recognised one becomes an observation of the watch's link."""
    m = parse(raw)
    words = body(m, ("plain",))
    sender = email.utils.parseaddr(str(m["from"] or ""))[1]
    sent = getattr(m["date"], "datetime", None)
    etas = re.findall(r"(?m)^[ \t]*ETA[ \t]*:[ \t]*(\d{4}-\d{2}-\d{2})(?:[ T](\d{2}:\d{2}))?[ \t\r]*$", words or "")
    words = "%s\n%s" % (m["subject"] or "", words)
    reason = ("Expéditeur %s différent de %s" % (sender, w["sender"]) if sender.lower() != w["sender"].lower() else
              "Format non pris en charge (texte brut attendu)" if body(m, ("plain",)) is None else
              "Référence %s absente" % w["reference"] if w["reference"] not in words else
              "Port cible %s absent" % w["destination"] if w["destination"] not in words else
              "%d ligne(s) « ETA : AAAA-MM-JJ » au lieu d’une" % len(etas) if len(etas) != 1 else
              "Message hors période" if sent and not (w["period_start"] or "") <= sent.date().isoformat() <= (w["period_end"] or "9999") else "")
    if reason:
        return "À vérifier", reason
    import tracking
    eta = " ".join(x for x in etas[0] if x)
    try:
        tracking.observe(db, w["link"], "ETA", "Notification e-mail", sent.isoformat() if sent else now(), eta, "Notification e-mail " + sender,
                         {"port": w["destination"], "note": "%s — ETA %s" % (m["subject"] or "", eta)}, str(m["message-id"] or "") or None)
    except Refus as e:  # an impossible date waits for a person, like any other message
        return "À vérifier", str(e)
    return "Observation proposée", "ETA %s proposée pour %s" % (eta, w["reference"])


def watch_read(db, w):
    """Reads the new .eml files of one folder; returns its status line."""
    try:
        if not os.path.isdir(w["folder"]):
            raise OSError("dossier introuvable : " + w["folder"])
        seen, n = {r["sha256"] for r in rows(db, "SELECT sha256 FROM notif_receipts WHERE watch=?", (w["id"],))}, 0
        for name in sorted(glob.glob(os.path.join(w["folder"], "*.eml"))):
            with open(name, "rb") as f:
                raw = f.read()
            if hashlib.sha256(raw).hexdigest() in seen:
                continue
            path, sha = keep(db, raw, "notification")
            status, reason = examine(db, w, raw)
            db.execute("INSERT INTO notif_receipts(watch, status, reason, ts, sha256, path) VALUES(?,?,?,?,?,?)", (w["id"], status, reason, now(), sha, path))
            seen.add(sha)
            n += 1
        status = "%d message(s) examiné(s)" % n
        db.execute("UPDATE notif_watches SET status=?, last_success=?, failures=0, next_attempt=? WHERE id=?", (status, now(), backoff(), w["id"]))
    except OSError as e:
        status = "Erreur : %s" % e
        db.execute("UPDATE notif_watches SET status=?, failures=failures+1, next_attempt=? WHERE id=?", (status, backoff(w["failures"] + 1), w["id"]))
    return "%s : %s" % (w["reference"], status)


def due_watch(db):
    return db.execute("SELECT w.*, l.dossier, l.reference FROM notif_watches w JOIN links l ON l.id=w.link WHERE w.enabled=1 AND w.authorized=1 "
                      "AND COALESCE(w.next_attempt, '')<=? ORDER BY COALESCE(w.next_attempt, ''), w.id LIMIT 1", (now(),)).fetchone()


@action("notifications/read", "op")
def notif_read(db, p, ctx):
    w = due_watch(db)
    if not w:
        ctx["detail"] = "Aucun dossier de notifications dû."
        return {"skipped": ctx["detail"]}
    status = watch_read(db, w)
    ctx["detail"] = "id=%s surveillance %s : %s" % (w["dossier"], w["id"], status)
    return {"status": status}


@periodic
def notif_periodic(db):
    w = due_watch(db)
    while w:
        audit(db, "notifications/read", "id=%s surveillance %s : %s" % (w["dossier"], w["id"], watch_read(db, w)))
        w = due_watch(db)


@state_part
def part(db, out):
    out["mailbox"] = {
        "accounts": rows(db, "SELECT id, address, imap_host, smtp_host, smtp_port, folder, enabled, status FROM mail_accounts ORDER BY id"),
        "proposals": rows(db, "SELECT d.id, d.ref, COUNT(a.id) AS alerts, 'Alertes ouvertes : ' || GROUP_CONCAT(DISTINCT a.category) AS reason "
                              "FROM alerts a JOIN dossiers d ON d.id=a.dossier WHERE a.status='Ouverte' GROUP BY d.id ORDER BY d.ref"),
        "drafts": rows(db, "SELECT m.id, d.ref AS dossier_ref, a.address, m.status, m.ts FROM mail_drafts m LEFT JOIN dossiers d ON d.id=m.dossier "
                           "LEFT JOIN mail_accounts a ON a.id=m.account ORDER BY m.id DESC"),
        "messages": rows(db, "SELECT m.id, m.ts, d.ref AS dossier_ref, m.classification, m.sha256 FROM mail_messages m "
                             "LEFT JOIN dossiers d ON d.id=COALESCE(m.linked, m.dossier) ORDER BY m.id DESC")}
    out["notifications"] = {
        "watches": rows(db, "SELECT w.id, l.carrier, l.reference, w.enabled, w.destination, w.status, w.last_success FROM notif_watches w "
                            "LEFT JOIN links l ON l.id=w.link ORDER BY w.id"),
        "receipts": rows(db, "SELECT status, reason, ts, sha256 FROM notif_receipts ORDER BY id DESC")}
    boxes = db.execute("SELECT COUNT(*) FROM mail_accounts WHERE enabled=1 AND authorized=1").fetchone()[0]
    watches = db.execute("SELECT COUNT(*) FROM notif_watches WHERE enabled=1 AND authorized=1").fetchone()[0]
    if boxes:
        out["exploitation"]["status"] = "%d boîte(s) professionnelle(s) active(s) et autorisée(s), lue(s) à la demande ; envois après validation." % boxes
    if watches:
        out["exploitation"]["monitoring"] = "%d dossier(s) de notifications lu(s) toutes les 5 minutes." % watches
