-- Official carrier APIs (DCSA events) and public AIS positions (issue 12). Keys are stored protected (core.protect).
CREATE TABLE IF NOT EXISTS api_connections(carrier TEXT PRIMARY KEY, endpoint TEXT, header TEXT, evidence TEXT, expires TEXT, interval_seconds INTEGER,
  daily_limit INTEGER, booking_param TEXT, bl_param TEXT, enabled INTEGER DEFAULT 0, authorized INTEGER DEFAULT 0, secret TEXT, bearer TEXT,
  last_status TEXT DEFAULT '', last_success TEXT DEFAULT '', next_attempt TEXT DEFAULT '', calls INTEGER DEFAULT 0, calls_day TEXT DEFAULT '', failures INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS api_watches(link INTEGER PRIMARY KEY, destination TEXT, window_start TEXT, window_end TEXT, enabled INTEGER DEFAULT 0,
  last_status TEXT DEFAULT '', last_read TEXT DEFAULT '');
CREATE TABLE IF NOT EXISTS ais_control(id INTEGER PRIMARY KEY CHECK(id = 1), enabled INTEGER DEFAULT 0, last_success TEXT DEFAULT '', next_attempt TEXT DEFAULT '');
INSERT OR IGNORE INTO ais_control(id) VALUES(1);
CREATE TABLE IF NOT EXISTS ais_positions(mmsi INTEGER PRIMARY KEY, longitude REAL, latitude REAL, event_utc TEXT, retrieved TEXT);
