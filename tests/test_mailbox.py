import json, os, sqlite3, subprocess, sys
import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
MAIL = "From: Transitaire <ops@fwd.example>\nSubject: Re: arrivee\nDate: Mon, 03 Mar 2025 10:00:00 +0100\n\nLe conteneur du dossier ARR-001 arrive.\n"
NOTE = "From: {} \nSubject: MSCU1234567\nDate: Tue, 04 Mar 2025 08:00:00 +0100\nMessage-ID: <{}@msc.example>\n\nMSCU1234567 vers FRLEH\nETA : 2025-03-14 06:30\n"


@pytest.fixture
def box(engine, tmp_path):
    """The mail stub on free ports, an engine trusting its certificate, an account configured and two dossiers."""
    folder = tmp_path / "box"
    folder.mkdir()
    stub = subprocess.Popen([sys.executable, os.path.join(ROOT, "stubs", "mailserver.py"), "--folder", str(folder), "--user", "recep", "--password", "pw-Secret42"],
                            stdout=subprocess.PIPE, text=True)
    ports = dict(w.split("=", 1) for w in stub.stdout.readline().split()[1:])
    e = engine.start("DOMAINE\\admin", SSL_CERT_FILE=ports["cert"])
    ids = [e("dossier/save", {"ref": r, "supplier": "Acme", "eta": "2025-03-10", "available": False})["id"] for r in ("ARR-001", "ARR-002")]
    e("mailbox/configure", {"address": "recep@site.example", "imap_host": "127.0.0.1:" + ports["imap"], "smtp_host": "127.0.0.1", "smtp_port": ports["smtp"],
                            "username": "recep", "folder": "INBOX", "evidence": "Accord DSI", "authorized": True, "enabled": True, "password": "pw-Secret42"})
    yield e, folder, ids
    stub.kill()
    stub.wait()


def test_configure_read_and_link(box):
    e, folder, ids = box
    (folder / "a.eml").write_text(MAIL)
    (folder / "0.eml").write_bytes(b"From: x@y.example\nContent-Type: text/plain; charset=unknown-8bit\n\nh\xe9\n")  # an unknown charset stalls nothing
    account = e.state()["mailbox"]["accounts"][0]
    e("mailbox/configure", dict(account, authorized=True, enabled=True))  # editing without a password keeps the stored one
    assert "2 message(s)" in e("mailbox/read", {})["status"]
    assert "skipped" in e("mailbox/read", {})
    msg = e.state()["mailbox"]["messages"][0]
    assert (msg["dossier_ref"], msg["classification"], len(msg["sha256"])) == ("ARR-001", "Dossier proposé", 64)
    m = e("mailbox/message", {"id": msg["id"]})
    assert (m["subject"], m["sender"], m["body"].strip()) == ("Re: arrivee", "Transitaire <ops@fwd.example>", "Le conteneur du dossier ARR-001 arrive.")
    e("mailbox/link", {"message_id": str(msg["id"]), "dossier": ids[1], "justification": "Réponse pour ARR-002"})
    s = e.state()
    assert s["mailbox"]["messages"][0]["dossier_ref"] == "ARR-002"
    assert "proposition initiale : ARR-001" in s["audit"][0]["detail"]
    assert "pw-Secret42" not in json.dumps(s, ensure_ascii=False)
    e("mailbox/configure", dict(account, authorized=True, enabled=True))  # the same folder: nothing read again
    assert "0 message(s)" in e("mailbox/read", {})["status"]
    e("mailbox/configure", dict(account, folder="Archives", authorized=True, enabled=True))  # another folder: read from its first message
    assert "2 message(s)" in e("mailbox/read", {})["status"]


