CREATE TABLE IF NOT EXISTS DATA_USERS (
    student_id            INTEGER PRIMARY KEY,
    academy_code          TEXT    NOT NULL DEFAULT '',
    student_code          TEXT    NOT NULL,
    name                  TEXT    NOT NULL DEFAULT '',
    level                 INTEGER NOT NULL DEFAULT 1,
    orientation_completed INTEGER NOT NULL DEFAULT 0,
    auth_token            TEXT    NOT NULL DEFAULT '',
    token_expires_at      TEXT    NOT NULL DEFAULT '',
    updated_at            TEXT    NOT NULL DEFAULT ''
);
CREATE UNIQUE INDEX IF NOT EXISTS IX_DATA_USERS_CODE ON DATA_USERS (student_code);
