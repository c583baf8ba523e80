import sqlite3


def dossiers(engine, n):
    return [engine("dossier/save", {"ref": "TC%d" % i, "volume": "10", "units": "600", "complexity": "Palettes homogènes", "eta": "2024-03-01", "available": True})["id"]
            for i in range(n)]


def form(dossier, phase="Dépotage", start="2024-03-04T07:30", end="2024-03-04T10:30", operators="3", breaks="30", **kw):
    return dict({"dossier": dossier, "phase": phase, "start": start, "end": end, "operators": operators, "break_minutes": breaks, "units": "0",
                 "source": "Relevé terrain", "waiting_reason": "", "reason": ""}, **kw)


def test_sessions_breaks_before_multiplication_and_corrections(engine):
    dossiers(engine, 1)
    engine("settings/save", {"hourly_rate": "25"})
    first = engine("phase/session", form(1))
    assert first["hours"] == 7.5  # (180 - 30) min × 3, not 180 min × 3 − 30
    assert "Motif" in engine.refused("phase/session", form(1, end="2024-03-04T10:00", supersedes=first["id"]))
    engine("settings/save", {"hourly_rate": "30"})
    engine("phase/session", form(1, end="2024-03-04T10:00", supersedes=first["id"], reason="Fin erronée"))
    sessions = engine.state()["learning"]["sessions"]
    assert [(s["hours"], s["rate"], s["end"]) for s in sessions] == [(6.0, 30.0, "2024-03-04T10:00")]  # the replaced version is left out
    db = sqlite3.connect(engine.profile / "rc360.sqlite")
    assert db.execute("SELECT id, replaced, supersedes FROM sessions ORDER BY id").fetchall() == [(1, 1, None), (2, 0, 1)]


def test_finish_phase_keeps_a_run_against_the_initial_rules(engine):
    dossiers(engine, 1)
    assert "Aucune intervention" in engine.refused("phase/finish", {"dossier": 1, "phase": "Dépotage"})
    engine("phase/session", form(1))
    engine("phase/session", form(1, start="2024-03-05T08:00", end="2024-03-05T09:00", operators="2", breaks="0"))
    assert engine("phase/finish", {"dossier": 1, "phase": "Dépotage"}) == \
        {"dossier": 1, "phase": "Dépotage", "hours": 9.5, "baseline": 5.0, "operators": 3.0, "break_minutes": 30.0}
    assert engine.state()["learning"]["runs"][0]["baseline"] == 5.0


def test_a_phase_closed_again_replaces_its_run(engine):
    dossiers(engine, 1)
    engine("phase/session", form(1))
    for _ in range(10):
        engine("phase/finish", {"dossier": 1, "phase": "Dépotage"})
    assert len(engine.state()["learning"]["runs"]) == 1
    assert "(1 disponibles)" in engine.refused("model/train")


def runs(engine, hours):
    for i, h in zip(dossiers(engine, len(hours)), hours):
        engine("phase/session", form(i, start="2024-03-04T08:00", end="2024-03-04T09:00", operators=str(h), breaks="0"))
        engine("phase/finish", {"dossier": i, "phase": "Dépotage"})


def test_training_needs_ten_runs_and_refuses_a_worse_candidate(engine):
    runs(engine, [10] * 8 + [5])
    assert "Au moins 10" in engine.refused("model/train")
    runs(engine, [5] * 3)  # training: 8 runs at twice the rules; control: 4 runs at the rules
    m = engine("model/train")
    assert m["status"] == "Refusé" and m["metrics"]["factors"] == {"Dépotage": 2.0}
    assert (m["metrics"]["training"], m["metrics"]["holdout"], m["metrics"]["reference_mae"], m["metrics"]["candidate_mae"]) == (8, 4, 0, 5)
    assert "refusé" in engine.refused("model/activate", {"id": m["id"]})


def test_activation_changes_estimates_until_reset(engine):
    runs(engine, [6] * 11 + [40])  # 40 h for 5 h of rules: an outlier, excluded
    m = engine("model/train")
    assert (m["status"], m["metrics"]["excluded"], m["metrics"]["training"], m["metrics"]["candidate_mae"]) == ("Éligible", 1, 7, 0)
    assert engine.state()["dossiers"][0]["estimate"]["phases"]["Dépotage"] == 5.0  # never activated automatically
    engine("model/activate", {"id": m["id"]})
    s = engine.state()
    assert s["dossiers"][0]["estimate"]["phases"]["Dépotage"] == 6.0 and s["learning"]["models"][0]["status"] == "Actif"
    engine("model/reset")
    assert engine.state()["dossiers"][0]["estimate"]["phases"]["Dépotage"] == 5.0
