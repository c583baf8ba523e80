import json, os, subprocess, sys
import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))


def arri(eid, when, port):
    return {"eventID": eid, "eventType": "TRANSPORT", "eventClassifierCode": "EST", "transportEventTypeCode": "ARRI", "eventDateTime": when + "T08:00:00+01:00",
            "eventCreatedDateTime": "2025-03-01T10:00:00Z", "transportCall": {"UNLocationCode": port, "vessel": {"vesselName": "MSC ANNA"}}}


@pytest.fixture
def stub(tmp_path):
    procs = []

    def start(name, data, *args):
        (tmp_path / name).write_text(json.dumps(data))
        procs.append(subprocess.Popen([sys.executable, os.path.join(ROOT, "stubs", name + ".py"), str(tmp_path / name), *args, "0", str(tmp_path)],
                                      stdout=subprocess.PIPE, text=True))
        return procs[-1].stdout.readline().split()[2:]
    yield start
    for p in procs:
        p.kill()
        p.wait()


def api(carrier, url, key, **form):
    return dict({"carrier": carrier, "endpoint": url, "header": "KeyId", "evidence": "Accord 2025", "expires": "", "interval_seconds": "900", "daily_limit": "2",
                 "booking_param": "carrierBookingReference", "bl_param": "transportDocumentReference", "enabled": True, "authorized": True,
                 "secret": key, "bearer": ""}, **form)


def links(e, *refs):
    d = e("dossier/save", {"ref": "D1", "supplier": "", "mode": "Maritime", "eta": "2025-03-08", "status": "Prévu", "available": False})["id"]
    return [e("tracking/link", {"ref": "D1", "carrier": c, "kind": "TC", "reference": r, "dossier": d})["id"] for c, r in refs]


def test_api_configure_watch_read_into_observation(engine, stub):
    url, cert = stub("carrier_api", {"MSCU1234565": [arri("e1", "2025-03-10", "FRLEH"), arri("e2", "2025-03-05", "NLRTM"), arri("e3", "2025-06-01", "FRLEH")]},
                     "KeyId", "good-key")
    e = engine.start(SSL_CERT_FILE=cert)
    (link,) = links(e, ("MSC", "MSCU1234565"))
    assert "300" in e.refused("api/configure", api("MSC", url, "bad-key", interval_seconds="200"))
    e("api/configure", api("MSC", url, "bad-key"))
    e("api/watch", {"destination": "frleh", "window_start": "2025-03-01", "window_end": "2025-03-31", "enabled": "OUI", "link": link})
    assert "HTTP 401" in e("api/read", {})["status"]  # wrong key refused by the stub and reported
    assert "prochaine tentative" in e("api/read", {})["skipped"]
    e("api/configure", api("MSC", url, "good-key"))
    assert "ETA 2025-03-10 à FRLEH proposée" in e("api/read", {})["status"]
    # the arrival at another port and the one outside the window are not proposed
    assert [(o["eta"], o["event_status"], o["source"], o["decision"]) for o in e.state()["tracking"]["observations"]] == [("2025-03-10", "Estimée", "API DCSA MSC", "")]
    assert "plafond journalier atteint (2 appels)" in e("api/read", {})["skipped"]
    e("api/toggle", {"carrier": "MSC", "enabled": False})
    s = e.state()
    c, w = s["api_connectors"]["connections"], s["api_connectors"]["watches"]
    assert (c[0]["enabled"], c[0]["calls"], w[0]["destination"], w[0]["reference"]) == (0, 2, "FRLEH", "MSCU1234565")
    assert "good-key" not in json.dumps(s) and "bad-key" not in json.dumps(s)


def test_api_unknown_reference_or_empty_answer_excludes_nothing(engine, stub):
    url, cert = stub("carrier_api", {"MSCU0000000": []}, "Consumer-Key", "k")
    e = engine.start(SSL_CERT_FILE=cert)
    ids = links(e, ("Maersk", "MSKU0000001"), ("MSC", "MSCU0000000"))
    for carrier, link in zip(("Maersk", "MSC"), ids):
        e("api/configure", api(carrier, url, "k", header="Consumer-Key"))
        e("api/watch", {"destination": "FRLEH", "window_start": "2025-03-01", "window_end": "2025-03-31", "enabled": "OUI", "link": link})
    assert sorted(e("api/read", {})["status"].split(" : ", 1)[1] for _ in ids) == [
        "Référence inconnue de l’API (404) : la compagnie n’est pas exclue.", "Réponse vide : la compagnie n’est pas exclue."]


def test_ais_read_every_15_minutes(engine, stub):
    feature = lambda m, ms: {"mmsi": m, "geometry": {"coordinates": [24.95, 60.16]}, "properties": {"mmsi": m, "timestampExternal": ms}}
    url, cert = stub("ais_api", {"type": "FeatureCollection", "features": [feature(230000001, 1741600000000), feature(265000002, 1741600060000)]})
    e = engine.start(SSL_CERT_FILE=cert)
    e("settings/save", {"ais_url": url})
    assert e("ais/read", {}) == {"ok": True, "count": 2}
    assert "15 minutes" in e("ais/read", {})["skipped"]
    e("ais/control", {"enabled": True})
    ais = e.state()["ais"]
    assert ais["control"]["enabled"] == 1 and "CC 4.0 BY" in ais["attribution"]
    p = ais["positions"][0]
    assert (p["mmsi"], p["longitude"], p["latitude"], p["event_utc"], len(ais["positions"])) == (265000002, 24.95, 60.16, "2025-03-10T09:47:40Z", 2)
