"""Engine core: profile, database, roles, audit, settings, estimates, secrets, the registries of actions and of state parts."""
import base64, datetime, hashlib, json, os, sqlite3, sys, unicodedata

APP = os.path.dirname(os.path.abspath(__file__))
ROOT = os.path.dirname(APP)
PHASES = ("Dépotage", "Pointage", "Rangement")
ACTIONS, STATE, PERIODIC, HOOKS = {}, [], [], {}
SECRET_KEYS = ("password", "secret", "bearer", "phrase")


class Refus(Exception):
    """A refusal whose message (in French) reaches the user."""


def profile_dir():
    base = os.environ.get("RC360_PROFILE") or (os.path.join(os.environ["LOCALAPPDATA"], "RC360") if os.name == "nt" and os.environ.get("LOCALAPPDATA") else os.path.expanduser("~/.rc360"))
    os.makedirs(os.path.join(base, "documents"), exist_ok=True)
    return base


def user():
    e = os.environ  # without RC360_USER (the recovery tool), the DOMAIN\user form that the shell sends
    return e.get("RC360_USER") or ("%s\\%s" % (e["USERDOMAIN"], e["USERNAME"]) if e.get("USERDOMAIN") and e.get("USERNAME") else e.get("USERNAME") or e.get("USER") or "utilisateur")


def connect():
    path = os.path.join(profile_dir(), "rc360.sqlite")
    db = sqlite3.connect(path)
    db.row_factory = sqlite3.Row
    schema(db)
    if meta(db, "encrypted") is None:
        meta(db, "encrypted", "1" if os.environ.get("RC360_PROTECTED") == "1" else "0")
    if db.execute("SELECT COUNT(*) FROM users").fetchone()[0] == 0:
        db.execute("INSERT INTO users(name, role, enabled) VALUES(?, 'Administrateur', 1)", (user(),))
    db.commit()
    return db


def meta(db, key, value=None):
    if value is not None:
        db.execute("INSERT OR REPLACE INTO meta(key, value) VALUES(?, ?)", (key, value))
    row = db.execute("SELECT value FROM meta WHERE key=?", (key,)).fetchone()
    return row[0] if row else None


def encrypted(db):
    """A protected profile (created with RC360_PROTECTED=1)."""
    return meta(db, "encrypted") == "1"


def schema(db):
    with open(os.path.join(APP, "schema.sql"), encoding="utf-8") as f:
        db.executescript(f.read())


def action(name, role="op", write=None):
    """Registers an action. role: read, op, fin, rh, resp (all but accounts), admin. Writes are audited."""
    def wrap(fn):
        ACTIONS[name] = (fn, role, role != "read" if write is None else write)
        return fn
    return wrap


def state_part(fn):
    STATE.append(fn)
    return fn


def periodic(fn):
    PERIODIC.append(fn)
    return fn


ROLES = {"Administrateur": {"read", "op", "fin", "rh", "resp", "admin"}, "Responsable": {"read", "op", "fin", "rh", "resp"},
         "Opérateur": {"read", "op"}, "Finance": {"read", "fin"}, "RH": {"read", "rh"}, "Lecture": {"read"}}


def account(db):
    row = db.execute("SELECT role, enabled FROM users WHERE name=?", (user(),)).fetchone()
    return (row["role"], bool(row["enabled"])) if row else ("Lecture", True)


def allowed(db):
    role, enabled = account(db)
    return sorted(n for n, (_, r, _) in ACTIONS.items() if enabled and r in ROLES.get(role, ()))


def now():
    return datetime.datetime.now().isoformat(timespec="seconds")


def later(seconds):
    """The time, as now() gives it, in `seconds` (next attempts and back-offs)."""
    return (datetime.datetime.now() + datetime.timedelta(seconds=seconds)).isoformat(timespec="seconds")


def snapshot(db):
    """The newest audit hash: it identifies the data, since every write adds an audit row."""
    last = db.execute("SELECT hash FROM audit ORDER BY id DESC LIMIT 1").fetchone()
    return last["hash"] if last else ""


def audit(db, name, detail=""):
    ts, actor = now(), user()
    digest = hashlib.sha256("|".join([snapshot(db), ts, name, actor, detail]).encode("utf-8")).hexdigest()
    db.execute("INSERT INTO audit(ts, action, actor, detail, hash) VALUES(?,?,?,?,?)", (ts, name, actor, detail, digest))


