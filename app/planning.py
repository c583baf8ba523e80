"""Planning: blocks of the day, resources and dossier constraints, proposals, validation, programme comparison, load forecast, backlog."""
import datetime, functools, json
from core import action, state_part, Refus, num, day, yes, text, rows, settings, dossiers, snapshot, PHASES


def split(v):
    return [x.strip() for x in str(v or "").split(";") if x.strip()]


def hm(h):
    return "%02d:%02d" % divmod(round(h * 60), 60)


def resources(db):
    return rows(db, "SELECT * FROM plan_resources ORDER BY kind, name")


def constraints(db):
    return {r["dossier"]: r for r in rows(db, "SELECT * FROM plan_constraints")}


def pauses(r):
    return json.loads(r["breaks"] or "[]")


def working(res, on):
    """Validated resources whose weekdays (0 = Monday) include the date `on`."""
    wd = datetime.date.fromisoformat(on).weekday()
    return [r for r in res if r["validated"] and wd in json.loads(r["weekdays"] or "[]")]


def capacity(db, s, on):
    """h·p of the day as the Planning page computes it: validated teams working that weekday (hours less breaks × headcount), else the setting."""
    teams = [r for r in resources(db) if r["kind"] == "Équipe" and r["validated"]]
    if not teams:
        return num(s["daily_capacity"])
    return sum(max(0, r["end"] - r["start"] - sum(b - a for a, b in pauses(r))) * r["capacity"] for r in working(teams, on))


def fee(d, s, on):
    """Indicative fees of a dossier on the day `on`: each calendar day after free_until at the single daily_fee (as the Coûts page)."""
    if not d.get("free_until"):
        return 0
    return max(0, (datetime.date.fromisoformat(on) - datetime.date.fromisoformat(d["free_until"][:10])).days) * num(s["daily_fee"])


def blocked(c, res):
    """A dossier is blocked by its constraints: documents not ready, or skills / equipment that no resource of `res` has."""
    return bool(c) and (not c["documents_ready"] or not set(split(c["skills"])) <= {k for r in res for k in split(r["skills"])}
                        or not set(split(c["equipment"])) <= {r["name"] for r in res if r["kind"] == "Matériel"})


def open_on(ds, on):
    """Dossiers not received whose ETA is reached on the day `on` (no ETA: already there)."""
    return [d for d in ds if d["status"] != "Réceptionné" and (d["eta"] or "") <= on]


def minus(ivs, a, b):
    return [(x, y) for s, e in ivs for x, y in ((s, min(e, a)), (max(s, b), e)) if y > x]


def free(r, busy):
    ivs = [(r["start"], r["end"])]
    for a, b in pauses(r) + busy:
        ivs = minus(ivs, a, b)
    return ivs


def meet(p, q):
    return [(max(a, c), min(b, e)) for a, b in p for c, e in q if min(b, e) > max(a, c)]


def put(db, vals, bid=None):
    if bid:
        db.execute('UPDATE plan_blocks SET dossier=?, day=?, phase=?, start=?, "end"=?, operators=?, team=?, dock=?, equipment=?, status=\'Proposé\' WHERE id=?', vals + (bid,))
    else:
        db.execute('INSERT INTO plan_blocks(dossier, day, phase, start, "end", operators, team, dock, equipment) VALUES(?,?,?,?,?,?,?,?,?)', vals)


def plan(db, on, ds, t0=0.0):
    """Proposed blocks for the dossiers `ds` on the day `on`, phase after phase, from t0, in the free hours (less breaks) of a validated team,
    dock and required equipment working that day; the estimated hours not yet planned, split around breaks and other blocks. Returns the count."""
    res, cons, blocks, n = working(resources(db), on), constraints(db), rows(db, "SELECT * FROM plan_blocks"), 0
    teams = [r for r in res if r["kind"] == "Équipe" and r["capacity"] > 0]
    docks = [r for r in res if r["kind"] == "Quai"]
    busy = lambda k, name: [(b["start"], b["end"]) for b in blocks if b["day"] == on and name in split(b[k])]
    for d in open_on(ds, on):
        c = cons.get(d["id"])
        if blocked(c, res):
            continue
        need, t = set(split(c and c["skills"])), t0
        gear = [r for r in res if r["kind"] == "Matériel" and r["name"] in split(c and c["equipment"])]
        for ph in PHASES:
            mine = [b for b in blocks if b["dossier"] == d["id"] and b["phase"] == ph]
            left = d["estimate"]["phases"][ph] - sum((b["end"] - b["start"]) * b["operators"] for b in mine)
            t = max([t] + [b["end"] for b in mine if b["day"] == on])
            while left > 0.05:
                slots = [(max(a, t), b, tm, dk) for tm in teams if ph in split(tm["phases"]) and need <= set(split(tm["skills"]))
                         for dk in docks if ph in split(dk["phases"])
                         for a, b in functools.reduce(meet, [free(e, busy("equipment", e["name"])) for e in gear],
                                                      meet(free(tm, busy("team", tm["name"])), free(dk, busy("dock", dk["name"])))) if b - max(a, t) > 0.01]
                if not slots:
                    break
                a, b, tm, dk = min(slots, key=lambda x: x[0])
                end = min(b, a + left / tm["capacity"])
                blk = dict(dossier=d["id"], day=on, phase=ph, start=a, end=end, operators=tm["capacity"], team=tm["name"], dock=dk["name"],
                           equipment=";".join(split(c and c["equipment"])))
                put(db, tuple(blk.values()))
                blocks.append(blk)
                left, t, n = left - (end - a) * tm["capacity"], end, n + 1
            if left > 0.05:
                break
    return n


