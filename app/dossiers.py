"""Dossiers: arrivals, content, transport events, documents, directory, CSV export, ABC and priorities, CSV/Excel import lots."""
import csv, io, json, os
import backup
from core import action, state_part, Refus, num, day, yes, text, rows, dossiers, sha256_file, profile_dir, now, fold

FIELDS = ("ref", "supplier", "mode", "eta", "available", "status", "bex", "orders", "units", "volume", "complexity", "free_until")
HEAD = ("Référence", "Fournisseur", "Mode", "Date prévue", "Disponible", "Statut", "BEX", "Commandes", "Unités", "Volume", "Conditionnement", "Fin de franchise")
CONTENT = ("bex", "order_ref", "sku", "description", "quantity", "value", "annual_consumption", "stock", "daily_consumption", "pending", "source")
NUMBERS = ("orders", "units", "volume", "quantity", "value", "annual_consumption", "stock", "daily_consumption", "pending")
# Words of a header (lower case, no accents) that suggest a field; the first field that matches takes the column.
WORDS = {"bex": ("bex",), "free_until": ("franchise", "free"), "eta": ("date prevue", "eta", "arrivee"), "supplier": ("fournisseur", "supplier"),
         "mode": ("mode", "flux"), "available": ("dispon", "available"), "status": ("statut", "status"), "orders": ("commande", "order"),
         "units": ("unite", "unit"), "volume": ("volume",), "complexity": ("conditionnement", "complexit"), "ref": ("ref", "tc", "lta")}
LOADED = {}  # import/load: key → (file name, {sheet: rows})


def value(k, v):
    if k in NUMBERS:
        return num(v)
    if k in ("eta", "free_until", "event_date"):
        return day(v)
    if k == "available":
        return 1 if yes(v) else 0
    if k == "mode":
        return "Aérien" if text(v).lower().startswith("a") else "Maritime"
    return text(v)


def insert(db, table, v):
    return db.execute("INSERT INTO %s(%s) VALUES(%s)" % (table, ", ".join(v), ", ".join("?" * len(v))), tuple(v.values())).lastrowid


def put(db, v, i=None):
    """Creates a dossier, or updates the given fields of dossier i."""
    v = dict(v, updated=now())
    if i is None:
        return insert(db, "dossiers", v)
    db.execute("UPDATE dossiers SET %s WHERE id=?" % ", ".join(k + "=?" for k in v), (*v.values(), i))
    return i


@action("dossier/save")
def dossier_save(db, p, ctx):
    v = {k: value(k, p.get(k)) for k in FIELDS}
    if not v["ref"]:
        raise Refus("Indiquer la référence TC / LTA.")
    i = put(db, v, None if p.get("id") in (None, "") else int(p["id"]))
    ctx["detail"] = "id=%s %s" % (i, json.dumps(p, ensure_ascii=False))
    return {"id": i}


@action("content/save")
def content_save(db, p):
    return {"id": insert(db, "content", dict({k: value(k, p.get(k)) for k in CONTENT}, dossier_id=p["dossier"]))}


@action("transport/save")
def transport_save(db, p):
    return {"id": insert(db, "transport", dict({k: value(k, p.get(k)) for k in ("event", "event_date", "source", "reliability")}, dossier_id=p["dossier"]))}


# Document storage: the copy in and the copy out (a protected profile encrypts here).
def keep(db, src):
    digest = sha256_file(src)
    name = digest[:16] + "_" + os.path.basename(src)
    with open(src, "rb") as f, open(os.path.join(profile_dir(), "documents", name), "wb") as out:
        out.write(backup.seal(db, f.read()))  # encrypted on a protected profile
    return name, digest


def export_document(db, row, target):
    path = os.path.join(profile_dir(), "documents", row["stored"])
    if not target:
        return path
    with open(path, "rb") as f, open(target, "wb") as out:
        out.write(backup.unseal(db, f.read()))  # the decrypted copy of a protected profile
    return target


@action("document/add")
def document_add(db, p):
    stored, digest = keep(db, p["path"])
    return {"id": insert(db, "documents", {"dossier_id": p["dossier"], "name": os.path.basename(p["path"]), "source": p["path"], "ts": now(), "sha256": digest, "stored": stored})}


@action("document/path", "read")
def document_path(db, p):
    return {"path": export_document(db, db.execute("SELECT * FROM documents WHERE id=?", (p.get("id"),)).fetchone(), text(p.get("path")))}


