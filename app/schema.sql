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

-- dossiers
CREATE TABLE IF NOT EXISTS content(id INTEGER PRIMARY KEY AUTOINCREMENT, dossier_id INTEGER NOT NULL, bex TEXT, order_ref TEXT, sku TEXT, description TEXT,
  quantity REAL, value REAL, annual_consumption REAL, stock REAL, daily_consumption REAL, pending REAL, source TEXT);
CREATE TABLE IF NOT EXISTS transport(id INTEGER PRIMARY KEY AUTOINCREMENT, dossier_id INTEGER NOT NULL, event_date TEXT, event TEXT, source TEXT, reliability TEXT);
CREATE TABLE IF NOT EXISTS documents(id INTEGER PRIMARY KEY AUTOINCREMENT, dossier_id INTEGER NOT NULL, name TEXT, source TEXT, ts TEXT, sha256 TEXT, stored TEXT);
CREATE TABLE IF NOT EXISTS providers(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, category TEXT, email TEXT, phone TEXT, notes TEXT);
CREATE TABLE IF NOT EXISTS imports(id INTEGER PRIMARY KEY AUTOINCREMENT, filename TEXT, sheet TEXT, ts TEXT, undone INTEGER DEFAULT 0, mark INTEGER, items TEXT);

-- historical
CREATE TABLE IF NOT EXISTS historical_books(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, path TEXT, sha256 TEXT, ts TEXT, summary TEXT);
CREATE TABLE IF NOT EXISTS historical_rows(id INTEGER PRIMARY KEY AUTOINCREMENT, book INTEGER NOT NULL, sheet TEXT, source_row TEXT, ref TEXT, mode TEXT,
  complexity TEXT, order_ref TEXT, supplier TEXT, bex TEXT, volume, weight, vessel TEXT, activity TEXT, info TEXT, pallets, packages, embark TEXT, eta TEXT,
  vaq TEXT, bae TEXT, unload TEXT, machine TEXT, counted, received TEXT, comments TEXT, issues TEXT, year INTEGER, delay_vaq INTEGER, delay_receive INTEGER);

-- planning
CREATE TABLE IF NOT EXISTS plan_blocks(id INTEGER PRIMARY KEY AUTOINCREMENT, dossier INTEGER, day TEXT, phase TEXT, start REAL, "end" REAL, operators REAL,
  team TEXT, dock TEXT, equipment TEXT, status TEXT DEFAULT 'Proposé');
CREATE TABLE IF NOT EXISTS plan_resources(name TEXT PRIMARY KEY, kind TEXT, capacity REAL, phases TEXT, skills TEXT, weekdays TEXT, start REAL, "end" REAL,
  breaks TEXT, validated INTEGER);
CREATE TABLE IF NOT EXISTS plan_constraints(dossier INTEGER PRIMARY KEY, documents_ready INTEGER, skills TEXT, equipment TEXT, source TEXT);

-- finance
CREATE TABLE IF NOT EXISTS tariff_grids(id TEXT NOT NULL, version INTEGER NOT NULL, name TEXT, category TEXT, company TEXT, terminal TEXT, container_type TEXT,
  free_days REAL DEFAULT 0, calendar TEXT, holidays TEXT, valid_from TEXT, valid_until TEXT, source TEXT, validated INTEGER DEFAULT 0, bands TEXT, editor TEXT, ts TEXT,
  PRIMARY KEY(id, version));
CREATE TABLE IF NOT EXISTS tariff_assessments(id INTEGER PRIMARY KEY AUTOINCREMENT, dossier INTEGER, grid TEXT, grid_version INTEGER, ref TEXT, category TEXT,
  start_date TEXT, end_date TEXT, billable_days REAL, amount REAL, status TEXT DEFAULT 'Non facturé', ts TEXT);
