"""Backups and restores: plain packages and SQLite copies, the protected profile's documents, sealed recovery archives."""
import base64, datetime, io, os, shutil, sqlite3, tempfile, zipfile
from cryptography.fernet import Fernet, InvalidToken
from cryptography.hazmat.primitives.kdf.scrypt import Scrypt
from core import action, periodic, Refus, audit, meta, encrypted, protect, unprotect, profile_dir, schema, yes, text

MAGIC = b"RC360-REPRISE-1\n"


# Documents of a protected profile: encrypted with a key protected for the Windows account.
def document_key(db, renew=False):
    blob = None if renew else meta(db, "document_key")
    if blob is None:
        blob = meta(db, "document_key", protect(Fernet.generate_key()))
    return Fernet(unprotect(blob))


def seal(db, data):
    return document_key(db).encrypt(data) if encrypted(db) else data


def unseal(db, data):
    return document_key(db).decrypt(data) if encrypted(db) else data


def documents_dir():
    return os.path.join(profile_dir(), "documents")


def package(db, clear=False):
    """The database, copied consistently, and the documents (decrypted when clear) as zip bytes."""
    db.commit()
    with tempfile.TemporaryDirectory() as tmp:
        copy = sqlite3.connect(os.path.join(tmp, "rc360.sqlite"))
        db.backup(copy)
        copy.close()
        buf = io.BytesIO()
        with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
            z.write(os.path.join(tmp, "rc360.sqlite"), "rc360.sqlite")
            for name in sorted(os.listdir(documents_dir())):
                with open(os.path.join(documents_dir(), name), "rb") as f:
                    z.writestr("documents/" + name, unseal(db, f.read()) if clear else f.read())
    return buf.getvalue()


def safety_copy(db):
    folder = os.path.join(profile_dir(), "safety")
    os.makedirs(folder, exist_ok=True)
    path = os.path.join(folder, "avant-restauration-%s.zip" % datetime.datetime.now().strftime("%Y%m%d-%H%M%S-%f"))
    with open(path, "wb") as f:
        f.write(package(db))
    return path


def checked(data):
    """Opens zip bytes in an isolated folder and checks the database; returns the folder (caller removes it)."""
    tmp = tempfile.mkdtemp()
    try:
        with zipfile.ZipFile(io.BytesIO(data)) as z:
            if z.testzip() is not None or "rc360.sqlite" not in z.namelist():
                raise Refus("Sauvegarde incomplète ou endommagée.")
            z.extractall(tmp)
        copy = sqlite3.connect(os.path.join(tmp, "rc360.sqlite"))
        ok = copy.execute("PRAGMA integrity_check").fetchone()[0] == "ok" and copy.execute("SELECT COUNT(*) FROM sqlite_master WHERE name='dossiers'").fetchone()[0]
        copy.close()
        if not ok:
            raise Refus("La base de la sauvegarde est illisible.")
        return tmp
    except (zipfile.BadZipFile, sqlite3.DatabaseError, Refus) as e:
        shutil.rmtree(tmp)  # no extracted (decrypted) copy left behind
        raise e if isinstance(e, Refus) else Refus("Sauvegarde illisible.")


def replace(db, folder, clear=False):
    """Replaces the live database and the documents by those of a checked folder (documents in clear: sealed again for this account)."""
    db.commit()
    src = sqlite3.connect(os.path.join(folder, "rc360.sqlite"))
    src.backup(db)
    src.close()
    schema(db)
    docs, new = documents_dir(), os.path.join(folder, "documents")
    reseal = clear and encrypted(db)
    if reseal:
        document_key(db, renew=True)
    if not os.path.isdir(new):  # a SQLite copy alone (or no document): the documents in place stay
        return
    for name in os.listdir(docs):
        os.remove(os.path.join(docs, name))
    for name in os.listdir(new):
        with open(os.path.join(new, name), "rb") as f, open(os.path.join(docs, name), "wb") as out:
            out.write(seal(db, f.read()) if reseal else f.read())


@action("backup/package", "resp")
def backup_package(db, p):
    with open(p["path"], "wb") as f:
        f.write(package(db))
    return {"path": p["path"]}


