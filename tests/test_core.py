import sqlite3
import pytest

KEYS = ("dossiers settings historical ranked abc content documents transport blocks resources tariffs finance providers audit imports "
        "learning tracking maritime carrier_discovery mailbox notifications api_connectors ais profile exploitation allowed snapshot").split()


def test_empty_profile_state_has_every_key(engine):
    s = engine.state()
    assert [k for k in KEYS if k not in s] == []
    assert s["dossiers"] == [] and s["historical"]["count"] == 0 and s["profile"]["encrypted"] is False
    assert len(s["resources"]["backlog"]["Dépotage"]) == 365
    assert "settings/save" in s["allowed"] and s["settings"]["hourly_rate"] > 0
    assert engine.refused("nope") == "Action inconnue : nope"
    assert engine.state()["settings"]  # the process keeps serving after a failure


def test_settings_cards_save_partial_sets(engine):
    engine("settings/save", {"hourly_rate": "25,5", "daily_capacity": "90", "daily_fee": "80", "budget": "1000"})
    engine("settings/save", {"abc_a": "70", "abc_b": "90"})
    s = engine.state()["settings"]
    assert (s["hourly_rate"], s["daily_capacity"], s["abc_a"], s["abc_b"]) == (25.5, 90, 70, 90)
    assert "nombre" in engine.refused("settings/save", {"budget": "beaucoup"}).lower()


def test_first_user_is_admin_and_roles_restrict(engine):
    assert engine("security/users") == [{"name": "DOMAINE\\admin", "role": "Administrateur", "enabled": True}]
    engine("security/save", {"name": "DOMAINE\\lea", "role": "Lecture", "enabled": True})
    engine("security/save", {"name": "DOMAINE\\rh", "role": "RH", "enabled": True})
    engine("security/save", {"name": "DOMAINE\\off", "role": "Responsable", "enabled": False})
    lea = engine.start("DOMAINE\\lea")
    assert "settings/save" not in lea.state()["allowed"]
    assert "non autorisée" in lea.refused("settings/save", {"budget": "1"})
    assert "non autorisée" in engine.start("DOMAINE\\rh").refused("security/save", {"name": "x", "role": "Administrateur"})
    off = engine.start("DOMAINE\\off")
    assert "désactivé" in off.refused("state")
    assert "Rôle inconnu" in engine.refused("security/save", {"name": "x", "role": "Chef"})


def test_audit_chained_and_protected(engine):
    engine("settings/save", {"budget": "1"})
    engine("settings/save", {"budget": "2"})
    audit = engine.state()["audit"]
    assert [a["action"] for a in audit[:2]] == ["settings/save", "settings/save"] and audit[0]["hash"] != audit[1]["hash"]
    assert engine.state()["snapshot"] == audit[0]["hash"]
    db = sqlite3.connect(engine.profile / "rc360.sqlite")
    for sql in ("UPDATE audit SET detail='x'", "DELETE FROM audit"):
        with pytest.raises(sqlite3.DatabaseError):
            db.execute(sql)
