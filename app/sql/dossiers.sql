-- Dossiers: content lines, transport events, documents, directory, import lots.
CREATE TABLE IF NOT EXISTS content(id INTEGER PRIMARY KEY AUTOINCREMENT, dossier_id INTEGER NOT NULL, bex TEXT, order_ref TEXT, sku TEXT, description TEXT,
  quantity REAL, value REAL, annual_consumption REAL, stock REAL, daily_consumption REAL, pending REAL, source TEXT);
CREATE TABLE IF NOT EXISTS transport(id INTEGER PRIMARY KEY AUTOINCREMENT, dossier_id INTEGER NOT NULL, event_date TEXT, event TEXT, source TEXT, reliability TEXT);
CREATE TABLE IF NOT EXISTS documents(id INTEGER PRIMARY KEY AUTOINCREMENT, dossier_id INTEGER NOT NULL, name TEXT, source TEXT, ts TEXT, sha256 TEXT, stored TEXT);
CREATE TABLE IF NOT EXISTS providers(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, category TEXT, email TEXT, phone TEXT, notes TEXT);
-- items: JSON [[dossier id, replaced values or null when the lot created it], ...]; mark: last audit id before the lot.
CREATE TABLE IF NOT EXISTS imports(id INTEGER PRIMARY KEY AUTOINCREMENT, filename TEXT, sheet TEXT, ts TEXT, undone INTEGER DEFAULT 0, mark INTEGER, items TEXT);