def project(db, ds, first, n, cap):
    """Backlog per phase, day by day from `first`: the estimated load of the dossiers not received counts from their ETA and is absorbed
    in ETA order, phase after phase, by cap(day). Blocked dossiers are left out and returned by ref."""
    res, cons, todo, stuck = [r for r in resources(db) if r["validated"]], constraints(db), [], []
    for d in ds:
        if d["status"] != "Réceptionné":
            if blocked(cons.get(d["id"]), res):
                stuck.append(d["ref"])
            else:
                todo.append((d["eta"] or "", dict(d["estimate"]["phases"])))
    todo.sort(key=lambda x: x[0])
    out = []
    for i in range(n):
        on = (first + datetime.timedelta(i)).isoformat()
        c = cap(on)
        for eta, left in todo:
            if eta > on:
                break
            for ph in PHASES:
                x = min(left[ph], c)
                left[ph], c = left[ph] - x, c - x
        out.append({"day": on, "phases": {ph: {"remaining": round(sum(left[ph] for eta, left in todo if eta <= on), 2)} for ph in PHASES}})
    return out, stuck


def forecast_for(db, days, ds):
    """The `forecast` result for the dossiers `ds` (core.dossiers(db), or with an observed ETA)."""
    s = settings(db)
    out, stuck = project(db, ds, datetime.date.today(), int(num(days, 30)), lambda on: capacity(db, s, on))
    total, rec = [round(sum(v["remaining"] for v in r["phases"].values()), 2) for r in out], ""
    for r, t in reversed(list(zip(out, total))):
        if t > 0:
            break
        rec = r["day"]
    return {"method": "Charge estimée (h·p) des dossiers non réceptionnés, comptée à partir de leur ETA et absorbée dans l’ordre des ETA, phase après phase, "
                      "par la capacité des équipes validées (horaires moins pauses × effectif, jours travaillés) ; à défaut d’équipe validée, la capacité "
                      "journalière paramétrée. Dossiers bloqués exclus.",
            "remaining": total[-1] if total else 0, "recovery_date": rec, "blocked": stuck, "days": out,
            "seasonality": "Aucune saisonnalité appliquée : la charge suit les ETA saisies."}


def compare_for(db, on, ds):
    """The `optimizer/compare` result for the day `on` and the dossiers `ds`."""
    import dossiers as dm  # the priority score
    s, res, cons = settings(db), resources(db), constraints(db)
    dm.rank(db, ds, s)
    cap, rate = capacity(db, s, on), num(s["hourly_rate"])
    ready = [d for d in open_on(ds, on) if not blocked(cons.get(d["id"]), [r for r in res if r["validated"]])]
    stay = [d for d in ds if d["status"] != "Réceptionné"]
    base = "Capacité du jour %s h·p, charge estimée des dossiers prêts, frais indicatifs au tarif journalier après franchise. " % round(cap, 2)

    def program(name, order, extra, note):
        done, h = [], 0.0
        for d in order:
            if extra or h + d["estimate"]["hours"] <= cap:
                done.append(d["id"])
                h += d["estimate"]["hours"]
        return {"strategy": name, "completed": [d["ref"] for d in ds if d["id"] in done], "hours": round(h, 2), "permanent_valuation": round(h * rate, 2),
                "additional_labor_cost": round(max(0, h - cap) * rate * 0.25, 2),
                "remaining_fee_exposure": round(sum(fee(d, s, on) for d in stay if d["id"] not in done), 2), "assumptions": base + note}
    programs = [program("Priorité", sorted(ready, key=lambda d: -d["priority"]["score"]), False, "Dossiers pris par score de priorité."),
                program("Frais évités", sorted(ready, key=lambda d: (-fee(d, s, on), d["free_until"] or "9999")), False, "Dossiers exposés aux frais d’abord."),
                program("Renfort", ready, True, "Tous les dossiers prêts ; heures au-delà de la capacité majorées de 25 % (hypothèse à valider).")]
    best = min(programs, key=lambda x: x["remaining_fee_exposure"] + x["additional_labor_cost"])
    return {"recommendation": best["strategy"], "programs": programs,
            "reason": "Exposition restante et coût RH additionnel les plus faibles (%s €), %d dossier(s) terminé(s)." % (
                round(best["remaining_fee_exposure"] + best["additional_labor_cost"], 2), len(best["completed"]))}


