import datetime, json

MON = datetime.date.today() + datetime.timedelta(7 - datetime.date.today().weekday())
DAY = MON.isoformat()


def iso(n):
    return (MON + datetime.timedelta(n)).isoformat()


def site(engine):
    """Équipe A (2 pers., 7.5–17, pause 12–13, 17 h·p), Équipe B not validated, Quai 1; TC-A, TC-B, and TC-C whose documents are not ready."""
    for name, kind, cap, ok in (("Équipe A", "Équipe", "2", True), ("Équipe B", "Équipe", "3", False), ("Quai 1", "Quai", "1", True)):
        engine("resource/save", {"name": name, "kind": kind, "capacity": cap, "phases": "Dépotage;Pointage;Rangement", "skills": "", "weekdays": "0;1;2;3;4",
                                 "start": "7,5", "end": "17", "breaks": "12-13" if kind == "Équipe" else "", "validated": ok})
    ids = {}
    for ref, eta, free, vol, units, avail in (("TC-A", -3, -2, "8", "240", False), ("TC-B", 0, 5, "12", "360", True), ("TC-C", -1, 9, "4", "120", False)):
        ids[ref] = engine("dossier/save", {"ref": ref, "supplier": "", "mode": "Maritime", "eta": iso(eta), "status": "Prévu", "free_until": iso(free), "bex": "",
                                           "orders": "1", "units": units, "volume": vol, "complexity": "Palettes homogènes", "available": avail})["id"]
    engine("resource/save", {"ref": "TC-C", "documents_ready": False, "skills": "", "equipment": "", "source": "transitaire", "dossier": ids["TC-C"], "kind": "Dossier"})
    return ids


def block(engine, dossier, start, end, team, dock, **kw):
    return engine.raw("schedule/save", dict({"ref": "", "day": DAY, "phase": "Dépotage", "start": start, "end": end, "operators": "2", "team": team, "dock": dock,
                                             "equipment": "", "dossier": dossier}, **kw))


def test_resources_blocks_conflicts_and_validation(engine):
    ids = site(engine)
    engine("resource/save", {"name": "Quai 1", "kind": "Quai", "capacity": "1", "phases": "Dépotage", "weekdays": "0;2", "start": "7", "end": "18",
                             "breaks": "12-13 ; 15-15,25", "validated": True})
    items = {r["name"]: r for r in engine.state()["resources"]["items"]}
    assert len(items) == 3 and items["Équipe B"]["validated"] == 0
    assert (json.loads(items["Quai 1"]["weekdays"]), json.loads(items["Quai 1"]["breaks"])) == ([0, 2], [[12, 13], [15, 15.25]])
    assert block(engine, ids["TC-A"], "7.5", "9.5", "Équipe A", "Quai 1")["ok"]
    assert "Équipe A" in block(engine, ids["TC-B"], "9", "10", "Équipe A", "Quai 2")["error"]
    assert "Quai 1" in block(engine, ids["TC-B"], "8", "9", "Équipe B", "Quai 1")["error"]
    assert block(engine, ids["TC-B"], "9,5", "11", "Équipe B", "Quai 1", equipment="Chariot")["ok"]
    first = engine.state()["blocks"][0]
    assert block(engine, ids["TC-A"], "7", "9", "Équipe A", "Quai 1", id=str(first["id"]), phase="Pointage")["ok"]  # correction
    engine("schedule/validate", {"day": DAY})
    blocks = engine.state()["blocks"]
    assert [(b["document_id"], b["phase"], b["start"], b["end"], b["equipment"], b["status"]) for b in blocks] == [
        (ids["TC-A"], "Pointage", 7, 9, "", "Validé"), (ids["TC-B"], "Dépotage", 9.5, 11, "Chariot", "Validé")]


def test_a_block_needs_a_day_and_an_end_after_its_start(engine):
    ids = site(engine)
    assert "jour" in block(engine, ids["TC-A"], "7.5", "9.5", "Équipe A", "Quai 1", day="")["error"]
    assert "fin après le début" in block(engine, ids["TC-A"], "9.5", "7.5", "Équipe A", "Quai 1")["error"]
    assert engine.state()["blocks"] == []


def test_a_break_needs_its_start_and_end(engine):
    for breaks in ("12", "13-12"):
        assert "début-fin" in engine.refused("resource/save", {"name": "Équipe A", "kind": "Équipe", "breaks": breaks, "validated": True})
    assert engine.state()["resources"]["items"] == []


