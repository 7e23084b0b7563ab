CREATE TABLE IF NOT EXISTS DATA_WORD_PHONICS_RESULT (
    result_id      INTEGER PRIMARY KEY AUTOINCREMENT,
    result_uid     TEXT,
    student_id     INTEGER NOT NULL,
    unit_id        INTEGER NOT NULL,
    inning         INTEGER NOT NULL DEFAULT 1,
    journey_no     INTEGER NOT NULL DEFAULT 1,
    last_step_no   INTEGER NOT NULL DEFAULT 0,
    step1_passed   INTEGER NOT NULL DEFAULT 0,
    step2_passed   INTEGER NOT NULL DEFAULT 0,
    step3_passed   INTEGER NOT NULL DEFAULT 0,
    total_count    INTEGER NOT NULL DEFAULT 0,
    correct_count  INTEGER NOT NULL DEFAULT 0,
    score          INTEGER NOT NULL DEFAULT 0,
    duration_sec   INTEGER NOT NULL DEFAULT 0,
    started_at     TEXT    NOT NULL DEFAULT '',
    completed_at   TEXT    NOT NULL DEFAULT '',
    is_completed   INTEGER NOT NULL DEFAULT 0,
    sent_step1     INTEGER NOT NULL DEFAULT -1,
    sent_step2     INTEGER NOT NULL DEFAULT -1,
    sent_step3     INTEGER NOT NULL DEFAULT -1,
    sent_completed INTEGER NOT NULL DEFAULT 0,
    sync_state     INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_DATA_WORD_PHONICS_RESULT_STUDENT ON DATA_WORD_PHONICS_RESULT (student_id, unit_id);

CREATE TABLE IF NOT EXISTS DATA_WORD_PHONICS_LOG (
    log_id             INTEGER PRIMARY KEY AUTOINCREMENT,
    result_id          INTEGER NOT NULL,
    student_id         INTEGER NOT NULL,
    word_id            INTEGER NOT NULL,
    word               TEXT    NOT NULL DEFAULT '',
    recognized_text    TEXT    NOT NULL DEFAULT '',
    is_correct         INTEGER NOT NULL DEFAULT 0,
    answered_at        TEXT    NOT NULL DEFAULT '',
    grading_source     TEXT,
    machine_score      INTEGER,
    machine_verdict    TEXT,
    recognizer_version TEXT,
    machine_phoneme    TEXT
);
CREATE INDEX IF NOT EXISTS IX_DATA_WORD_PHONICS_LOG_RESULT ON DATA_WORD_PHONICS_LOG (result_id);

CREATE TABLE IF NOT EXISTS DATA_WORD_PHONICS_LOC (
    student_id   INTEGER PRIMARY KEY,
    last_studied TEXT,
    last_advance INTEGER NOT NULL DEFAULT 0
);
