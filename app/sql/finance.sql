-- Staff, costs, fee grids and financial reports (issue 7).
CREATE TABLE IF NOT EXISTS tariff_grids(id TEXT NOT NULL, version INTEGER NOT NULL, name TEXT, category TEXT, company TEXT, terminal TEXT, container_type TEXT,
  free_days REAL DEFAULT 0, calendar TEXT, holidays TEXT, valid_from TEXT, valid_until TEXT, source TEXT, validated INTEGER DEFAULT 0, bands TEXT, editor TEXT, ts TEXT,
  PRIMARY KEY(id, version));
CREATE TABLE IF NOT EXISTS tariff_assessments(id INTEGER PRIMARY KEY AUTOINCREMENT, dossier INTEGER, grid TEXT, grid_version INTEGER, ref TEXT, category TEXT,
  start_date TEXT, end_date TEXT, billable_days REAL, amount REAL, status TEXT DEFAULT 'Non facturé', ts TEXT);
CREATE TABLE IF NOT EXISTS tariff_expenses(id INTEGER PRIMARY KEY AUTOINCREMENT, assessment INTEGER, supply INTEGER, invoice_no TEXT, amount REAL, source TEXT, ts TEXT);
CREATE TABLE IF NOT EXISTS finance(id INTEGER PRIMARY KEY AUTOINCREMENT, period TEXT, category TEXT, kind TEXT, amount REAL, source TEXT, ts TEXT);
CREATE TABLE IF NOT EXISTS reinforcements(id INTEGER PRIMARY KEY AUTOINCREMENT, ts TEXT, title TEXT, note TEXT, hypotheses TEXT, scenarios TEXT);
