import datetime, json, os, subprocess, sys
from conftest import ROOT

PHRASE = "une phrase de reprise assez longue"
BOX = {"address": "recep@site.example", "imap_host": "127.0.0.1:1993", "smtp_host": "127.0.0.1", "smtp_port": "1465", "username": "recep",
       "folder": "INBOX", "evidence": "Accord DSI", "authorized": True, "enabled": True, "password": "pw-Secret42"}


def doc(engine, tmp_path, dossier, body=b"bon de livraison"):
    src = tmp_path / "bl.txt"
    src.write_bytes(body)
    return engine("document/add", {"dossier": dossier, "path": str(src)})["id"]


def test_plain_package_and_sqlite_restore_with_safety_copy(engine, tmp_path):
    d = engine("dossier/save", {"ref": "TC-1", "eta": "2025-03-10", "available": True})["id"]
    doc(engine, tmp_path, d)
    engine("backup/package", {"path": str(tmp_path / "b.zip")})
    engine("backup/export", {"path": str(tmp_path / "b.sqlite")})
    engine("dossier/save", {"ref": "TC-2", "eta": "2025-03-11", "available": False})
    for f in os.listdir(engine.profile / "documents"):
        os.remove(engine.profile / "documents" / f)
    engine("restore/package", {"path": str(tmp_path / "b.zip")})
    s = engine.state()
    assert [x["ref"] for x in s["dossiers"]] == ["TC-1"] and s["audit"][0]["action"] == "restore/package"
    assert open(engine("document/path", {"id": s["documents"][0]["id"]})["path"], "rb").read() == b"bon de livraison"
    engine("dossier/save", {"ref": "TC-3", "eta": "2025-03-12", "available": False})
    engine("restore/path", {"path": str(tmp_path / "b.sqlite")})
    assert [x["ref"] for x in engine.state()["dossiers"]] == ["TC-1"]
    assert open(engine("document/path", {"id": s["documents"][0]["id"]})["path"], "rb").read() == b"bon de livraison"  # a SQLite copy keeps the documents
    assert len(os.listdir(engine.profile / "safety")) == 2


def test_protected_profile_documents_archive_and_restore(engine, tmp_path):
    e = engine.start(profile=tmp_path / "secure", RC360_PROTECTED="1")
    assert e.state()["profile"]["encrypted"] is True
    d = e("dossier/save", {"ref": "TC-1", "eta": "2025-03-10", "available": True})["id"]
    i = doc(e, tmp_path, d, b"facture confidentielle")
    stored = os.listdir(tmp_path / "secure" / "documents")[0]
    assert b"confidentielle" not in (tmp_path / "secure" / "documents" / stored).read_bytes()
    assert e("document/path", {"id": i, "path": str(tmp_path / "copie.txt")})["path"] == str(tmp_path / "copie.txt")
    assert (tmp_path / "copie.txt").read_bytes() == b"facture confidentielle"
    archive = str(tmp_path / "a.rc360")
    assert "20 caractères" in e.refused("profile/backup-secure", {"path": archive, "phrase": "courte", "daily": False}) and not os.path.exists(archive)
    e("mailbox/configure", BOX)
    e("profile/backup-secure", {"path": archive, "phrase": PHRASE, "daily": True})
    e.state()
    assert os.path.exists(tmp_path / ("RC360-reprise-%s.rc360" % datetime.date.today().strftime("%Y%m%d")))  # the daily archive, by state
    e("dossier/save", {"ref": "TC-2", "eta": "2025-03-11", "available": False})
    before = e.state()["dossiers"]
    assert "Phrase de reprise incorrecte" in e.refused("profile/restore-secure", {"path": archive, "phrase": "une autre phrase bien longue", "daily": False})
    assert e.state()["dossiers"] == before
    e("profile/restore-secure", {"path": archive, "phrase": PHRASE, "daily": False})
    s = e.state()
    assert [x["ref"] for x in s["dossiers"]] == ["TC-1"] and os.listdir(tmp_path / "secure" / "safety")
    assert [a["enabled"] for a in s["mailbox"]["accounts"]] == [0]
    assert open(e("document/path", {"id": i, "path": str(tmp_path / "c2.txt")})["path"], "rb").read() == b"facture confidentielle"


def test_recovery_tool_restores_archive_on_a_new_windows_profile(engine, tmp_path):
    e = engine.start(profile=tmp_path / "secure", RC360_PROTECTED="1")
    d = e("dossier/save", {"ref": "TC-7", "eta": "2025-03-10", "available": True})["id"]
    i = doc(e, tmp_path, d, b"piece")
    e("profile/backup-secure", {"path": str(tmp_path / "a.rc360"), "phrase": PHRASE, "daily": False})
    env = dict(os.environ, RC360_PROFILE=str(tmp_path / "new"), RC360_USER="DOMAINE\\admin", RC360_DPAPI_DIR=str(tmp_path / "new-account"))
    tool = lambda pw: json.loads(subprocess.run([sys.executable, os.path.join(ROOT, "app", "recovery_tool.py")], input=json.dumps({"path": str(tmp_path / "a.rc360"), "password": pw}) + "\n",
                                                capture_output=True, text=True, env=env).stdout)
    assert tool("une phrase fausse mais longue")["ok"] is False
    assert tool(PHRASE) == {"ok": True}
    n = engine.start(profile=tmp_path / "new", RC360_DPAPI_DIR=str(tmp_path / "new-account"))
    assert [x["ref"] for x in n.state()["dossiers"]] == ["TC-7"] and n.state()["audit"][0]["action"] == "profile/recover"
    assert open(n("document/path", {"id": i, "path": str(tmp_path / "out")})["path"], "rb").read() == b"piece"