@action("provider/save")
def provider_save(db, p):
    return {"id": insert(db, "providers", {k: text(p.get(k)) for k in ("name", "category", "email", "phone", "notes")})}


def cell(v):
    if isinstance(v, bool):
        return "OUI" if v else "NON"
    if isinstance(v, float):
        return ("%.2f" % v).rstrip("0").rstrip(".").replace(".", ",")
    return "" if v is None else v


@action("export", "read")
def export(db, p):
    with open(p["path"], "w", encoding="utf-8-sig", newline="") as f:
        w = csv.writer(f, delimiter=";")
        w.writerow(HEAD + ("Charge h·p",))
        for d in dossiers(db):
            w.writerow([cell(d[k]) for k in FIELDS] + [cell(d["estimate"]["hours"])])
    return {"path": p["path"]}


# ABC, coverage and priorities
def rank(db, ds, s):
    """Adds content_count, abc, coverage and priority to the dossiers (in ETA order); returns ranked[] and the grades by article."""
    lines = rows(db, "SELECT * FROM content ORDER BY id")
    art = {l["sku"]: l for l in lines if l["sku"]}  # the latest line of an article holds its data
    worth = sorted(((a["value"] * a["annual_consumption"], k) for k, a in art.items() if a["value"] * a["annual_consumption"] > 0), reverse=True)
    total, cum, abc = sum(w for w, _ in worth), 0, {}
    for w, k in worth:  # graded by the cumulative share reached before the article
        share = round(cum * 100 / total, 6)
        abc[k] = {"grade": "A" if share < s["abc_a"] else "B" if share < s["abc_b"] else "C"}
        cum += w
    need = {k: max(0.0, a["pending"] - a["stock"]) for k, a in art.items()}  # waiting orders the stock cannot serve
    for d in ds:
        mine = [l for l in lines if l["dossier_id"] == d["id"]]
        grades = sorted(abc[l["sku"]]["grade"] for l in mine if l["sku"] in abc)
        covers = [art[l["sku"]]["stock"] / art[l["sku"]]["daily_consumption"] for l in mine if l["sku"] in art and art[l["sku"]]["daily_consumption"] > 0]
        d.update(content_count=len(mine), abc=grades[0] if grades else None, coverage=round(min(covers), 1) if covers else None)
        served, qty, done = 0.0, sum(l["quantity"] for l in mine), d["status"] == "Réceptionné"
        for l in [] if done else mine:  # a shared need goes to the arrivals in ETA order
            take = min(l["quantity"], need.get(l["sku"], 0.0))
            if take > 0:
                need[l["sku"]] -= take
                served += take
        score = {"A": 40, "B": 20, "C": 10}.get(d["abc"], 0) + (30 - min(d["coverage"], 30) if d["coverage"] is not None else 0) \
            + (30 * served / qty if qty else 0) + (20 if d["available"] else 0)
        why = ["ABC " + d["abc"] if d["abc"] else "ABC non disponible" if mine else "aucune ligne de contenu"]
        why += ["couverture %s j" % cell(d["coverage"])] if d["coverage"] is not None else []
        why += ["%s u. de commandes en attente allouées" % cell(served)] if served else []
        why += ["réceptionné" if done else "disponibilité confirmée" if d["available"] else "disponibilité à confirmer"]
        d["priority"] = {"eligible": d["available"] and not done, "score": round(score, 1), "reason": " · ".join(why)}
    ranked = [{k: d[k] for k in ("id", "ref", "content_count", "abc", "coverage", "priority")} for d in ds if d["status"] != "Réceptionné"]
    return sorted(ranked, key=lambda r: -r["priority"]["score"]), abc


@state_part
def part(db, out):
    out["ranked"], out["abc"] = rank(db, out["dossiers"], out["settings"])
    out["content"] = rows(db, "SELECT * FROM content ORDER BY id")
    out["documents"] = rows(db, "SELECT id, dossier_id, name, source, ts, sha256 FROM documents ORDER BY id")
    out["transport"] = rows(db, "SELECT * FROM transport ORDER BY event_date, id")
    out["providers"] = rows(db, "SELECT * FROM providers ORDER BY name")
    out["imports"] = rows(db, "SELECT id, filename, sheet, ts, undone FROM imports ORDER BY id DESC")