def test_draft_approved_then_sent(box, engine):
    e, folder, ids = box
    first = e("mailbox/draft", {"recipient": "ops@fwd.example", "purpose": "Relance", "note": "Terminal ?", "account": 1, "dossier": ids[0]})["id"]
    r = e("mailbox/review", {"id": first})
    assert (r["subject"], r["status"]) == ("Relance — dossier ARR-001", "Brouillon") and "2025-03-10" in r["body"] and "Terminal ?" in r["body"]
    assert "Validé" in e.refused("mailbox/send", {"id": first, "sha256": r["sha256"], "confirmed": True})
    db = sqlite3.connect(engine.profile / "rc360.sqlite")
    db.execute("UPDATE mail_drafts SET body=body||' modifié' WHERE id=?", (first,))
    db.commit()
    assert "changé" in e.refused("mailbox/approve", {"id": first, "sha256": r["sha256"], "approved": True})
    d = e("mailbox/draft", {"recipient": "ops@fwd.example", "purpose": "Demande", "note": "", "account": 1, "dossier": ids[0]})["id"]
    r = e("mailbox/review", {"id": d})
    e("mailbox/approve", {"id": d, "sha256": r["sha256"], "approved": True})
    assert e("mailbox/review", {"id": d})["status"] == "Validé"
    assert e("mailbox/send", {"id": d, "sha256": r["sha256"], "confirmed": True})["status"] == "Envoyé"
    sent = list((folder / "sent").glob("*.eml"))
    assert len(sent) == 1 and b"To: ops@fwd.example" in sent[0].read_bytes()
    assert e.state()["mailbox"]["drafts"][0]["status"] == "Envoyé"


def test_notifications_become_proposed_observations(engine, tmp_path):
    d = engine("dossier/save", {"ref": "ARR-001", "eta": "2025-03-10", "available": False})["id"]
    link = engine("tracking/link", {"ref": "ARR-001", "carrier": "MSC", "kind": "TC", "reference": "MSCU1234567", "dossier": d})["id"]
    (tmp_path / "n").mkdir()
    (tmp_path / "n" / "ok.eml").write_text(NOTE.format("notify@msc.example", 1))
    (tmp_path / "n" / "other.eml").write_text(NOTE.format("spoof@other.example", 2))
    engine("notifications/configure", {"folder": str(tmp_path / "n"), "sender": "notify@msc.example", "destination": "FRLEH", "start": "2025-03-01",
                                       "end": "2025-03-31", "authorized": "OUI", "enabled": "OUI", "tracking": link})
    assert "2 message(s)" in engine("notifications/read", {})["status"]
    s = engine.state()
    assert [(o["eta"], o["decision"]) for o in s["tracking"]["observations"]] == [("2025-03-14", "")]
    assert sorted(r["status"] for r in s["notifications"]["receipts"]) == ["Observation proposée", "À vérifier"]
    assert "spoof@other.example" in s["notifications"]["receipts"][0]["reason"]
    assert [p["ref"] for p in s["mailbox"]["proposals"]] == ["ARR-001"]
    w = s["notifications"]["watches"][0]
    assert (w["reference"], w["enabled"], w["destination"]) == ("MSCU1234567", 1, "FRLEH") and "dossier" in s["exploitation"]["monitoring"]
    engine("notifications/toggle", {"id": w["id"], "enabled": False})
    assert engine.state()["notifications"]["watches"][0]["enabled"] == 0


def test_notification_saved_with_crlf_lines_is_read(engine, tmp_path):
    d = engine("dossier/save", {"ref": "ARR-001", "eta": "2025-03-10", "available": False})["id"]
    link = engine("tracking/link", {"ref": "ARR-001", "carrier": "MSC", "kind": "TC", "reference": "MSCU1234567", "dossier": d})["id"]
    (tmp_path / "n").mkdir()
    (tmp_path / "n" / "crlf.eml").write_bytes(NOTE.format("notify@msc.example", 1).replace("\n", "\r\n").encode())
    engine("notifications/configure", {"folder": str(tmp_path / "n"), "sender": "notify@msc.example", "destination": "FRLEH", "start": "2025-03-01",
                                       "end": "2025-03-31", "authorized": "OUI", "enabled": "OUI", "tracking": link})
    engine("notifications/read", {})
    assert [r["status"] for r in engine.state()["notifications"]["receipts"]] == ["Observation proposée"]
