"""Staff and reinforcement scenarios, fee grids and their assessments, financial amounts, projection and period reports."""
import datetime, json, math, re
from core import action, state_part, Refus, num, day, yes, text, rows, settings, estimate, now, working_days

D = datetime.date
KINDS = ("Réalisé", "Prévision", "Budget")


# Staff: one computation for Effectifs (staff/simulate, reinforcement/save) and Coûts (scenario).
def staff(p):
    g = lambda k, d: num(p.get(k), d)
    hours, cap, n, days, rate = g("hours", 150), g("capacity", 84), g("people", 2), g("days", 5), g("rate", 24)
    blocked, onb = yes(p.get("blocked")), g("onboarding", 150)
    # (id, name, hours a day a person, €/h, onboarding a person, reminder); id 0 is the permanent choice.
    opts = [(0, "Choix permanent", 7, rate, 0, "Personnel permanent au coût chargé : affectations à confirmer."),
            (1, "Heures supplémentaires", 2, rate * (1 + g("premium", 25) / 100), 0, "Durées maximales, repos et contingent à vérifier."),
            (2, "Intérim", 7, g("interim_rate", 32), onb, "Délai de mise à disposition et habilitations à vérifier."),
            (3, "CDD", 7, g("cdd_rate", 26), onb, "Délai de recrutement et habilitations à vérifier.")]
    out = []
    for i, name, per, r, fee, note in opts:
        gain = n * per * days
        use = 0 if blocked else gain  # a blocked reinforcement cannot produce: its hours cover nothing, its cost stays
        short = max(0.0, hours - cap - use)
        issues = (["Blocage de quai, de documents ou de matériel : le renfort ne peut pas produire."] if blocked else []) + \
                 (["Charge non couverte : %s h·p." % round(short, 1)] if short else []) + [note]
        out.append({"id": i, "name": name, "feasible": 0 if blocked else 1, "coverage": round(min(100.0, (cap + use) / hours * 100) if hours > 0 else 100.0, 1),
                    "status": "Non faisable : blocage" if blocked else "Couverture partielle" if short else "Couvre la charge",
                    "extra": round(gain * r + fee * n, 2), "gain": round(gain, 2),
                    "quota_violations": math.ceil(short / per),  # person-days beyond the daily quota that covering the rest would need
                    "movements": 0 if i == 1 else int(n), "issues": issues})
    # The recommendation comes first: overtime when blocked or when it covers the load alone, else the permanent choice.
    if blocked or not out[1]["quota_violations"]:
        out[0], out[1] = out[1], out[0]
    return out


@action("staff/simulate", "read", write=False)
def staff_simulate(db, p):
    return {"scenarios": [s for s in staff(p) if s["id"] < 2]}  # the page's two cards: the permanent choice and overtime


@action("scenario", "read", write=False)
def scenario(db, p):
    return [{"name": s["name"], "cost": s["extra"]} for s in sorted(staff(p), key=lambda s: s["id"])]


@action("reinforcement/save", "rh")
def reinforcement_save(db, p):
    sc = staff(p)
    rid = db.execute("INSERT INTO reinforcements(ts, title, note, hypotheses, scenarios) VALUES(?,?,?,?,?)",
                     (now(), text(p.get("title")), text(p.get("note")), json.dumps({k: v for k, v in p.items() if k not in ("title", "note")}, ensure_ascii=False),
                      json.dumps(sc, ensure_ascii=False))).lastrowid
    return {"id": rid, "scenarios": sc}


