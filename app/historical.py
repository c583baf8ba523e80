"""Historical reception workbook (BDD RECEPTION): analysis, import of every row with its anomalies kept, state.historical."""
import datetime, json, os, re
import dossiers
import core
from core import action, state_part, Refus, text, rows, now, profile_dir, fold

FIELDS = {"ref": "tc lta|tc|lta|tc ou lta|conteneur|reference|ref", "mode": "type|mode|flux|transport|type flux", "complexity": "complexite|palettisation",
          "order_ref": "commande|commandes|cde|po", "supplier": "fournisseur|fournisseurs", "bex": "bex", "volume": "volume|vol m3", "weight": "poids|poids brut",
          "vessel": "navire|navire vol|bateau|vol navire", "activity": "activite", "info": "info|infos|information|informations",
          "pallets": "palettes|palette|pal", "packages": "colis", "embark": "embarquement|embarque|depart", "eta": "eta|arrivee prevue",
          "vaq": "vaq", "bae": "bae|bon enlever", "unload": "depotage|depote|dechargement", "machine": "machine|engin",
          "counted": "pointage|pointe|comptage", "received": "reception|receptionne|entree stock", "comments": "commentaire|commentaires|remarque|remarques|observations"}
ALIASES = {a: f for f, v in FIELDS.items() for a in v.split("|")}
STOP = {"date", "n", "no", "num", "numero", "nb", "nombre", "de", "du", "des", "d", "la", "le", "les", "en", "a"}
DATES = ("embark", "eta", "vaq", "bae", "unload", "received")
NUMBERS = ("volume", "weight", "pallets", "packages")
ERRORS = {"#NULL!", "#DIV/0!", "#VALUE!", "#REF!", "#NAME?", "#NUM!", "#N/A", "#GETTING_DATA"}
RULE = ("Chaque ligne de chaque feuille est conservée séparément (références répétées non fusionnées) ; colonnes reconnues par leur en-tête ; "
        "anomalies et erreurs Excel conservées telles quelles, sans correction ; délais en jours ouvrés (lundi à vendredi) ; "
        "une feuille sans en-tête reconnaissable est conservée et comptée, non importée.")


def tokens(h):
    return [w for w in re.findall(r"[a-z0-9]+", fold(h)) if w not in STOP]


def field(h):
    t = tokens(h)
    k = " ".join(t)
    if k in ALIASES:
        return ALIASES[k]
    return next((ALIASES[a] for a in sorted(ALIASES, key=len, reverse=True) if t and set(a.split()) <= set(t)), None)


def header(cells):
    cols = {}
    for i, c in enumerate(cells):
        f = field(c) if isinstance(c, str) else None
        if f and f not in cols.values():
            cols[i] = f
    return cols if len(cols) >= 3 else None


def as_date(v):
    if isinstance(v, datetime.datetime):
        return v.date().isoformat()
    if isinstance(v, datetime.date):
        return v.isoformat()
    for fmt in ("%d/%m/%Y", "%d/%m/%y", "%Y-%m-%d", "%d.%m.%Y"):
        try:
            return datetime.datetime.strptime(text(v)[:10], fmt).date().isoformat()
        except ValueError:
            pass
    return None


def working_days(a, b):
    """Working days (Monday to Friday) after a up to b; negative when b is before a; None when a date is missing."""
    if not a or not b:
        return None
    a, b = datetime.date.fromisoformat(a), datetime.date.fromisoformat(b)
    n = core.working_days(min(a, b), max(a, b))
    return n if b >= a else -n


def mode_of(*values):
    for v in values:
        t = set(tokens(v))
        if t & {"maritime", "mer", "sea", "tc", "fcl", "lcl"}:
            return "MARITIME"
        if t & {"aerien", "air", "avion", "lta", "awb"}:
            return "AERIEN"
    ref = re.sub(r"[\s-]", "", text(values[-1]).upper())
    return "MARITIME" if re.fullmatch(r"[A-Z]{4}\d{7}", ref) else "AERIEN" if re.fullmatch(r"\d{11}", ref) else ""


