import datetime, json, subprocess
import openpyxl

STAFF = {"hours": 150, "capacity": 84, "people": 2, "days": 5, "rate": 24, "premium": 25, "interim_rate": 32, "cdd_rate": 26, "onboarding": 150, "blocked": False}
RH = {"backlog": "100", "daily_load": "84", "daily_capacity": "84", "people": "2", "productive_hours": "7", "days": "10", "rate": "24", "overtime_premium": "25",
      "interim_rate": "32", "cdd_rate": "26", "integration_hours": "14", "reorganization_hours": "20", "reorganization_cost": "0", "blocked": False}
BANDS = json.dumps([{"from": 1, "until": 3, "rate": 10}, {"from": 4, "until": 5, "rate": 20}, {"from": 6, "until": 0, "rate": 50}])


def grid(engine, name, calendar, validated="OUI", **kw):
    return engine("tariffGrid", dict({"id": "new:" + name, "name": name, "category": "Surestaries", "company": "MSC", "terminal": "T1", "container_type": "40 HC",
                                      "free_days": "2", "calendar": calendar, "holidays": "2025-05-01", "bands": BANDS, "valid_from": "", "valid_until": "",
                                      "source": "Contrat", "validated": validated, "editor": "Responsable logistique"}, **kw))


def test_staff_scenarios_costs_and_blocked(engine):
    sc = engine("staff/simulate", STAFF)["scenarios"]
    assert [(s["id"], s["coverage"], s["extra"], s["gain"], s["feasible"]) for s in sc] == [
        (0, 100, 1680, 70, 1), (1, 69.3, 600, 20, 1)]
    assert [c["cost"] for c in engine("scenario", STAFF)] == [1680, 600, 2540, 2120]
    assert sc[1]["quota_violations"] == 23 and sc[1]["movements"] == 0 and sc[1]["issues"]
    assert engine("scenario", STAFF)[1] == {"name": "Heures supplémentaires", "cost": 600}
    blocked = engine("staff/simulate", dict(STAFF, blocked=True))["scenarios"]
    assert blocked[0]["id"] == 1 and {s["feasible"] for s in blocked} == {0}
    assert engine("reinforcement/save", dict(STAFF, title="Scénario stocké imprimable", note=""))["id"] == 1


def test_a_blocked_reinforcement_covers_nothing_but_keeps_its_cost(engine):
    blocked = engine("staff/simulate", dict(STAFF, blocked=True))["scenarios"]
    assert [(s["coverage"], s["extra"]) for s in blocked] == [(56, 600), (56, 1680)]  # 84 of 150 h·p, as without reinforcement
    assert all("Charge non couverte : 66.0 h·p." in s["issues"] for s in blocked)


def test_reinforcement_study_backlog_day_by_day(engine):
    r = {x["name"]: x for x in engine("rh/compare", RH)}
    assert (r["Sans renfort"]["remaining"], r["Heures supplémentaires"]["cost"], r["Heures supplémentaires"]["remaining"]) == (100, 1200, 60)
    assert (r["Intérim"]["extra_hours"], r["Intérim"]["cost"], r["Intérim"]["recovery_days"], r["Intérim"]["avoided"]) == (126, 4480, 9, 100)
    assert r["Réorganisation interne"]["remaining"] == 80 and r["CDD"]["cost"] == 3640
    b = engine("rh/compare", dict(RH, blocked=True))
    assert [x["feasible"] for x in b] == [1, 0, 0, 0, 0] and {x["remaining"] for x in b} == {100}


def test_grids_versions_bands_free_days_and_invoice(engine):
    grid(engine, "A", "Ouvrés", "NON")
    calc = {"case": 5, "grid": "new:A", "start_date": "2025-04-25", "end_date": "2025-05-09", "assessment_ref": "D1"}
    assert "non validée" in engine.refused("assessTariff", calc)
    assert grid(engine, "A", "Ouvrés", valid_from="2025-01-01", valid_until="2025-12-31")["version"] == 2
    # Fri 25/04 excluded → Fri 09/05: 9 working days (weekends and 01/05 out), 2 free → 7 = 3×10 + 2×20 + 2×50
    a = engine("assessTariff", calc)
    assert (a["billable_days"], a["amount"], a["status"]) == (7, 170, "Non facturé")
    assert "hors validité" in engine.refused("assessTariff", dict(calc, start_date="2026-04-25", end_date="2026-05-09"))
    grid(engine, "B", "Calendaires")
    assert engine("assessTariff", dict(calc, grid="new:B"))["amount"] == 420  # 14 − 2 = 12 days = 30 + 40 + 7×50
    engine("categorize", {"assessment": a["id"], "invoice_no": "F-1", "amount": "165,5", "source": "Saisie"})
    t = engine.state()["tariffs"]
    assert [(g["id"], g["version"], g["validated"]) for g in t["grids"]] == [("new:A", 2, 1), ("new:B", 1, 1)]
    assert t["assessments"][1]["case"] == 5 and t["assessments"][1]["amount"] == 170
    assert t["expenses"][0]["supply"] == 5 and t["expenses"][0]["amount"] == 165.5


def test_an_invoice_marks_its_assessment_invoiced(engine):
    grid(engine, "B", "Calendaires")
    a = engine("assessTariff", {"case": "", "grid": "new:B", "start_date": "2025-04-25", "end_date": "2025-05-09", "assessment_ref": "D1"})
    engine("categorize", {"assessment": a["id"], "invoice_no": "F-1", "amount": "420", "source": "Saisie"})
    assert engine.state()["tariffs"]["assessments"][0]["status"] == "Facturé"


def test_amounts_projection_and_period_report(engine, tmp_path):
    month = datetime.date.today().strftime("%Y-%m")
    budget = month[:4] + ("-12" if month.endswith("-01") else "-01")  # the projection's year, never the reported month
    for period, kind, amount, source in ((month, "Réalisé", "1000", "Paie"), (month, "Prévision", "2000", "Hypothèse"), (budget, "Budget", "10000", "Budget voté")):
        engine("financial/save", {"period": period, "category": "Moyens humains", "amount": amount, "kind": kind, "source": source})
    assert "Période invalide" in engine.refused("financial/save", {"period": "2025-13", "kind": "Réalisé", "amount": "1"})
    kinds = ["Budget", "Réalisé", "Prévision"] if budget < month else ["Réalisé", "Prévision", "Budget"]  # by period, then as saved
    assert [r["kind"] for r in engine.state()["finance"]] == kinds
    p = engine("projection", {"year": int(month[:4])})
    assert (p["budget"], p["real"], p["forecast"], p["central"], p["optimized"], p["prudent"]) == (10000, 1000, 2000, 3000, 2840, 3160)
    engine("reinforcement/save", dict(STAFF, title="Stocké", note=""))
    engine("report/export", {"kind": "Mensuel", "period": month, "path": str(tmp_path / "r.xlsx")})
    cells = [c for r in openpyxl.load_workbook(tmp_path / "r.xlsx").active.iter_rows(values_only=True) for c in r]
    assert "Hypothèse" in cells and 2000 in cells and "Stocké" in cells and "Budget voté" not in cells
    engine("report/export", {"kind": "Hebdomadaire", "period": datetime.date.today().isoformat(), "path": str(tmp_path / "r.pdf")})
    pdf = subprocess.run(["pdftotext", str(tmp_path / "r.pdf"), "-"], capture_output=True, text=True).stdout
    assert "ventilés par semaine" in pdf and "Paie" in pdf and "Stocké" in pdf