@action("rh/compare", "read", write=False)
def rh_compare(db, p):
    g = lambda k, d=0: num(p.get(k), d)
    n, ph, days, rate = g("people", 2), g("productive_hours", 7), int(g("days", 10)), g("rate", 24)
    blocked, integ = yes(p.get("blocked")), g("integration_hours", 14)
    # (name, added h·p a day, cost of the horizon, integration absorbed); a non-human blockage leaves added hours unusable.
    opts = [("Sans renfort", 0, 0, 0), ("Heures supplémentaires", n * 2, n * 2 * days * rate * (1 + g("overtime_premium", 25) / 100), 0),
            ("Intérim", n * ph, n * ph * days * g("interim_rate", 32), integ), ("CDD", n * ph, n * ph * days * g("cdd_rate", 26), integ),
            ("Réorganisation interne", g("reorganization_hours", 20) / max(days, 1), g("reorganization_cost"), 0)]
    out = []
    for name, add, cost, absorb in opts:
        b, rec, left = g("backlog", 100), None, absorb
        for d in range(1, days + 1):
            use = 0 if blocked else add - min(add, left)
            left -= min(add, left)
            b = max(0.0, b + g("daily_load", 84) - g("daily_capacity", 84) - use)
            rec = rec or (d if b == 0 else None)
        out.append({"name": name, "extra_hours": round(add * days - absorb, 2), "cost": round(cost, 2), "remaining": round(b, 2),
                    "recovery_days": rec, "feasible": 0 if blocked and add else 1})
    for o in out:
        o["avoided"] = round(out[0]["remaining"] - o["remaining"], 2)
    return out


# Fee grids: versions, billable days, band pricing (also used by carriers.py for carrier/fees).
def price(bands, days):
    """Band by band: billable day k (from 1) at the rate of the band holding it; until 0 = open band."""
    bands = json.loads(bands) if isinstance(bands, str) else bands
    return round(sum(max(0.0, (min(days, num(b.get("until"))) if num(b.get("until")) else days) - num(b.get("from"), 1) + 1) * num(b.get("rate"))
                     for b in bands or []), 2)


def grid(db, gid, on=None):
    """The last version of a grid, refused when not validated or when `on` falls outside its validity dates."""
    g = db.execute("SELECT * FROM tariff_grids WHERE id=? ORDER BY version DESC LIMIT 1", (text(gid),)).fetchone()
    if not g:
        raise Refus("Grille introuvable.")
    if not g["validated"]:
        raise Refus("Grille non validée : elle ne peut pas être utilisée.")
    if on and ((g["valid_from"] or on) > on or (g["valid_until"] or on) < on):
        raise Refus("Grille hors validité le %s (%s)." % (on, validity(g)))
    return dict(g)


def validity(g):
    return "du %s au %s" % (g["valid_from"] or "…", g["valid_until"] or "…") if g["valid_from"] or g["valid_until"] else "sans dates limites"


def billable(g, start, end):
    """Days after start (excluded) up to end, in calendar or working days (weekends and holidays out), less the free days."""
    hol, worked = (g["holidays"] or "").split(";"), (g["calendar"] or "").lower().startswith("ouvr")
    a, b = D.fromisoformat(start), D.fromisoformat(end)
    n = working_days(a, b, hol) if worked else max(0, (b - a).days)
    return max(0.0, n - num(g["free_days"]))


@action("tariffGrid", "fin")
def tariff_grid(db, p):
    gid = text(p.get("id"))
    version = db.execute("SELECT COALESCE(MAX(version), 0) + 1 FROM tariff_grids WHERE id=?", (gid,)).fetchone()[0]
    bands = p.get("bands") or "[]"
    bands = json.dumps(json.loads(bands) if isinstance(bands, str) else bands, ensure_ascii=False)
    db.execute("INSERT INTO tariff_grids(id, version, name, category, company, terminal, container_type, free_days, calendar, holidays, valid_from, valid_until, "
               "source, validated, bands, editor, ts) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
               (gid, version, text(p.get("name")), text(p.get("category")), text(p.get("company")), text(p.get("terminal")), text(p.get("container_type")),
                num(p.get("free_days")), text(p.get("calendar")) or "Calendaires", ";".join(day(h) for h in text(p.get("holidays")).split(";") if h.strip()),
                day(p.get("valid_from")), day(p.get("valid_until")), text(p.get("source")), 1 if text(p.get("validated")).upper() == "OUI" else 0, bands,
                text(p.get("editor")), now()))
    return {"id": gid, "version": version}