@action("backup/export", "resp")
def backup_export(db, p):
    db.commit()
    out = sqlite3.connect(p["path"])
    db.backup(out)
    out.close()
    return {"path": p["path"]}


def restore_plain(db, data):
    folder = checked(data)
    try:
        safety = safety_copy(db)
        replace(db, folder)
    finally:
        shutil.rmtree(folder)
    return {"safety": safety}


@action("restore/package", "resp")
def restore_package(db, p):
    with open(p["path"], "rb") as f:
        return restore_plain(db, f.read())


@action("restore/path", "resp")
def restore_path(db, p):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w") as z:
        z.write(p["path"], "rc360.sqlite")
    return restore_plain(db, buf.getvalue())


# Sealed recovery archives (.rc360): the clear package encrypted with a key derived from the phrase.
def phrase_key(phrase, salt):
    if len(phrase or "") < 20:
        raise Refus("La phrase de reprise doit compter au moins 20 caractères.")
    return Fernet(base64.urlsafe_b64encode(Scrypt(salt=salt, length=32, n=2 ** 15, r=8, p=1).derive(phrase.encode("utf-8"))))


def open_archive(path, phrase):
    with open(path, "rb") as f:
        data = f.read()
    if not data.startswith(MAGIC):
        raise Refus("Ce fichier n’est pas une archive de reprise RC360.")
    salt = data[len(MAGIC):len(MAGIC) + 16]
    try:
        return phrase_key(phrase, salt).decrypt(data[len(MAGIC) + 16:])
    except InvalidToken:
        raise Refus("Phrase de reprise incorrecte ou archive modifiée : rien n’a été changé.")


def write_archive(db, path, phrase):
    salt = os.urandom(16)
    data = MAGIC + salt + phrase_key(phrase, salt).encrypt(package(db, clear=True))  # a refused phrase leaves the file untouched
    with open(path, "wb") as f:
        f.write(data)
    shutil.rmtree(checked(open_archive(path, phrase)))


@action("profile/backup-secure", "resp")
def backup_secure(db, p, ctx):
    write_archive(db, p["path"], p.get("phrase"))
    if yes(p.get("daily")):
        meta(db, "daily_folder", os.path.dirname(os.path.abspath(p["path"])))
        meta(db, "daily_phrase", protect(p["phrase"]))
    ctx["detail"] = "Archive de reprise vérifiée : " + os.path.basename(p["path"]) + (" ; quotidienne" if yes(p.get("daily")) else "")
    return {"path": p["path"]}


def restore_secure(db, path, phrase):
    """Checks the archive in an isolated folder, keeps the previous profile, replaces it, disables connections and validated drafts."""
    folder = checked(open_archive(path, phrase))
    try:
        safety = safety_copy(db)
        replace(db, folder, clear=True)
    finally:
        shutil.rmtree(folder)
    for sql in ("UPDATE mail_accounts SET enabled=0, status='Inactive'", "UPDATE api_connections SET enabled=0", "UPDATE mail_drafts SET status='Brouillon' WHERE status='Validé'"):
        db.execute(sql)
    for key in ("daily_folder", "daily_phrase"):
        db.execute("DELETE FROM meta WHERE key=?", (key,))
    return {"safety": safety}


@action("profile/restore-secure", "resp")
def profile_restore_secure(db, p, ctx):
    ctx["detail"] = "Reprise chiffrée : " + os.path.basename(text(p.get("path"))) + " ; connexions et validations désactivées"
    return restore_secure(db, p["path"], p.get("phrase"))


@periodic
def daily_archive(db):
    folder = meta(db, "daily_folder")
    if folder and meta(db, "daily_last") != datetime.date.today().isoformat():
        path = os.path.join(folder, "RC360-reprise-%s.rc360" % datetime.date.today().strftime("%Y%m%d"))
        write_archive(db, path, unprotect(meta(db, "daily_phrase")).decode("utf-8"))
        meta(db, "daily_last", datetime.date.today().isoformat())
        audit(db, "profile/backup-secure", "Archive de reprise quotidienne : " + os.path.basename(path))
