import csv
import openpyxl

FORM = {"ref": "TC-1", "supplier": "Acme", "mode": "Maritime", "eta": "2025-03-01", "status": "Prévu", "free_until": "", "bex": "2",
        "orders": "3", "units": "1200", "volume": "30,5", "complexity": "Palettes homogènes", "available": True}
LINE = {"bex": "B1", "order_ref": "C1", "sku": "A1", "description": "Vis", "quantity": "100", "value": "1", "annual_consumption": "80",
        "stock": "20", "daily_consumption": "4", "pending": "70", "source": "Saisie manuelle"}


def test_dossier_content_transport_provider(engine):
    i = engine("dossier/save", FORM)["id"]
    engine("dossier/save", dict(FORM, id=i, mode="Aérien", status="Disponible", available=False))
    engine("content/save", dict(LINE, dossier=i))
    for src in ("Portail", "E-mail"):
        engine("transport/save", {"dossier": i, "event": "Départ", "event_date": "2025-02-01", "source": src, "reliability": "À vérifier"})
    engine("provider/save", {"name": "Transit Sud", "category": "Transitaire", "email": "a@b.re", "phone": "1", "notes": ""})
    s = engine.state()
    [d] = s["dossiers"]
    assert (d["mode"], d["status"], d["available"], d["volume"], d["content_count"]) == ("Aérien", "Disponible", False, 30.5, 1)
    assert d["estimate"]["hours"] > 0 and set(d["estimate"]["phases"]) == {"Dépotage", "Pointage", "Rangement"}
    assert s["content"][0]["dossier_id"] == i and s["content"][0]["quantity"] == 100
    assert [t["source"] for t in s["transport"]] == ["Portail", "E-mail"] and s["providers"][0]["name"] == "Transit Sud"
    assert "Date invalide" in engine.refused("dossier/save", dict(FORM, eta="01/03/2025"))


def test_documents_and_export(engine, tmp_path):
    i = engine("dossier/save", FORM)["id"]
    (tmp_path / "bl.pdf").write_bytes(b"BL")
    engine("document/add", {"dossier": i, "path": str(tmp_path / "bl.pdf")})
    doc = engine.state()["documents"][0]
    assert doc["name"] == "bl.pdf" and len(doc["sha256"]) == 64
    stored = engine("document/path", {"id": doc["id"]})["path"]
    assert stored.startswith(str(engine.profile)) and open(stored, "rb").read() == b"BL"
    assert open(engine("document/path", {"id": doc["id"], "path": str(tmp_path / "x.pdf")})["path"], "rb").read() == b"BL"
    engine("export", {"path": str(tmp_path / "a.csv")})
    head, row = list(csv.reader(open(tmp_path / "a.csv", encoding="utf-8-sig"), delimiter=";"))
    assert head[0] == "Référence" and row[:5] == ["TC-1", "Acme", "Maritime", "2025-03-01", "OUI"] and row[9] == "30,5"


def test_abc_coverage_and_shared_need(engine):
    a = engine("dossier/save", FORM)["id"]
    b = engine("dossier/save", dict(FORM, ref="TC-2", eta="2025-03-09", available=False))["id"]
    c = engine("dossier/save", dict(FORM, ref="TC-3"))["id"]
    engine("content/save", dict(LINE, dossier=b, quantity="60"))  # A1: 80 % of the value, need 70 - 20 = 50
    engine("content/save", dict(LINE, dossier=a))
    engine("content/save", dict(LINE, dossier=a, sku="A2", annual_consumption="15", daily_consumption="0", pending="0"))
    engine("content/save", dict(LINE, dossier=c, sku="A3", annual_consumption="5", daily_consumption="0"))
    s = engine.state()
    assert {k: v["grade"] for k, v in s["abc"].items()} == {"A1": "A", "A2": "B", "A3": "C"}
    ds = {d["id"]: d for d in s["dossiers"]}
    assert (ds[a]["abc"], ds[a]["coverage"], ds[c]["coverage"]) == ("A", 5.0, None)
    assert "50 u." in ds[a]["priority"]["reason"] and "u. de commandes" not in ds[b]["priority"]["reason"]
    assert ds[a]["priority"]["eligible"] is True and ds[b]["priority"]["eligible"] is False
    assert [r["id"] for r in s["ranked"]] == [a, b, c]
    engine("settings/save", {"abc_a": "70", "abc_b": "99"})
    assert [v["grade"] for v in engine.state()["abc"].values()] == ["A", "B", "B"]


def test_import_csv_xlsx_preview_commit_undo(engine, tmp_path):
    engine("dossier/save", FORM)
    (tmp_path / "a.csv").write_text("Référence,Fournisseur,Unités\nTC-1,Beta,5\n,Sans,1\nTC-2,Gamma,x\n", encoding="cp1252")  # as Excel saves it
    wb = openpyxl.Workbook()
    wb.active.title = "Arrivages"
    for r in (["Référence", "Flux", "Date prévue"], ["TC-1", "Aérien", "2025-04-01"], ["TC-7", "Maritime", None]):
        wb.active.append(r)
    wb.save(tmp_path / "b.xlsx")
    lot = {}
    for f, rows, errors in (("a.csv", 3, [3, 4]), ("b.xlsx", 2, [])):
        loaded = engine("import/load", {"path": str(tmp_path / f)})
        p = {"key": loaded["key"], "sheet": loaded["sheets"][0], "header": 1}
        p["mapping"] = engine("import/headers", p)["mapping"]
        prev = engine("import/preview", p)
        assert prev["rows"] == rows and [e["line"] for e in prev["errors"]] == errors
        lot[f] = engine("import/commit", p)["id"]
    assert p["sheet"] == "Arrivages" and p["mapping"]["mode"] == 1 and p["mapping"]["supplier"] is None
    s = engine.state()
    assert [(d["ref"], d["supplier"], d["mode"], d["units"]) for d in s["dossiers"]] == [("TC-1", "Beta", "Aérien", 5), ("TC-7", None, "Maritime", 0)]
    assert "utilisé" in engine.refused("import/undo", {"id": lot["a.csv"]})  # TC-1 changed by the later lot
    engine("import/undo", {"id": lot["b.xlsx"]})
    s = engine.state()
    assert [(d["ref"], d["supplier"], d["mode"], d["eta"]) for d in s["dossiers"]] == [("TC-1", "Beta", "Maritime", "2025-03-01")]
    assert [x["undone"] for x in s["imports"]] == [1, 0]
    d = s["dossiers"][0]
    engine("dossier/save", dict(FORM, id=d["id"], supplier="Beta", units="6"))
    assert "modifié depuis" in engine.refused("import/undo", {"id": lot["a.csv"]})
