-- Planning (issue 6): blocks of the day, resources (teams, docks, equipment), dossier constraints.
CREATE TABLE IF NOT EXISTS plan_blocks(id INTEGER PRIMARY KEY AUTOINCREMENT, dossier INTEGER, day TEXT, phase TEXT, start REAL, "end" REAL, operators REAL,
  team TEXT, dock TEXT, equipment TEXT, status TEXT DEFAULT 'Proposé');
CREATE TABLE IF NOT EXISTS plan_resources(name TEXT PRIMARY KEY, kind TEXT, capacity REAL, phases TEXT, skills TEXT, weekdays TEXT, start REAL, "end" REAL,
  breaks TEXT, validated INTEGER);
CREATE TABLE IF NOT EXISTS plan_constraints(dossier INTEGER PRIMARY KEY, documents_ready INTEGER, skills TEXT, equipment TEXT, source TEXT);