@action("assessTariff", "fin")
def assess_tariff(db, p, ctx):
    start, end = day(p.get("start_date")), day(p.get("end_date"))
    if not (start and end):
        raise Refus("Indiquer les dates de départ et de fin (AAAA-MM-JJ).")
    g, ref = grid(db, p.get("grid"), start), text(p.get("assessment_ref"))
    case = p.get("case")
    if case in (None, ""):
        r = db.execute("SELECT id FROM dossiers WHERE ref=? ORDER BY id LIMIT 1", (ref,)).fetchone()
        case = r["id"] if r else None
    days = billable(g, start, end)
    amount = price(g["bands"], days)
    aid = db.execute("INSERT INTO tariff_assessments(dossier, grid, grid_version, ref, category, start_date, end_date, billable_days, amount, ts) VALUES(?,?,?,?,?,?,?,?,?,?)",
                     (case, g["id"], g["version"], ref, g["category"], start, end, days, amount, now())).lastrowid
    ctx["detail"] = ("id=%s " % case if case else "") + "calcul=%s grille=%s v%s %s → %s : %s j, %s €" % (aid, g["id"], g["version"], start, end, days, amount)
    return rows(db, "SELECT * FROM tariff_assessments WHERE id=?", (aid,))[0]


@action("categorize", "fin")
def categorize(db, p, ctx):
    a = db.execute("SELECT * FROM tariff_assessments WHERE id=?", (p.get("assessment"),)).fetchone()
    if not a:
        raise Refus("Calcul introuvable.")
    db.execute("INSERT INTO tariff_expenses(assessment, supply, invoice_no, amount, source, ts) VALUES(?,?,?,?,?,?)",
               (a["id"], a["dossier"], text(p.get("invoice_no")), num(p.get("amount")), text(p.get("source")), now()))
    db.execute("UPDATE tariff_assessments SET status='Facturé' WHERE id=?", (a["id"],))
    ctx["detail"] = ("id=%s " % a["dossier"] if a["dossier"] else "") + "calcul=%s facture=%s montant=%s" % (a["id"], text(p.get("invoice_no")), num(p.get("amount")))


# Financial amounts, projection, period report
@action("financial/save", "fin")
def financial_save(db, p):
    period, kind = text(p.get("period")), text(p.get("kind")) or "Réalisé"
    if not re.fullmatch(r"\d{4}-(0[1-9]|1[0-2])", period):
        raise Refus("Période invalide (AAAA-MM attendu) : " + period)
    if kind not in KINDS:
        raise Refus("Nature inconnue (Réalisé, Prévision ou Budget) : " + kind)
    return {"id": db.execute("INSERT INTO finance(period, category, kind, amount, source, ts) VALUES(?,?,?,?,?,?)",
                             (period, text(p.get("category")), kind, num(p.get("amount")), text(p.get("source")), now())).lastrowid}


@action("projection", "read", write=False)
def projection(db, p):
    by = {r["kind"]: r["s"] for r in db.execute("SELECT kind, SUM(amount) AS s FROM finance WHERE period LIKE ? GROUP BY kind", ("%s-%%" % int(num(p.get("year"))),))}
    real, fc = by.get("Réalisé", 0.0), by.get("Prévision", 0.0)
    return {"budget": by.get("Budget") or settings(db)["annual_budget"], "real": round(real, 2), "forecast": round(fc, 2),
            "central": round(real + fc, 2), "optimized": round(real + fc * 0.92, 2), "prudent": round(real + fc * 1.08, 2)}


def span(kind, period):
    k, t = text(kind).lower()[:4], text(period)
    try:
        if k == "hebd":
            a = D.fromisoformat(t)
            a -= datetime.timedelta(a.weekday())
            return a, a + datetime.timedelta(6)
        if k == "annu":
            return D(int(t), 1, 1), D(int(t), 12, 31)
        if k == "mens":
            a = D.fromisoformat(t + "-01")
            return a, (a + datetime.timedelta(32)).replace(day=1) - datetime.timedelta(1)
    except ValueError:
        pass
    raise Refus("Période invalide pour un rapport %s : %s" % (text(kind) or "?", t))