CREATE TABLE IF NOT EXISTS tariff_expenses(id INTEGER PRIMARY KEY AUTOINCREMENT, assessment INTEGER, supply INTEGER, invoice_no TEXT, amount REAL, source TEXT, ts TEXT);
CREATE TABLE IF NOT EXISTS finance(id INTEGER PRIMARY KEY AUTOINCREMENT, period TEXT, category TEXT, kind TEXT, amount REAL, source TEXT, ts TEXT);
CREATE TABLE IF NOT EXISTS reinforcements(id INTEGER PRIMARY KEY AUTOINCREMENT, ts TEXT, title TEXT, note TEXT, hypotheses TEXT, scenarios TEXT);

-- learning
CREATE TABLE IF NOT EXISTS sessions(id INTEGER PRIMARY KEY AUTOINCREMENT, dossier INTEGER NOT NULL, phase TEXT, start TEXT, "end" TEXT, operators REAL,
  break_minutes REAL, units REAL, source TEXT, waiting_reason TEXT, hours REAL, rate REAL, replaced INTEGER DEFAULT 0, supersedes INTEGER, reason TEXT, ts TEXT);
CREATE TABLE IF NOT EXISTS runs(id INTEGER PRIMARY KEY AUTOINCREMENT, dossier INTEGER NOT NULL, phase TEXT, hours REAL, baseline REAL, operators REAL,
  break_minutes REAL, ts TEXT);
CREATE TABLE IF NOT EXISTS models(id INTEGER PRIMARY KEY AUTOINCREMENT, ts TEXT, status TEXT, metrics TEXT, factors TEXT);

-- tracking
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

-- carriers
CREATE TABLE IF NOT EXISTS carrier_searches(id INTEGER PRIMARY KEY AUTOINCREMENT, tc TEXT, owner TEXT, ref TEXT, dossier INTEGER, window_start TEXT, window_end TEXT,
  carrier TEXT DEFAULT '', status TEXT, ts TEXT);
CREATE TABLE IF NOT EXISTS carrier_findings(id INTEGER PRIMARY KEY AUTOINCREMENT, search INTEGER NOT NULL, carrier TEXT, outcome TEXT, source TEXT, access TEXT,
  automatic TEXT, proof TEXT, voyage TEXT, event_date TEXT, window_start TEXT, window_end TEXT, ts TEXT);
CREATE TABLE IF NOT EXISTS carrier_fees(id INTEGER PRIMARY KEY AUTOINCREMENT, search INTEGER, grid TEXT, grid_version INTEGER, pickup_at TEXT, days REAL, wagons TEXT,
  amount REAL, ts TEXT);

-- mailbox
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

-- connectors
CREATE TABLE IF NOT EXISTS api_connections(carrier TEXT PRIMARY KEY, endpoint TEXT, header TEXT, evidence TEXT, expires TEXT, interval_seconds INTEGER,
  daily_limit INTEGER, booking_param TEXT, bl_param TEXT, enabled INTEGER DEFAULT 0, authorized INTEGER DEFAULT 0, secret TEXT, bearer TEXT,
  last_status TEXT DEFAULT '', last_success TEXT DEFAULT '', next_attempt TEXT DEFAULT '', calls INTEGER DEFAULT 0, calls_day TEXT DEFAULT '', failures INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS api_watches(link INTEGER PRIMARY KEY, destination TEXT, window_start TEXT, window_end TEXT, enabled INTEGER DEFAULT 0,
  last_status TEXT DEFAULT '', last_read TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS ais_control(id INTEGER PRIMARY KEY CHECK(id = 1), enabled INTEGER DEFAULT 0, last_success TEXT DEFAULT '', next_attempt TEXT DEFAULT '');
INSERT OR IGNORE INTO ais_control(id) VALUES(1);
CREATE TABLE IF NOT EXISTS ais_positions(mmsi INTEGER PRIMARY KEY, longitude REAL, latitude REAL, event_utc TEXT, retrieved TEXT);
