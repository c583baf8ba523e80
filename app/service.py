"""The engine: one JSON line in ({"action", "payload"}), one JSON line out ({"ok", "result"} or {"ok": false, "error"})."""
import importlib, json, os, sys

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import core

MODULES = ("dossiers", "historical", "planning", "finance", "learning", "tracking", "carriers", "mailbox", "connectors", "backup")
for m in MODULES:
    importlib.import_module(m)


def answer(db, line):
    try:
        msg = json.loads(line)
        result = core.call(db, msg.get("action"), msg.get("payload"))
        db.commit()
        return {"ok": True, "result": result}
    except Exception as e:
        db.rollback()
        return {"ok": False, "error": str(e) if isinstance(e, core.Refus) else "Erreur : %s" % e}


def main():
    sys.stdin.reconfigure(encoding="utf-8-sig")
    sys.stdout.reconfigure(encoding="utf-8")
    db = core.connect()
    for line in sys.stdin:
        if line.strip():
            print(json.dumps(answer(db, line.lstrip("\ufeff")), ensure_ascii=False, default=str), flush=True)


if __name__ == "__main__":
    main()