def test_propose_within_hours_less_breaks_skipping_unready_documents(engine):
    ids = site(engine)
    assert engine("schedule/propose", {"day": DAY})["count"] == 6
    blocks = engine.state()["blocks"]
    assert {b["document_id"] for b in blocks} == {ids["TC-A"], ids["TC-B"]}
    assert all(b["team"] == "Équipe A" and b["status"] == "Proposé" and not (b["start"] < 13 and b["end"] > 12) for b in blocks)
    a = [(b["phase"], b["start"], round(b["end"], 2)) for b in blocks if b["document_id"] == ids["TC-A"]]
    assert a == [("Dépotage", 7.5, 9.5), ("Pointage", 9.5, 11.5), ("Rangement", 11.5, 12), ("Rangement", 13, 13.84)]  # 2.67 h·p at 2 pers.
    assert engine("schedule/propose", {"day": DAY})["count"] == 0  # the day is full


def test_proposals_keep_to_the_free_hours_of_required_equipment(engine):
    ids = site(engine)
    for name, kind in (("Chariot 1", "Matériel"), ("Équipe C", "Équipe"), ("Quai 2", "Quai")):
        engine("resource/save", {"name": name, "kind": kind, "capacity": "2", "phases": "Dépotage;Pointage;Rangement", "start": "8" if kind == "Matériel" else "7.5",
                                 "end": "12" if kind == "Matériel" else "17", "validated": True})
    for ref in ("TC-A", "TC-B"):
        engine("resource/save", {"kind": "Dossier", "dossier": ids[ref], "documents_ready": True, "skills": "", "equipment": "Chariot 1", "source": ""})
    engine("schedule/propose", {"day": DAY})
    spans = sorted((b["start"], b["end"]) for b in engine.state()["blocks"])
    assert spans[0][0] == 8 and spans[-1][1] == 12 and all(x[1] <= y[0] for x, y in zip(spans, spans[1:]))  # one truck: no overlap


def test_compare_programmes_and_apply_with_snapshot(engine):
    ids = site(engine)
    r = engine("optimizer/compare", {"day": DAY})
    progs = {p["strategy"]: p for p in r["programs"]}
    assert progs["Priorité"]["completed"] == ["TC-B"] and progs["Priorité"]["remaining_fee_exposure"] == 150  # TC-A: 2 days after free_until × 75 €
    assert progs["Frais évités"]["completed"] == ["TC-A"] and progs["Frais évités"]["hours"] == 10.67
    assert progs["Frais évités"]["permanent_valuation"] == 256.08 and progs["Frais évités"]["remaining_fee_exposure"] == 0
    assert progs["Renfort"]["completed"] == ["TC-A", "TC-B"] and progs["Renfort"]["additional_labor_cost"] == 58.02
    assert r["recommendation"] == "Frais évités"
    old = engine.state()["snapshot"]
    engine("resource/save", {"name": "Transpalette", "kind": "Matériel", "validated": True})
    payload = {"day": DAY, "start_minutes": "600", "completed": "TC-A", "snapshot": old}
    assert "changé" in engine.refused("plan/apply", payload)
    assert engine("plan/apply", dict(payload, snapshot=engine.state()["snapshot"]))["count"] == 3
    blocks = engine.state()["blocks"]
    assert {b["document_id"] for b in blocks} == {ids["TC-A"]} and min(b["start"] for b in blocks) == 10


def test_forecast_recovery_and_backlog(engine):
    site(engine)
    big = {"status": "Prévu", "units": "0", "complexity": "Palettes homogènes", "available": False}
    engine("dossier/save", dict(big, ref="TC-D", eta=DAY, volume="40"))  # Monday: 36 h·p or more against 17 h·p a day
    f = engine("forecast", {"days": 30})
    total = {d["day"]: sum(v["remaining"] for v in d["phases"].values()) for d in f["days"]}
    assert len(f["days"]) == 30 and f["blocked"] == ["TC-C"] and f["remaining"] == 0
    assert f["recovery_date"] == iso(2) and total[iso(1)] > 0 and total[iso(2)] == 0
    engine("dossier/save", dict(big, ref="TC-E", eta=DAY, volume="2000"))
    f = engine("forecast", {"days": 30})
    assert f["recovery_date"] == "" and f["remaining"] > 0
    backlog = engine.state()["backlog"]
    assert [len(backlog[p]) for p in ("Dépotage", "Pointage", "Rangement")] == [365] * 3 and backlog["Dépotage"][(MON - datetime.date.today()).days - 1] > 0  # DAY: the backlog starts tomorrow
