import json, sqlite3

EV = [{"link": 1, "external_id": "E1", "event_time": "2025-02-01T10:00:00+01:00", "milestone": "ARRI", "event_status": "ESTIMATED", "eta": "2025-03-05", "note": "n", "vessel": "MSC ANNA"},
      {"link": 1, "external_id": "E2", "event_time": "2025-02-03T10:00:00+01:00", "milestone": "ARRI", "event_status": "ESTIMATED", "eta": "2025-03-08", "note": "révision"},
      {"link": 1, "external_id": "E1", "event_time": "2025-02-01T10:00:00+01:00", "milestone": "ARRI", "event_status": "ESTIMATED", "eta": "2025-03-05", "note": "doublon"},
      {"link": 1, "external_id": "A-REMPLACER", "event_time": "2025-02-01T10:00:00+01:00", "milestone": "OTHER", "event_status": "ESTIMATED", "eta": "", "note": "MODELE"}]


def sql(engine, q, args=()):
    db = sqlite3.connect(engine.profile / "rc360.sqlite")
    db.execute(q, args)
    db.commit()


def linked(engine, tmp_path):
    engine("dossier/save", {"ref": "D1", "supplier": "S", "mode": "Maritime", "eta": "2025-03-01", "status": "Prévu", "free_until": "2025-03-10", "bex": "",
                            "orders": "1", "units": "2000", "volume": "40", "complexity": "Palettes mixtes", "available": True})
    engine("tracking/link", {"ref": "D1", "carrier": "MSC", "kind": "TC", "reference": "MSCU1234565", "dossier": 1})
    (tmp_path / "ev.json").write_text(json.dumps(EV), encoding="utf-8")
    (tmp_path / "ev.csv").write_text("link;external_id;event_time;milestone;event_status;eta;note\n1;C1;2025-02-04T08:00:00Z;ARRI;ESTIMATED;2025-03-10;x\n", encoding="utf-8")
    return {"source": "Export MSC", "authorized": "OUI", "watch": "NON", "path": str(tmp_path / "ev.json"), "format": "json"}


def test_import_rules(engine, tmp_path):
    imp = linked(engine, tmp_path)
    assert "droit" in engine.refused("tracking/import", dict(imp, authorized="NON"))
    assert engine("tracking/import", imp) == {"events": 4, "imported": 2}
    assert engine("tracking/import", imp) == {"events": 4, "imported": 0}
    assert engine("tracking/import", dict(imp, source="Transitaire", path=str(tmp_path / "ev.csv"), format="csv", watch="OUI"))["imported"] == 1
    t = engine.state()["tracking"]
    assert [c["carrier"] for c in t["carriers"]] == ["MSC", "CMA CGM", "Maersk", "Hapag-Lloyd", "ONE"] and all(c["url"].startswith("https://") for c in t["carriers"])
    assert t["links"][0]["dossier_ref"] == "D1"
    o = {x["raw"]["external_id"]: x for x in t["observations"]}
    assert (o["E1"]["replaced"], o["E2"]["replaced"], o["E2"]["previous_eta"], o["E1"]["raw"]["vessel"]) == (1, 0, "2025-03-05", "MSC ANNA")
    assert (o["C1"]["conflict"], o["C1"]["reference"], o["C1"]["dossier"]) == (1, "MSCU1234565", 1)
    assert len(t["alerts"]) == 3 and {a["status"] for a in t["alerts"]} == {"Ouverte"}
    assert len(t["jobs"]) == 3 and all(j["status"] != "En attente" for j in t["jobs"])
    assert [w["path"] for w in t["watches"]] == [str(tmp_path / "ev.csv")]
    engine("tracking/watch", {"path": str(tmp_path / "ev.csv"), "enabled": False})
    engine("tracking/acknowledge", {"id": t["alerts"][0]["id"]})
    t = engine.state()["tracking"]
    assert t["watches"][0]["enabled"] == 0 and t["alerts"][0]["status"] == "Acquittée"


def test_preview_and_decisions(engine, tmp_path):
    engine("tracking/import", linked(engine, tmp_path))
    p = engine("tracking/preview", {"id": 2, "day": "2025-03-03"})
    assert (p["accepted_eta"], p["observed_eta"]) == ("2025-03-01", "2025-03-08") and "remaining" in p["forecast"] and "programs" in p["programs"]
    assert p["financial_limit"] and engine.state()["dossiers"][0]["eta"] == "2025-03-01"
    row = engine.state()["tracking"]["observations"][0]
    engine("tracking/decision", dict(row, reason="confirmé", choice="ACCEPT"))
    engine("tracking/decision", {"id": 1, "reason": "ancienne", "choice": "REFUSE"})
    s = engine.state()
    assert s["dossiers"][0]["eta"] == "2025-03-08" and [o["decision"] for o in s["tracking"]["observations"]] == ["Acceptée", "Refusée"]


def test_drafts_and_review(engine, tmp_path):
    engine("tracking/import", linked(engine, tmp_path))
    path = engine("tracking/draft", {"recipient": "agence@msc.example", "alert_id": "2"})["path"]
    engine("maritime/draft", {"ref": "D1", "recipient": "port@example.org", "dossier": 1, "path": str(tmp_path / "r.eml")})
    c = engine.state()["maritime"]["communications"]
    assert [x["recipient"] for x in c] == ["port@example.org", "agence@msc.example"] and "Export MSC" in c[1]["body"]
    assert "X-Unsent: 1" in (tmp_path / "r.eml").read_text()
    engine("tracking/mail-review", {"id": c[1]["id"], "approved": True})
    assert engine.state()["tracking"]["reviews"] == [{"communication": c[1]["id"], "valid": True}]
    with open(path, "a") as f:
        f.write("modifié")
    assert engine.state()["tracking"]["reviews"][0]["valid"] is False


def test_maritime_ingest_watch_accept(engine, tmp_path):
    linked(engine, tmp_path)
    bad = tmp_path / "bad.csv"  # watched first: its refused line must not hold up the other watch
    bad.write_text("ref;event;event_date;eta\n", encoding="utf-8")
    engine("maritime/ingest", {"path": str(bad), "source": "Port"})
    engine("maritime/watch", {"path": str(bad), "enabled": True})
    bad.write_text("ref;event;event_date;eta\nD1;Départ;13/03/2025;\n", encoding="utf-8")
    f = tmp_path / "exp.csv"
    f.write_text("ref;event;event_date;eta\nD1;Départ;2025-02-01;2025-03-12\n", encoding="utf-8")
    engine("maritime/ingest", {"path": str(f), "source": "Port"})
    engine("maritime/watch", {"path": str(f), "enabled": True})
    s = engine.state()
    u = s["maritime"]["updates"]
    assert (u[0]["eta"], u[0]["previous_eta"], u[0]["status"], s["dossiers"][0]["eta"]) == ("2025-03-12", "2025-03-01", "Écart à valider", "2025-03-01")
    f.write_text("ref;event;event_date;eta\nD1;Départ;2025-02-01;2025-03-12\nD1;Arrivée;2025-03-13;2025-03-13\n", encoding="utf-8")
    sql(engine, "UPDATE file_watches SET next_attempt=''")
    m = engine.state()["maritime"]
    assert len(m["updates"]) == 2 and m["watches"][1]["last_checked"] and m["watches"][1]["source"] == "Port"
    engine("maritime/accept", {"id": u[0]["id"]})
    assert engine.state()["dossiers"][0]["eta"] == "2025-03-12"
