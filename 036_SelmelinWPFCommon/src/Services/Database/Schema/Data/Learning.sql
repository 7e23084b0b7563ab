CREATE TABLE IF NOT EXISTS DATA_USER_LOC (
    student_id         INTEGER NOT NULL,
    module_name        TEXT    NOT NULL,
    level              INTEGER NOT NULL DEFAULT 1,
    current_unit       INTEGER NOT NULL DEFAULT 1,
    pace               INTEGER NOT NULL DEFAULT 1,
    journey_no         INTEGER NOT NULL DEFAULT 1,
    studied_date       TEXT    NOT NULL DEFAULT '',
    range_start        INTEGER NOT NULL DEFAULT 0,
    range_end          INTEGER NOT NULL DEFAULT 0,
    pending_level_move INTEGER NOT NULL DEFAULT 0,
    level_from         INTEGER NOT NULL DEFAULT 0,
    level_to           INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (student_id, module_name)
);

CREATE TABLE IF NOT EXISTS DATA_EXTRA_STUDY (
    result_uid TEXT    PRIMARY KEY,
    extra_id   INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS DATA_APP_SETTING (
    key   TEXT PRIMARY KEY,
    value TEXT NOT NULL
);