def report(db, kind, period):
    """The report's sections: (title, headers, rows)."""
    a, b = (x.isoformat() for x in span(kind, period))
    money = rows(db, "SELECT kind, category, source, SUM(amount) AS amount FROM finance WHERE period BETWEEN ? AND ? GROUP BY kind, category, source ORDER BY kind, category, source",
                 (a[:7], b[:7]))
    hp = rows(db, "SELECT dossier, phase, SUM(hours) AS hours FROM sessions WHERE replaced=0 AND substr(start, 1, 10) BETWEEN ? AND ? GROUP BY dossier, phase", (a, b))
    s = settings(db)
    recv = [[d["ref"], d["supplier"], d["status"], d["eta"], estimate(db, d, s)["hours"], round(sum(h["hours"] for h in hp if h["dossier"] == d["id"]), 2)]
            for d in rows(db, "SELECT * FROM dossiers WHERE eta BETWEEN ? AND ? ORDER BY eta, id", (a, b))]
    phases = {}
    for h in hp:
        phases[h["phase"]] = round(phases.get(h["phase"], 0) + h["hours"], 2)
    rf = []
    for r in rows(db, "SELECT * FROM reinforcements WHERE substr(ts, 1, 10) BETWEEN ? AND ? ORDER BY id", (a, b)):
        hyp = json.loads(r["hypotheses"])
        for sc in json.loads(r["scenarios"]):
            rf.append([r["ts"][:16].replace("T", " "), r["title"], "%s h·p, capacité %s, %s pers. × %s j%s" % (hyp.get("hours"), hyp.get("capacity"), hyp.get("people"), hyp.get("days"),
                       ", bloqué" if yes(hyp.get("blocked")) else ""), sc["name"], sc["coverage"], sc["extra"], "Oui" if sc["feasible"] else "Non"])
    return [("Rapport %s du %s au %s" % (text(kind), a, b), ["Édité le", "Note"],
             [[now().replace("T", " "), "Montants saisis au mois, jamais ventilés par semaine." if text(kind).lower().startswith("hebd") else "Montants saisis, sources conservées."]]),
            ("Montants par source et nature", ["Nature", "Catégorie", "Source", "Montant €"], [[m["kind"], m["category"], m["source"], round(m["amount"], 2)] for m in money]),
            ("Réceptions de la période", ["Dossier", "Fournisseur", "Statut", "ETA", "Estimé h·p", "Mesuré h·p"], recv),
            ("Heures-personnes mesurées", ["Phase", "h·p"], [[k, v] for k, v in phases.items()] + [["Total", round(sum(phases.values()), 2)]]),
            ("Scénarios de renfort enregistrés", ["Date", "Titre", "Hypothèses", "Scénario", "Couverture %", "Coût additionnel €", "Faisable"], rf)]


@action("report/export", "fin")
def report_export(db, p):
    path, parts = text(p.get("path")), report(db, p.get("kind"), p.get("period"))
    if path.lower().endswith(".xlsx"):
        import openpyxl
        wb = openpyxl.Workbook()
        ws = wb.active
        for title, head, body in parts:
            ws.append([title])
            ws.append(head)
            for r in body:
                ws.append(r)
            ws.append([])
        wb.save(path)
    elif path.lower().endswith(".pdf"):
        from reportlab.lib import colors
        from reportlab.lib.pagesizes import A4, landscape
        from reportlab.lib.styles import getSampleStyleSheet
        from reportlab.platypus import Paragraph, SimpleDocTemplate, Spacer, Table
        st, story = getSampleStyleSheet(), []
        for title, head, body in parts:
            story += [Paragraph(title, st["Heading2"]), Table([head] + [["" if x is None else str(x) for x in r] for r in body],
                                                              style=[("GRID", (0, 0), (-1, -1), 0.4, colors.grey), ("FONTSIZE", (0, 0), (-1, -1), 8)], hAlign="LEFT"), Spacer(1, 10)]
        SimpleDocTemplate(path, pagesize=landscape(A4), title=parts[0][0]).build(story)
    else:
        raise Refus("Choisir un fichier .xlsx ou .pdf.")
    return {"path": path}


@state_part
def part(db, out):
    out["tariffs"] = {"grids": rows(db, "SELECT * FROM tariff_grids g WHERE version=(SELECT MAX(version) FROM tariff_grids WHERE id=g.id) ORDER BY name, id"),
                      "assessments": rows(db, "SELECT id, dossier AS \"case\", grid, grid_version, ref, category, start_date, end_date, billable_days, amount, status "
                                              "FROM tariff_assessments ORDER BY id DESC"),
                      "expenses": rows(db, "SELECT supply, amount, invoice_no, source, assessment FROM tariff_expenses ORDER BY id")}
    out["finance"] = rows(db, "SELECT period, category, kind, amount, source FROM finance ORDER BY period, id")
