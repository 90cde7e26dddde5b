CREATE TABLE IF NOT EXISTS files (
    path TEXT,
    name TEXT,
    hash TEXT,
    created TEXT,
    modified TEXT,
    file_id TEXT
);

CREATE TABLE IF NOT EXISTS history (
    date TEXT,
    scan_id TEXT,
    file_id TEXT
);
