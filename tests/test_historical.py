import datetime, hashlib, os
from openpyxl import Workbook

D = datetime.datetime


def book(path):
    wb = Workbook()
    ws = wb.active
    ws.title = "2023"
    ws.append(["BDD RECEPTION"])  # a title above the header row
    ws.append(["N° TC / LTA", "Type", "BEX", "Volume (m³)", "Date VAQ", "Date de dépotage", "Date réception", "Commentaires"])
    ws.append(["MSCU1234567", "Maritime", "B1", 30, D(2023, 11, 29), D(2023, 12, 1), D(2023, 12, 5), ""])  # Wed→Fri 2, Fri→Tue 2
    ws.append(["MSCU1234567", "Maritime", "B2", "10,5", D(2023, 12, 1), D(2023, 12, 4), D(2023, 12, 11), "reprise"])  # Fri→Mon 1, Mon→Mon 5
    ws.append(["123-45678901", "AÉRIEN", "B3", "#REF!", None, D(2023, 12, 6), None, ""])
    ws2 = wb.create_sheet("2024")
    ws2.append(["TC/LTA", "Flux", "Volume m3", "Dépotage", "Réception", "Pointage"])
    ws2.append(["CMAU7654321", "MER", 12, "08/01/2024", D(2024, 1, 15), datetime.time(8, 30)])
    ws2.append(["CMAU0000001", "MER", 8, None, D(2024, 1, 9)])
    wb.create_sheet("Notes").append(["Texte libre"])
    wb.save(path)
    return str(path)


def test_analyze_previews_without_writing(engine, tmp_path):
    a = engine("historical/analyze", {"path": book(tmp_path / "BDD RECEPTION reflex.xlsx")})
    assert (a["records"], a["anomaly_rows"], len(a["sheets"])) == (5, 2, 3)
    assert a["sheets"][2] == {"name": "Notes", "header_row": None, "records": 0}
    assert a["formula_errors"] == [{"cell": "2023!D5", "value": "#REF!"}] and "jours ouvrés" in a["rule"]
    assert [(x["row"], x["ref"]) for x in a["anomalies"]] == [("2023!5", "123-45678901"), ("2024!3", "CMAU0000001")]
    assert a["anomalies"][1]["issues"] == ["Date de dépotage manquante"]
    assert engine.state()["historical"]["count"] == 0
    assert "introuvable" in engine.refused("historical/analyze", {"path": str(tmp_path / "absent.xlsx")})


def test_import_keeps_every_row_anomalies_and_the_original(engine, tmp_path):
    path = book(tmp_path / "BDD RECEPTION reflex.xlsx")
    engine("historical/import", {"path": path})
    h = engine.state()["historical"]
    assert (h["count"], h["years"]) == (5, [2023, 2024])
    got = [(r["source_row"], r["ref"], r["mode"], r["volume"], r["unload"], r["year"], r["delay_vaq"], r["delay_receive"]) for r in h["rows"]]
    assert got == [("2023!3", "MSCU1234567", "MARITIME", 30, "2023-12-01", 2023, 2, 2),
                   ("2023!4", "MSCU1234567", "MARITIME", 10.5, "2023-12-04", 2023, 1, 5),
                   ("2023!5", "123-45678901", "AERIEN", "#REF!", "2023-12-06", 2023, None, None),
                   ("2024!2", "CMAU7654321", "MARITIME", 12, "2024-01-08", 2024, None, 5),
                   ("2024!3", "CMAU0000001", "MARITIME", 8, None, None, None, None)]
    assert "#REF!" in h["rows"][2]["issues"] and h["rows"][0]["issues"] == "" and h["rows"][3]["counted"] == "08:30:00"
    assert h["books"][0]["name"] == "BDD RECEPTION reflex.xlsx" and '"anomaly_rows": 2' in h["books"][0]["summary"]
    sha = hashlib.sha256(open(path, "rb").read()).hexdigest()
    assert os.path.exists(engine.profile / "documents" / ("%s_BDD RECEPTION reflex.xlsx" % sha[:16]))
    assert sha in engine.state()["audit"][0]["detail"]
    assert engine.state()["dossiers"] == []


def test_a_workbook_already_imported_is_refused(engine, tmp_path):
    path = book(tmp_path / "BDD RECEPTION reflex.xlsx")
    engine("historical/import", {"path": path})
    assert "déjà importé" in engine.refused("historical/import", {"path": path})
    assert engine.state()["historical"]["count"] == 5