def call(db, name, payload):
    if name not in ACTIONS:
        raise Refus("Action inconnue : " + str(name))
    fn, role, write = ACTIONS[name]
    user_role, enabled = account(db)
    if not enabled:
        raise Refus("Compte désactivé : " + user())
    if role not in ROLES.get(user_role, ()):
        raise Refus("Action non autorisée pour le rôle " + user_role + " : " + name)
    payload = payload if isinstance(payload, dict) else {}
    ctx = {"detail": None}
    result = fn(db, payload, ctx) if fn.__code__.co_argcount > 2 else fn(db, payload)
    if write:
        audit(db, name, ctx["detail"] or ("id=%s " % payload["dossier"] if payload.get("dossier") not in (None, "") else "") + json.dumps({k: v for k, v in payload.items() if k not in SECRET_KEYS}, ensure_ascii=False, default=str)[:500])
    return result


def fold(t):
    """Text without accents, in lower case, to compare headers."""
    return unicodedata.normalize("NFKD", text(t)).encode("ascii", "ignore").decode().lower()


def working_days(a, b, holidays=()):
    """Days after a up to b (dates), Monday to Friday, less the holidays (yyyy-MM-dd)."""
    return sum(1 for i in range(1, (b - a).days + 1) if (a + datetime.timedelta(i)).weekday() < 5 and (a + datetime.timedelta(i)).isoformat() not in holidays)


# Values as the shell sends them: text with a comma or a point, dates yyyy-MM-dd, OUI/NON.
def num(v, default=0.0):
    if v is None or isinstance(v, bool):
        return default if v is None else float(v)
    if isinstance(v, (int, float)):
        return float(v)
    t = str(v).replace("\u00a0", "").replace(" ", "").replace("€", "").replace(",", ".")
    if t == "":
        return default
    try:
        return float(t)
    except ValueError:
        raise Refus("Nombre invalide : " + str(v))


def day(v):
    t = "" if v is None else str(v).strip()
    if t == "":
        return None
    try:
        return datetime.date.fromisoformat(t[:10]).isoformat()
    except ValueError:
        raise Refus("Date invalide (AAAA-MM-JJ attendu) : " + t)


def yes(v):
    return v if isinstance(v, bool) else str(v or "").strip().upper() in ("OUI", "O", "TRUE", "1", "YES")


def text(v):
    return "" if v is None else str(v).strip()


def rows(db, sql, args=()):
    return [dict(r) for r in db.execute(sql, args)]


def due(db, key, seconds):
    """True when the periodic job `key` is due; then schedules it `seconds` later."""
    t = datetime.datetime.now()
    row = db.execute("SELECT next FROM timers WHERE key=?", (key,)).fetchone()
    if row and row["next"] > t.isoformat():
        return False
    db.execute("INSERT OR REPLACE INTO timers(key, next) VALUES(?, ?)", (key, (t + datetime.timedelta(seconds=seconds)).isoformat()))
    return True


def sha256_file(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(1 << 16), b""):
            h.update(block)
    return h.hexdigest()


# Settings
DEFAULTS = {"hourly_rate": 24.0, "daily_capacity": 84.0, "daily_fee": 75.0, "budget": 250000.0, "abc_a": 80.0, "abc_b": 95.0, "annual_budget": 250000.0,
            "target_units_per_hp": 60.0, "dock_count": 2.0, "team_count": 2.0, "ais_url": "https://meri.digitraffic.fi/api/ais/v1/locations"}


def settings(db):
    out = dict(DEFAULTS)
    for r in db.execute("SELECT key, value FROM settings"):
        out[r["key"]] = json.loads(r["value"])
    return out


@action("settings/save", "resp")
def settings_save(db, p):
    for k, v in p.items():
        if k in DEFAULTS:
            db.execute("INSERT OR REPLACE INTO settings(key, value) VALUES(?, ?)", (k, json.dumps(v if isinstance(DEFAULTS[k], str) else num(v))))
    return settings(db)


# Estimates: the initial rules, in this one place; an active model (learning) calibrates them.
RULES = {"Dépotage": ("volume", 0.5), "Pointage": ("units", None), "Rangement": ("units", 1 / 90)}