@action("schedule/save")
def schedule_save(db, p):
    on, bid, start, end = day(p.get("day")), p.get("id") or None, num(p.get("start"), 7.5), num(p.get("end"), 9.5)
    team, dock = text(p.get("team")), text(p.get("dock"))
    if not on or end <= start:
        raise Refus("Créneau invalide : indiquer le jour et une fin après le début.")
    for b in rows(db, 'SELECT b.*, d.ref FROM plan_blocks b LEFT JOIN dossiers d ON d.id=b.dossier WHERE b.day=? AND b.id IS NOT ? AND b.start<? AND b."end">?',
                  (on, bid, end, start)):
        for k, v, what in (("team", team, "de l’équipe"), ("dock", dock, "du quai")):
            if v and b[k] == v:
                raise Refus("Conflit %s « %s » : déjà prévu(e) de %s à %s (%s, %s)." % (what, v, hm(b["start"]), hm(b["end"]), b["ref"] or "", b["phase"]))
    put(db, (p.get("dossier"), on, text(p.get("phase")) or "Dépotage", start, end, num(p.get("operators"), 4), team, dock, ";".join(split(p.get("equipment")))), bid)


def day_detail(db, ctx, on):
    """The audit names each dossier planned that day (the dossier's Historique, an import lot's undo)."""
    ctx["detail"] = "".join("id=%s " % r[0] for r in db.execute("SELECT DISTINCT dossier FROM plan_blocks WHERE day=?", (on,))) + "jour=" + on


@action("schedule/propose")
def schedule_propose(db, p, ctx):
    on = day(p.get("day"))
    n = plan(db, on, dossiers(db))
    day_detail(db, ctx, on)
    return {"count": n}


@action("schedule/validate", "resp")
def schedule_validate(db, p, ctx):
    db.execute("UPDATE plan_blocks SET status='Validé' WHERE day=?", (day(p.get("day")),))
    day_detail(db, ctx, day(p.get("day")))


@action("resource/save")
def resource_save(db, p):
    if p.get("kind") == "Dossier":
        db.execute("INSERT OR REPLACE INTO plan_constraints VALUES(?,?,?,?,?)", (p.get("dossier"), 1 if yes(p.get("documents_ready")) else 0,
                   ";".join(split(p.get("skills"))), ";".join(split(p.get("equipment"))), text(p.get("source"))))
        return
    name = text(p.get("name"))
    if not name:
        raise Refus("Indiquer le nom unique de la ressource.")
    breaks = [[num(x) for x in b.split("-")] for b in split(p.get("breaks"))]
    if any(len(b) != 2 or b[0] >= b[1] for b in breaks):
        raise Refus("Pauses invalides : « début-fin » attendu, le début avant la fin (ex. 12-13 ; 15-15.25).")
    db.execute("INSERT OR REPLACE INTO plan_resources VALUES(?,?,?,?,?,?,?,?,?,?)", (
        name, text(p.get("kind")) or "Équipe", num(p.get("capacity"), 1), ";".join(split(p.get("phases"))), ";".join(split(p.get("skills"))),
        json.dumps([int(num(x)) for x in split(p.get("weekdays", "0;1;2;3;4"))]), num(p.get("start"), 7.5), num(p.get("end"), 17),
        json.dumps(breaks), 1 if yes(p.get("validated")) else 0))


@action("optimizer/compare", "read")
def optimizer_compare(db, p):
    return compare_for(db, day(p.get("day")), dossiers(db))


@action("plan/apply")
def plan_apply(db, p, ctx):
    if text(p.get("snapshot")) != snapshot(db):
        raise Refus("Les données ont changé depuis la comparaison : relancez « Comparer les programmes ».")
    ds = dossiers(db)
    n = plan(db, day(p.get("day")), [d for r in split(p.get("completed")) for d in ds if d["ref"] == r], num(p.get("start_minutes")) / 60)
    day_detail(db, ctx, day(p.get("day")))
    return {"count": n}


@action("forecast", "read")
def forecast(db, p):
    return forecast_for(db, p.get("days", 30), dossiers(db))


@state_part
def planning_state(db, out):
    out["blocks"] = rows(db, 'SELECT id, day, start, "end", operators, dock, team, phase, status, equipment, dossier AS document_id FROM plan_blocks ORDER BY day, start')
    out["resources"] = {"items": resources(db)}
    cap = num(out["settings"]["daily_capacity"])
    days, _ = project(db, out["dossiers"], datetime.date.today() + datetime.timedelta(1), 365,
                      lambda on: cap if datetime.date.fromisoformat(on).weekday() < 5 else 0)
    # The Effectifs page reads state.backlog; resources.backlog holds the same lists.
    out["backlog"] = out["resources"]["backlog"] = {ph: [r["phases"][ph]["remaining"] for r in days] for ph in PHASES}
