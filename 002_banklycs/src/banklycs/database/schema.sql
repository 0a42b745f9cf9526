-- Schema of database/banklycs.db: one row a song.
CREATE TABLE IF NOT EXISTS songs (
    id       INTEGER PRIMARY KEY,
    filename TEXT NOT NULL UNIQUE,
    title    TEXT NOT NULL,
    artist   TEXT,
    category TEXT,
    content  TEXT NOT NULL
);
