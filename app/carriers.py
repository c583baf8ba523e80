"""Carrier identification from a container number (searches, findings, confirmation) and arrival-fee estimates."""
import json
from core import action, state_part, Refus, num, day, text, rows, now

NEEDS = ("compagnie de l’expédition confirmée par un constat positif", "période de déplacement du TC", "facturant des frais (terminal ou manutentionnaire)",
         "grille validée précisant terminal et type de conteneur", "jours facturables confirmés et date / heure d’enlèvement")


def tag(s):
    return "id=%s " % s["dossier"] if s["dossier"] else ""


def search(db, sid):
    s = db.execute("SELECT * FROM carrier_searches WHERE id=?", (sid,)).fetchone()
    if not s:
        raise Refus("Recherche introuvable.")
    return s


@action("carrier/create", "op")
def create(db, p):
    tc = text(p.get("tc")).upper().replace(" ", "")
    if not tc:
        raise Refus("Indiquer le numéro TC complet.")
    # The prefix names the equipment owner, not the carrier of the shipment.
    return {"id": db.execute("INSERT INTO carrier_searches(tc, owner, ref, dossier, window_start, window_end, status, ts) VALUES(?,?,?,?,?,?,?,?)",
                             (tc, tc[:4], text(p.get("ref")), p.get("dossier"), day(p.get("window_start")), day(p.get("window_end")),
                              "À identifier (préfixe %s : propriétaire de l’équipement)" % tc[:4], now())).lastrowid}


@action("carrier/period", "op")
def period(db, p, ctx):
    s, a, b = search(db, p.get("search")), day(p.get("window_start")), day(p.get("window_end"))
    db.execute("UPDATE carrier_searches SET window_start=?, window_end=? WHERE id=?", (a, b, s["id"]))
    ctx["detail"] = tag(s) + "recherche=%s période %s → %s" % (s["id"], a, b)


@action("carrier/finding", "op")
def finding(db, p, ctx):
    s = search(db, p.get("search"))
    ctx["detail"] = tag(s) + json.dumps(p, ensure_ascii=False)[:500]
    return {"id": db.execute("INSERT INTO carrier_findings(search, carrier, outcome, source, access, automatic, proof, voyage, event_date, window_start, window_end, ts) "
                             "VALUES(?,?,?,?,?,?,?,?,?,?,?,?)", (s["id"], *(text(p.get(k)) for k in ("carrier", "outcome", "source", "access", "automatic", "proof", "voyage")),
                                                                 day(p.get("event_date")), day(p.get("window_start")), day(p.get("window_end")), now())).lastrowid}


@action("carrier/confirm", "op")
def confirm(db, p, ctx):
    f = db.execute("SELECT * FROM carrier_findings WHERE id=?", (p.get("find"),)).fetchone()
    if not f:
        raise Refus("Constat introuvable.")
    if f["outcome"].lower() != "positif":
        raise Refus("Seul un constat positif confirme la compagnie ; un résultat négatif ou introuvable n’exclut aucune compagnie.")
    s = search(db, f["search"])
    db.execute("UPDATE carrier_searches SET carrier=?, status='Confirmée' WHERE id=?", (f["carrier"], s["id"]))
    ctx["detail"] = tag(s) + "recherche=%s TC=%s constat=%s compagnie=%s motif : %s" % (s["id"], s["tc"], f["id"], f["carrier"], text(p.get("reason")))


@action("carrier/fees", "op")
def fees(db, p, ctx):
    import finance
    s = search(db, p.get("search"))
    if s["status"] != "Confirmée":
        raise Refus("Confirmez d’abord la compagnie de l’expédition par un constat positif.")
    trigger = text(p.get("pickup_at"))
    g, days = finance.grid(db, p.get("grid"), day(trigger)), num(p.get("days"))
    amount = finance.price(g["bands"], days)
    db.execute("INSERT INTO carrier_fees(search, grid, grid_version, pickup_at, days, wagons, amount, ts) VALUES(?,?,?,?,?,?,?,?)",
               (s["id"], g["id"], g["version"], trigger, days, text(p.get("wagons")), amount, now()))
    ctx["detail"] = tag(s) + "estimation (pas une facture) recherche=%s grille=%s v%s enlèvement=%s jours=%s montant=%s" % (
        s["id"], g["id"], g["version"], trigger, days, amount)
    return {"amount": amount, "grid": g["name"], "grid_version": g["version"], "grid_valid": finance.validity(g), "trigger": trigger}


@state_part
def part(db, out):
    out["carrier_discovery"] = {"searches": rows(db, "SELECT * FROM carrier_searches ORDER BY id DESC"),
                                "findings": rows(db, "SELECT * FROM carrier_findings ORDER BY id"), "cost_requirements": list(NEEDS)}
