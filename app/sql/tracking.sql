-- Maritime tracking (issue 9).
CREATE TABLE IF NOT EXISTS links(id INTEGER PRIMARY KEY AUTOINCREMENT, dossier INTEGER NOT NULL, carrier TEXT, kind TEXT, reference TEXT);
CREATE TABLE IF NOT EXISTS observations(id INTEGER PRIMARY KEY AUTOINCREMENT, link INTEGER NOT NULL, external_id TEXT, milestone TEXT, event_status TEXT,
  event_time TEXT, eta TEXT, previous_eta TEXT, retrieved TEXT, source TEXT, raw TEXT, conflict INTEGER DEFAULT 0, replaced INTEGER DEFAULT 0,
  decision TEXT DEFAULT '', reason TEXT);
CREATE TABLE IF NOT EXISTS alerts(id INTEGER PRIMARY KEY AUTOINCREMENT, category TEXT, message TEXT, status TEXT DEFAULT 'Ouverte', ts TEXT, dossier INTEGER, observation INTEGER);
CREATE TABLE IF NOT EXISTS eta_jobs(id INTEGER PRIMARY KEY AUTOINCREMENT, observation INTEGER, status TEXT DEFAULT 'En attente', ts TEXT);
CREATE TABLE IF NOT EXISTS file_watches(kind TEXT, path TEXT, source TEXT, format TEXT, enabled INTEGER DEFAULT 1, sha256 TEXT,
  last_checked TEXT, next_attempt TEXT, failures INTEGER DEFAULT 0, last_success TEXT, PRIMARY KEY(kind, path));
CREATE TABLE IF NOT EXISTS eta_updates(id INTEGER PRIMARY KEY AUTOINCREMENT, dossier INTEGER, ref TEXT, event TEXT, event_date TEXT, eta TEXT, previous_eta TEXT,
  status TEXT, source TEXT, path TEXT, ts TEXT);
CREATE TABLE IF NOT EXISTS tracking_drafts(id INTEGER PRIMARY KEY AUTOINCREMENT, dossier INTEGER, observation INTEGER, recipient TEXT, subject TEXT, body TEXT,
  path TEXT, status TEXT DEFAULT 'Brouillon', ts TEXT);
CREATE TABLE IF NOT EXISTS draft_reviews(communication INTEGER PRIMARY KEY, sha256 TEXT, approved INTEGER, actor TEXT, ts TEXT);
