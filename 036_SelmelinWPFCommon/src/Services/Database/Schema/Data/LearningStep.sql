CREATE TABLE IF NOT EXISTS DATA_LEARNING_STEP (
    log_id       INTEGER PRIMARY KEY AUTOINCREMENT,
    student_id   INTEGER NOT NULL,
    module_name  TEXT    NOT NULL,
    level        INTEGER NOT NULL DEFAULT 0,
    unit_no      INTEGER NOT NULL DEFAULT 0,
    inning       INTEGER NOT NULL DEFAULT 1,
    step_code    TEXT    NOT NULL DEFAULT '',
    started_at   TEXT    NOT NULL DEFAULT '',
    ended_at     TEXT    NOT NULL DEFAULT '',
    duration_sec INTEGER NOT NULL DEFAULT 0,
    result_id    INTEGER NOT NULL DEFAULT 0,
    sync_state   INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_DATA_LEARNING_STEP_RESULT ON DATA_LEARNING_STEP (module_name, result_id, sync_state);
