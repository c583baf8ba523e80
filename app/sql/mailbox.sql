-- Professional mailbox and local e-mail notifications (issue 11). The secret column holds the protected password only.
CREATE TABLE IF NOT EXISTS mail_accounts(id INTEGER PRIMARY KEY AUTOINCREMENT, address TEXT, imap_host TEXT, smtp_host TEXT, smtp_port INTEGER DEFAULT 465,
  username TEXT, folder TEXT DEFAULT 'INBOX', evidence TEXT, authorized INTEGER DEFAULT 0, enabled INTEGER DEFAULT 0, secret TEXT, status TEXT,
  last_uid INTEGER DEFAULT 0, next_read TEXT, failures INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS mail_messages(id INTEGER PRIMARY KEY AUTOINCREMENT, account INTEGER, uid INTEGER, ts TEXT, path TEXT, sha256 TEXT,
  dossier INTEGER, linked INTEGER, classification TEXT, justification TEXT);
CREATE TABLE IF NOT EXISTS mail_drafts(id INTEGER PRIMARY KEY AUTOINCREMENT, account INTEGER, dossier INTEGER, recipient TEXT, subject TEXT, body TEXT,
  status TEXT DEFAULT 'Brouillon', sha256 TEXT, ts TEXT, approved_by TEXT, approved_at TEXT, sent_at TEXT);
CREATE TABLE IF NOT EXISTS notif_watches(id INTEGER PRIMARY KEY AUTOINCREMENT, link INTEGER, folder TEXT, sender TEXT, destination TEXT,
  period_start TEXT, period_end TEXT, authorized INTEGER DEFAULT 0, enabled INTEGER DEFAULT 0, status TEXT, last_success TEXT, next_attempt TEXT,
  failures INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS notif_receipts(id INTEGER PRIMARY KEY AUTOINCREMENT, watch INTEGER, status TEXT, reason TEXT, ts TEXT, sha256 TEXT, path TEXT);
