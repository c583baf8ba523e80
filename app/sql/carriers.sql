-- Carrier identification from a container number, arrival fees (issue 10).
CREATE TABLE IF NOT EXISTS carrier_searches(id INTEGER PRIMARY KEY AUTOINCREMENT, tc TEXT, owner TEXT, ref TEXT, dossier INTEGER, window_start TEXT, window_end TEXT,
  carrier TEXT DEFAULT '', status TEXT, ts TEXT);
CREATE TABLE IF NOT EXISTS carrier_findings(id INTEGER PRIMARY KEY AUTOINCREMENT, search INTEGER NOT NULL, carrier TEXT, outcome TEXT, source TEXT, access TEXT,
  automatic TEXT, proof TEXT, voyage TEXT, event_date TEXT, window_start TEXT, window_end TEXT, ts TEXT);
CREATE TABLE IF NOT EXISTS carrier_fees(id INTEGER PRIMARY KEY AUTOINCREMENT, search INTEGER, grid TEXT, grid_version INTEGER, pickup_at TEXT, days REAL, wagons TEXT,
  amount REAL, ts TEXT);