def record(sheet, n, cells, cols, heads, errors):
    """One source row: the shell's fields, values kept as found, its anomalies, year and working-day delays."""
    r, dates, issues = {f: None for f in FIELDS}, {}, []
    for i, f in cols.items():
        c = cells[i] if i < len(cells) else None
        v = getattr(c, "value", None)
        if isinstance(v, str) and (getattr(c, "data_type", "") == "e" or v.strip() in ERRORS):
            errors.append({"cell": "%s!%s" % (sheet, c.coordinate), "value": v})
            issues.append("%s : erreur Excel %s conservée" % (heads[i], v))
        elif isinstance(v, (datetime.date, datetime.datetime)) or f in DATES and v not in (None, ""):
            dates[f] = as_date(v)
            if dates[f] is None:
                issues.append("%s : date illisible (%s)" % (heads[i], text(v)))
            v = dates[f] or v
        elif f in NUMBERS and isinstance(v, str) and v.strip():
            try:
                v = float(v.replace(",", ".").replace(" ", "").replace("\u00a0", ""))
            except ValueError:
                issues.append("%s : valeur non numérique (%s)" % (heads[i], v.strip()))
        r[f] = v.strip() if isinstance(v, str) else v if v is None or isinstance(v, (int, float)) else text(v)  # times, durations: as text
    if not text(r["ref"]):
        issues.append("Référence manquante")
    r["mode"] = mode_of(r["mode"], sheet, r["ref"]) or text(r["mode"])
    if r["mode"] not in ("MARITIME", "AERIEN"):
        issues.append("Type de flux inconnu")
    vaq, unload, received = dates.get("vaq"), dates.get("unload"), dates.get("received")
    if not unload:
        issues.append("Date de dépotage manquante")
    if vaq and unload and unload < vaq:
        issues.append("Dépotage antérieur à la VAQ")
    if unload and received and received < unload:
        issues.append("Réception antérieure au dépotage")
    r.update(sheet=sheet, source_row="%s!%d" % (sheet, n), year=int(unload[:4]) if unload else None,
             delay_vaq=working_days(vaq, unload), delay_receive=working_days(unload, received), issues=" ; ".join(issues))
    return r


def read(path):
    """Every sheet of the workbook: (sheets[], records[], formula_errors[])."""
    from openpyxl import load_workbook
    if not os.path.isfile(text(path)):
        raise Refus("Classeur introuvable : " + text(path))
    try:
        wb = load_workbook(path, data_only=True)
    except Exception as e:
        raise Refus("Classeur illisible (.xlsx attendu) : %s" % e)
    sheets, records, errors = [], [], []
    try:
        for ws in wb.worksheets:
            cols, heads, count, at = None, None, 0, None
            for n, cells in enumerate(ws.iter_rows(), 1):
                values = [c.value for c in cells]
                if cols is None:
                    if n <= 15 and (cols := header(values)):
                        heads, at = {i: text(values[i]) for i in cols}, n
                    continue
                if any(v not in (None, "") for v in values):
                    records.append(record(ws.title, n, cells, cols, heads, errors))
                    count += 1
            sheets.append({"name": ws.title, "header_row": at, "records": count})
    finally:
        wb.close()
    return sheets, records, errors


def summary(sheets, records, errors):
    return {"records": len(records), "sheets": sheets, "anomaly_rows": sum(1 for r in records if r["issues"]), "formula_errors": errors}


@action("historical/analyze", "op", write=False)
def analyze(db, p):
    sheets, records, errors = read(p.get("path"))
    return dict(summary(sheets, records, errors), rule=RULE,
                anomalies=[{"row": r["source_row"], "ref": r["ref"], "issues": r["issues"].split(" ; ")} for r in records if r["issues"]])


@action("historical/import", "op")
def import_book(db, p, ctx):
    path = text(p.get("path"))
    sheets, records, errors = read(path)
    old = db.execute("SELECT name, ts FROM historical_books WHERE sha256=?", (core.sha256_file(path),)).fetchone()
    if old:
        raise Refus("Classeur déjà importé : %s, le %s." % (old["name"], old["ts"][:10]))
    name = os.path.basename(path)
    stored, sha = dossiers.keep(db, path)  # the original kept in the profile, encrypted on a protected profile
    kept = os.path.join(profile_dir(), "documents", stored)
    s = summary(sheets, records, errors)
    book = db.execute("INSERT INTO historical_books(name, path, sha256, ts, summary) VALUES(?,?,?,?,?)",
                      (name, kept, sha, now(), json.dumps(s, ensure_ascii=False, default=str))).lastrowid
    keys = ["sheet", "source_row"] + list(FIELDS) + ["issues", "year", "delay_vaq", "delay_receive"]
    db.executemany("INSERT INTO historical_rows(book, %s) VALUES(?%s)" % (", ".join(keys), ",?" * len(keys)),
                   [[book] + [r[k] for k in keys] for r in records])
    ctx["detail"] = "Classeur historique %s (sha256 %s) : %d lignes, %d à vérifier, %d erreur(s) Excel" % (name, sha, s["records"], s["anomaly_rows"], len(errors))
    return dict(s, id=book, sha256=sha)


@state_part
def historical_state(db, out):
    hist = rows(db, "SELECT id, source_row, ref, mode, complexity, order_ref, supplier, bex, volume, weight, vessel, activity, info, pallets, packages, "
                    "embark, eta, vaq, bae, unload, machine, counted, received, comments, issues, year, delay_vaq, delay_receive FROM historical_rows ORDER BY id")
    out["historical"] = {"rows": hist, "books": rows(db, "SELECT name, summary FROM historical_books ORDER BY id"),
                         "years": sorted({r["year"] for r in hist if r["year"] is not None}), "count": len(hist)}