# Import: load a file, suggest a mapping, preview, commit as one lot, undo a lot not used since.
@action("import/load", "op", write=False)
def import_load(db, p):
    path = p["path"]
    if path.lower().endswith((".xlsx", ".xlsm")):
        import openpyxl
        sheets = {ws.title: [list(r) for r in ws.iter_rows(values_only=True)] for ws in openpyxl.load_workbook(path, data_only=True).worksheets}
    else:
        with open(path, "rb") as f:
            raw = f.read()
        try:
            data = raw.decode("utf-8-sig")
        except UnicodeDecodeError:  # Excel « CSV (séparateur : point-virgule) » writes Windows-1252
            data = raw.decode("cp1252")
        first = data.split("\n", 1)[0]
        sheets = {os.path.basename(path): list(csv.reader(io.StringIO(data), delimiter=";" if first.count(";") >= first.count(",") else ","))}
    key = sha256_file(path)
    LOADED[key] = (os.path.basename(path), sheets)
    return {"key": key, "sheets": list(sheets)}


@action("import/headers", "op", write=False)
def import_headers(db, p):
    headers, mapping = [text(c) for c in LOADED[p["key"]][1][p["sheet"]][int(p["header"]) - 1]], {}
    for j, h in enumerate(headers):
        h = fold(h)
        f = next((f for f, words in WORDS.items() if f not in mapping and any(w in h for w in words)), None)
        if f:
            mapping[f] = j
    return {"headers": headers, "mapping": {f: mapping.get(f) for f in FIELDS}}


@action("import/preview", "op", write=False)
def import_preview(db, p):
    data, header_row, mapping = LOADED[p["key"]][1][p["sheet"]], int(p["header"]), p.get("mapping") or {}
    out = {"rows": 0, "valid": [], "errors": []}
    for line, r in enumerate(data[header_row:], header_row + 1):
        if any(text(c) for c in r):
            out["rows"] += 1
            try:
                v = {k: value(k, r[i] if i < len(r) else None) for k, i in mapping.items() if k in FIELDS and i is not None}
                if not v.get("ref"):
                    raise Refus("Référence manquante.")
                out["valid"].append(v)
            except Refus as e:
                out["errors"].append({"line": line, "error": str(e)})
    return out


@action("import/commit")
def import_commit(db, p, ctx):
    items = []
    for v in import_preview(db, p)["valid"]:
        old = db.execute("SELECT * FROM dossiers WHERE ref=? ORDER BY id LIMIT 1", (v["ref"],)).fetchone()
        items.append([put(db, v, old and old["id"]), v["ref"], {k: old[k] for k in v} if old else None])
    mark = db.execute("SELECT COALESCE(MAX(id), 0) FROM audit").fetchone()[0]
    lot = insert(db, "imports", {"filename": LOADED[p["key"]][0], "sheet": p["sheet"], "ts": now(), "mark": mark, "items": json.dumps(items)})
    ctx["detail"] = "lot=%s %s" % (lot, "".join("id=%s " % i[0] for i in items))
    return {"id": lot, "count": len(items)}


@action("import/undo")
def import_undo(db, p, ctx):
    lot = db.execute("SELECT * FROM imports WHERE id=?", (p.get("id"),)).fetchone()
    if lot["undone"]:
        raise Refus("Ce lot est déjà annulé.")
    items = json.loads(lot["items"])
    later = [x[0] for r in db.execute("SELECT items FROM imports WHERE id>? AND undone=0", (lot["id"],)) for x in json.loads(r["items"])]
    for i, ref, _ in items:  # used since: a later lot still in place, or an audit row about the dossier after the lot (planning, measures, edits)
        if i in later or db.execute("SELECT 1 FROM audit WHERE id>? AND ' ' || detail LIKE ? AND detail NOT LIKE 'lot=%'", (lot["mark"], "%% id=%s %%" % i)).fetchone():
            raise Refus("Lot déjà utilisé : le dossier %s a été planifié, mesuré ou modifié depuis l’import ; annulation refusée." % ref)
    for i, _, old in reversed(items):
        if old:
            put(db, old, i)
        else:
            db.execute("DELETE FROM dossiers WHERE id=?", (i,))
    db.execute("UPDATE imports SET undone=1 WHERE id=?", (lot["id"],))
    ctx["detail"] = "lot=%s annulé %s" % (lot["id"], "".join("id=%s " % i[0] for i in items))
    return {"id": lot["id"]}
