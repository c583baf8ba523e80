"""Stand-in for Windows DPAPI (CryptProtectData / CryptUnprotectData) off Windows.
Protects data for the current account with a key kept outside the profile, in RC360_DPAPI_DIR
(default ~/.rc360-dpapi), as DPAPI keeps its key with the Windows account: a profile copied
elsewhere cannot read its secrets."""
import os
from cryptography.fernet import Fernet, InvalidToken


def _key():
    folder = os.environ.get("RC360_DPAPI_DIR") or os.path.expanduser("~/.rc360-dpapi")
    os.makedirs(folder, exist_ok=True)
    path = os.path.join(folder, "account.key")
    if not os.path.exists(path):
        with open(os.open(path, os.O_WRONLY | os.O_CREAT | os.O_EXCL, 0o600), "wb") as f:
            f.write(Fernet.generate_key())
    with open(path, "rb") as f:
        return Fernet(f.read())


def protect(data):
    return _key().encrypt(data)


def unprotect(data):
    try:
        return _key().decrypt(data)
    except InvalidToken:
        raise ValueError("Secret protégé pour un autre compte Windows : illisible.")
