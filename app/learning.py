"""Learning: measured interventions (hours and the day's rate kept), closed phases, calibrations of the initial rules, never activated automatically."""
import datetime, json, statistics
from core import action, state_part, Refus, num, text, rows, now, settings, initial_phases, PHASES, HOOKS


def phase_of(p):
    ph = text(p.get("phase"))
    if ph not in PHASES:
        raise Refus("Phase inconnue : %s (Dépotage, Pointage ou Rangement)." % ph)
    return ph


def moment(v, label):
    try:
        return datetime.datetime.fromisoformat(text(v))
    except ValueError:
        raise Refus("%s invalide (AAAA-MM-JJTHH:MM attendu) : %s" % (label, text(v)))


@action("phase/session", "op")
def session(db, p):
    ph, start, end = phase_of(p), moment(p.get("start"), "Début"), moment(p.get("end"), "Fin")
    operators, breaks = num(p.get("operators"), 1), num(p.get("break_minutes"))
    hours = round(((end - start).total_seconds() / 60 - breaks) / 60 * operators, 2)  # breaks deducted before the multiplication
    if hours <= 0:
        raise Refus("Intervalle invalide : la fin doit suivre le début, pauses déduites, avec au moins un opérateur.")
    old = p.get("supersedes")
    if old not in (None, ""):
        if not text(p.get("reason")):
            raise Refus("Motif de correction obligatoire.")
        if db.execute("UPDATE sessions SET replaced=1 WHERE id=? AND replaced=0", (old,)).rowcount == 0:
            raise Refus("Intervention introuvable ou déjà corrigée.")
    sid = db.execute("INSERT INTO sessions(dossier, phase, start, \"end\", operators, break_minutes, units, source, waiting_reason, hours, rate, supersedes, reason, ts) "
                     "VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?)", (p.get("dossier"), ph, start.isoformat(timespec="minutes"), end.isoformat(timespec="minutes"), operators,
                                                             breaks, num(p.get("units")), text(p.get("source")), text(p.get("waiting_reason")), hours,
                                                             settings(db)["hourly_rate"], old if old not in (None, "") else None, text(p.get("reason")), now())).lastrowid
    return {"id": sid, "hours": hours}


@action("phase/finish", "op")
def finish(db, p):
    ph = phase_of(p)
    d = db.execute("SELECT * FROM dossiers WHERE id=?", (p.get("dossier"),)).fetchone()
    if not d:
        raise Refus("Dossier introuvable.")
    s = db.execute("SELECT COUNT(*) n, SUM(hours) h, MAX(operators) o, SUM(break_minutes) b FROM sessions WHERE dossier=? AND phase=? AND replaced=0",
                   (d["id"], ph)).fetchone()
    if not s["n"]:
        raise Refus("Aucune intervention mesurée pour la phase %s de ce dossier." % ph)
    run = {"dossier": d["id"], "phase": ph, "hours": round(s["h"], 2), "baseline": initial_phases(dict(d), settings(db))[ph], "operators": s["o"], "break_minutes": s["b"]}
    db.execute("DELETE FROM runs WHERE dossier=? AND phase=?", (d["id"], ph))  # a phase closed again replaces its earlier run
    db.execute("INSERT INTO runs(dossier, phase, hours, baseline, operators, break_minutes, ts) VALUES(?,?,?,?,?,?,?)", tuple(run.values()) + (now(),))
    return run


@action("model/train", "resp")
def train(db, p, ctx):
    """The first 70 % of the usable runs set a factor per phase (real hours / initial rules); the last 30 % compare both errors."""
    runs = rows(db, "SELECT phase, hours, baseline FROM runs ORDER BY id")
    ratios = [r["hours"] / r["baseline"] for r in runs if r["baseline"] > 0]
    med = statistics.median(ratios) if ratios else 0
    kept = [r for r in runs if r["baseline"] > 0 and med / 3 <= r["hours"] / r["baseline"] <= med * 3]  # outliers (and runs without estimate) excluded
    if len(kept) < 10:
        raise Refus("Au moins 10 phases réelles non exceptionnelles sont nécessaires (%d disponibles)." % len(kept))
    n = len(kept) * 7 // 10
    fit, hold = kept[:n], kept[n:]
    factors = {ph: round(sum(r["hours"] for r in fit if r["phase"] == ph) / sum(r["baseline"] for r in fit if r["phase"] == ph), 4)
               for ph in PHASES if any(r["phase"] == ph for r in fit)}
    mae = lambda f: round(sum(abs(r["hours"] - r["baseline"] * f(r["phase"])) for r in hold) / len(hold), 2)
    metrics = {"training": len(fit), "holdout": len(hold), "excluded": len(runs) - len(kept), "reference_mae": mae(lambda ph: 1),
               "candidate_mae": mae(lambda ph: factors.get(ph, 1)), "factors": factors}
    status = "Éligible" if metrics["candidate_mae"] < metrics["reference_mae"] else "Refusé"
    mid = db.execute("INSERT INTO models(ts, status, metrics, factors) VALUES(?,?,?,?)",
                     (now(), status, json.dumps(metrics, ensure_ascii=False), json.dumps(factors, ensure_ascii=False))).lastrowid
    ctx["detail"] = "Modèle %d : %s %s" % (mid, status, json.dumps(metrics, ensure_ascii=False))
    return {"id": mid, "status": status, "metrics": metrics}


@action("model/activate", "resp")
def activate(db, p):
    m = db.execute("SELECT status FROM models WHERE id=?", (p.get("id"),)).fetchone()
    if not m:
        raise Refus("Modèle introuvable.")
    if m["status"] == "Refusé":
        raise Refus("Le contrôle a refusé ce modèle : activation bloquée.")
    db.execute("UPDATE models SET status='Éligible' WHERE status='Actif'")
    db.execute("UPDATE models SET status='Actif' WHERE id=?", (p.get("id"),))


@action("model/reset", "resp")
def reset(db, p):
    db.execute("UPDATE models SET status='Éligible' WHERE status='Actif'")


def calibration(db):
    m = db.execute("SELECT factors FROM models WHERE status='Actif'").fetchone()
    return json.loads(m["factors"]) if m else None


HOOKS["calibration"] = calibration


@state_part
def learning_state(db, out):
    out["learning"] = {"sessions": rows(db, "SELECT id, dossier, phase, start, \"end\", operators, hours, units, break_minutes, source, waiting_reason, rate "
                                            "FROM sessions WHERE replaced=0 ORDER BY start, id"),
                       "runs": rows(db, "SELECT dossier, phase, hours, baseline, operators, break_minutes FROM runs ORDER BY id"),
                       "models": rows(db, "SELECT id, ts, status, metrics FROM models ORDER BY id DESC")}