def complexity_factor(c):
    c = (c or "").lower()
    return 1.0 if "homog" in c else 1.25 if "mixte" in c else 1.5


def initial_phases(d, s):
    f = complexity_factor(d.get("complexity"))
    out = {}
    for ph, (field, per) in RULES.items():
        per = per if per is not None else 1 / max(1.0, num(s.get("target_units_per_hp"), DEFAULTS["target_units_per_hp"]))
        out[ph] = round(num(d.get(field)) * per * f, 2)
    return out


def calibration(db):
    cal = HOOKS.get("calibration")
    return cal(db) if cal else None


def estimate(db, d, s=None, model=False):
    """model: the active calibration when the caller has it already (False: read it here)."""
    phases = initial_phases(d, s or settings(db))
    model = calibration(db) if model is False else model
    if model:
        phases = {ph: round(h * num(model.get(ph), 1), 2) for ph, h in phases.items()}
    return {"hours": round(sum(phases.values()), 2), "confidence": "Estimation du modèle local activé" if model else "Estimation par les règles initiales, non calibrées", "phases": phases}


def dossiers(db):
    s, model = settings(db), calibration(db)
    out = rows(db, "SELECT * FROM dossiers ORDER BY COALESCE(eta, '9999'), id")
    for d in out:
        d["available"] = bool(d["available"])
        d["estimate"] = estimate(db, d, s, model)
    return out


# Secrets: DPAPI on Windows, the stand-in of stubs/ elsewhere.
def _dpapi():
    if os.name == "nt":
        import ctypes
        from ctypes import wintypes

        class Blob(ctypes.Structure):
            _fields_ = [("cbData", wintypes.DWORD), ("pbData", ctypes.POINTER(ctypes.c_char))]

        def run(fn, data):
            buf = ctypes.create_string_buffer(data, len(data))
            out = Blob()
            if not fn(ctypes.byref(Blob(len(data), ctypes.cast(buf, ctypes.POINTER(ctypes.c_char)))), None, None, None, None, 0, ctypes.byref(out)):
                raise Refus("Protection Windows indisponible.")
            res = ctypes.string_at(out.pbData, out.cbData)
            ctypes.windll.kernel32.LocalFree(out.pbData)
            return res
        c = ctypes.windll.crypt32
        return (lambda b: run(c.CryptProtectData, b), lambda b: run(c.CryptUnprotectData, b))
    sys.path.insert(0, os.path.join(ROOT, "stubs"))
    import dpapi
    return dpapi.protect, dpapi.unprotect


def protect(data):
    return base64.b64encode(_dpapi()[0](data if isinstance(data, bytes) else data.encode("utf-8"))).decode("ascii")


def unprotect(blob):
    return _dpapi()[1](base64.b64decode(blob))


# The core's actions and state
@action("security/users", "admin", write=False)
def users(db, p):
    return [dict(r, enabled=bool(r["enabled"])) for r in rows(db, "SELECT name, role, enabled FROM users ORDER BY name")]


@action("security/save", "admin")
def users_save(db, p):
    name, role = text(p.get("name")), text(p.get("role")) or "Lecture"
    if not name:
        raise Refus("Indiquer le compte Windows (DOMAINE\\utilisateur).")
    if role not in ROLES:
        raise Refus("Rôle inconnu : " + role)
    db.execute("INSERT OR REPLACE INTO users(name, role, enabled) VALUES(?,?,?)", (name, role, 1 if yes(p.get("enabled", True)) else 0))
    return users(db, p)


@action("state", "read", write=False)
def state(db, p):
    for job in PERIODIC:
        try:
            job(db)
            db.commit()
        except Exception:
            db.rollback()
    out = {"exploitation": {"status": "Aucune lecture automatique active.", "monitoring": "Aucune surveillance active."}}  # the mailbox fills it when something runs
    out.update(dossiers=dossiers(db), settings=settings(db), allowed=allowed(db),
               audit=rows(db, "SELECT ts, action, actor, detail, hash FROM audit ORDER BY id DESC"),
               profile={"encrypted": encrypted(db)}, snapshot=snapshot(db))
    for part in STATE:
        part(db, out)
    return out
