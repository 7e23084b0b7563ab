CREATE TABLE IF NOT EXISTS DATA_USER_LOC (
    student_id    INTEGER NOT NULL,
    module_name   TEXT    NOT NULL,
    current_level INTEGER NOT NULL DEFAULT 1,
    current_unit  INTEGER NOT NULL DEFAULT 1,
    pace          INTEGER NOT NULL DEFAULT 1,
    journey_no    INTEGER NOT NULL DEFAULT 1,
    pending_level_move INTEGER NOT NULL DEFAULT 0,
    updated_at    TEXT    NOT NULL DEFAULT '',
    PRIMARY KEY (student_id, module_name)
);
CREATE TABLE IF NOT EXISTS DATA_EXTRA_STUDY (
    result_uid  TEXT    PRIMARY KEY,
    module_name TEXT    NOT NULL DEFAULT '',
    level       INTEGER NOT NULL DEFAULT 0,
    unit_no     INTEGER NOT NULL DEFAULT 0
);
