import json


def test_search_findings_confirmation_and_fees(engine):
    engine("tariffGrid", {"id": "new:T", "name": "Terminal Nord", "category": "Magasinage portuaire", "company": "Terminal Nord", "terminal": "TN", "container_type": "40 HC",
                          "free_days": "0", "calendar": "Calendaires", "holidays": "", "source": "Contrat", "validated": "OUI", "valid_from": "2025-01-01", "valid_until": "",
                          "bands": json.dumps([{"from": 1, "until": 4, "rate": 30}, {"from": 5, "until": 0, "rate": 60}]), "editor": "Responsable logistique"})
    sid = engine("carrier/create", {"tc": "MSCU 1234565", "ref": "", "window_start": "", "window_end": ""})["id"]
    engine("carrier/period", {"search": sid, "window_start": "2025-03-01", "window_end": "2025-03-20"})
    s = engine.state()["carrier_discovery"]
    assert (s["searches"][0]["owner"], s["searches"][0]["carrier"], s["searches"][0]["window_end"]) == ("MSCU", "", "2025-03-20")
    assert "propriétaire" in s["searches"][0]["status"] and s["cost_requirements"]
    found = {}
    for carrier, outcome in (("Maersk", "Négatif"), ("MSC", "Positif")):
        found[outcome] = engine("carrier/finding", {"search": sid, "carrier": carrier, "outcome": outcome, "source": "site officiel", "access": "Consultation directe",
                                                    "automatic": "à vérifier", "proof": "capture", "voyage": "FA1", "event_date": "2025-03-10"})["id"]
    fee = {"search": sid, "grid": "new:T", "pickup_at": "2025-03-21 09:30", "days": "6", "wagons": ""}
    assert "Confirmez" in engine.refused("carrier/fees", fee)
    assert "positif" in engine.refused("carrier/confirm", {"find": found["Négatif"], "reason": "x"})
    engine("carrier/confirm", {"find": found["Positif"], "reason": "voyage FA1 rapproché"})
    s = engine.state()
    assert (s["carrier_discovery"]["searches"][0]["carrier"], s["carrier_discovery"]["searches"][0]["status"]) == ("MSC", "Confirmée")
    assert "voyage FA1 rapproché" in s["audit"][0]["detail"]
    assert engine("carrier/fees", fee) == {"amount": 4 * 30 + 2 * 60, "grid": "Terminal Nord", "grid_version": 1, "grid_valid": "du 2025-01-01 au …",
                                           "trigger": "2025-03-21 09:30"}
