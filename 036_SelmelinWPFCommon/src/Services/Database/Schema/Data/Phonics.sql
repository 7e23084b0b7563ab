CREATE TABLE IF NOT EXISTS DATA_PHONICS_RESULT (
    result_id      INTEGER PRIMARY KEY AUTOINCREMENT,
    result_uid     TEXT,
    student_id     INTEGER NOT NULL,
    unit_id        INTEGER NOT NULL,
    inning         INTEGER NOT NULL DEFAULT 1,
    journey_no     INTEGER NOT NULL DEFAULT 1,
    last_step_no   INTEGER NOT NULL DEFAULT 0,
    total_count    INTEGER NOT NULL DEFAULT 0,
    correct_count  INTEGER NOT NULL DEFAULT 0,
    score          INTEGER NOT NULL DEFAULT 0,
    duration_sec   INTEGER NOT NULL DEFAULT 0,
    started_at     TEXT    NOT NULL DEFAULT '',
    completed_at   TEXT    NOT NULL DEFAULT '',
    is_completed   INTEGER NOT NULL DEFAULT 0,
    sent_step_no   INTEGER NOT NULL DEFAULT -1,
    sent_completed INTEGER NOT NULL DEFAULT 0,
    sync_state     INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_DATA_PHONICS_RESULT_STUDENT ON DATA_PHONICS_RESULT (student_id, unit_id);

CREATE TABLE IF NOT EXISTS DATA_PHONICS_LOG (
    log_id         INTEGER PRIMARY KEY AUTOINCREMENT,
    result_id      INTEGER NOT NULL,
    student_id     INTEGER NOT NULL,
    step_id        INTEGER NOT NULL,
    study_type     TEXT    NOT NULL DEFAULT '',
    question       TEXT    NOT NULL DEFAULT '',
    student_answer TEXT    NOT NULL DEFAULT '',
    is_correct     INTEGER NOT NULL DEFAULT 0,
    answered_at    TEXT    NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_DATA_PHONICS_LOG_RESULT ON DATA_PHONICS_LOG (result_id);

CREATE TABLE IF NOT EXISTS DATA_PHONICS_LOC (
    student_id   INTEGER PRIMARY KEY,
    level        INTEGER NOT NULL DEFAULT 1,
    unit_id      INTEGER NOT NULL DEFAULT 1,
    last_studied TEXT,
    pace         INTEGER NOT NULL DEFAULT 1,
    last_advance INTEGER NOT NULL DEFAULT 0,
    jump_pending INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS DATA_PHONICS_FINALTEST_RESULT (
    result_id     INTEGER PRIMARY KEY AUTOINCREMENT,
    student_id    INTEGER NOT NULL,
    course_id     INTEGER NOT NULL,
    write_total   INTEGER NOT NULL DEFAULT 0,
    write_correct INTEGER NOT NULL DEFAULT 0,
    write_score   INTEGER,
    started_at    TEXT    NOT NULL DEFAULT '',
    completed_at  TEXT    NOT NULL DEFAULT '',
    is_completed  INTEGER NOT NULL DEFAULT 0,
    is_sent       INTEGER NOT NULL DEFAULT 0,
    sync_state    INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS DATA_PHONICS_FINALTEST_LOG (
    log_id             INTEGER PRIMARY KEY AUTOINCREMENT,
    result_id          INTEGER NOT NULL,
    student_id         INTEGER NOT NULL,
    question_id        INTEGER NOT NULL DEFAULT 0,
    question_no        INTEGER NOT NULL DEFAULT 0,
    question_type      TEXT    NOT NULL DEFAULT '',
    question           TEXT    NOT NULL DEFAULT '',
    student_answer     TEXT,
    record_file        TEXT,
    is_correct         INTEGER,
    answered_at        TEXT    NOT NULL DEFAULT '',
    recognized_text    TEXT,
    grading_source     TEXT,
    machine_score      INTEGER,
    machine_verdict    TEXT,
    recognizer_version TEXT,
    machine_phoneme    TEXT
);
CREATE INDEX IF NOT EXISTS IX_DATA_PHONICS_FINALTEST_LOG_RESULT ON DATA_PHONICS_FINALTEST_LOG (result_id);
