-- SQLite schema of the engine (created on first start).
CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT);
CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY, value TEXT);
CREATE TABLE IF NOT EXISTS timers(key TEXT PRIMARY KEY, next TEXT);
CREATE TABLE IF NOT EXISTS users(name TEXT PRIMARY KEY, role TEXT NOT NULL, enabled INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS audit(id INTEGER PRIMARY KEY AUTOINCREMENT, ts TEXT, action TEXT, actor TEXT, detail TEXT, hash TEXT);
CREATE TRIGGER IF NOT EXISTS audit_no_update BEFORE UPDATE ON audit BEGIN SELECT RAISE(ABORT, 'Le journal d''audit ne se modifie pas.'); END;
CREATE TRIGGER IF NOT EXISTS audit_no_delete BEFORE DELETE ON audit BEGIN SELECT RAISE(ABORT, 'Le journal d''audit ne se supprime pas.'); END;
CREATE TABLE IF NOT EXISTS dossiers(id INTEGER PRIMARY KEY AUTOINCREMENT, ref TEXT NOT NULL, supplier TEXT, mode TEXT DEFAULT 'Maritime', eta TEXT,
  status TEXT DEFAULT 'Prévu', free_until TEXT, bex TEXT, orders REAL DEFAULT 0, units REAL DEFAULT 0, volume REAL DEFAULT 0,
  complexity TEXT DEFAULT 'Palettes mixtes', available INTEGER DEFAULT 0, updated TEXT);
