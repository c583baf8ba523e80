"""Isolated recovery tool (RecoveryTool in the shell): one JSON line {path, password} on stdin, one line {ok: true} or {ok: false, error} on stdout.
Restores a sealed .rc360 archive into the profile without the engine running, after the loss of a Windows profile."""
import json, os, sys

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import core, backup


def main():
    sys.stdin.reconfigure(encoding="utf-8-sig")
    sys.stdout.reconfigure(encoding="utf-8")
    try:
        msg = json.loads(sys.stdin.readline())
        db = core.connect()
        backup.restore_secure(db, msg.get("path"), msg.get("password"))
        core.audit(db, "profile/recover", "Reprise par l’outil isolé : " + os.path.basename(str(msg.get("path"))) + " ; connexions et validations désactivées")
        db.commit()
        out = {"ok": True}
    except Exception as e:
        out = {"ok": False, "error": str(e) if isinstance(e, core.Refus) else "Reprise impossible : %s" % e}
    print(json.dumps(out, ensure_ascii=False), flush=True)


if __name__ == "__main__":
    main()
