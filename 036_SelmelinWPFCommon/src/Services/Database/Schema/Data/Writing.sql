CREATE TABLE IF NOT EXISTS DATA_WRITING_RESULT (
    result_id           INTEGER PRIMARY KEY AUTOINCREMENT,
    result_uid          TEXT,
    student_id          INTEGER NOT NULL,
    unit_no             INTEGER NOT NULL,
    inning              INTEGER NOT NULL DEFAULT 1,
    journey_no          INTEGER NOT NULL DEFAULT 1,
    step1_passed        INTEGER NOT NULL DEFAULT 0,
    step2_passed        INTEGER NOT NULL DEFAULT 0,
    step3_passed        INTEGER NOT NULL DEFAULT 0,
    write_score_first   INTEGER,
    write_score_final   INTEGER,
    write_total_count   INTEGER NOT NULL DEFAULT 0,
    write_correct_count INTEGER NOT NULL DEFAULT 0,
    speak_score_first   INTEGER,
    speak_score_final   INTEGER,
    speak_total_count   INTEGER NOT NULL DEFAULT 0,
    speak_correct_count INTEGER NOT NULL DEFAULT 0,
    duration_sec        INTEGER NOT NULL DEFAULT 0,
    is_completed        INTEGER NOT NULL DEFAULT 0,
    started_at          TEXT    NOT NULL DEFAULT '',
    completed_at        TEXT    NOT NULL DEFAULT '',
    sync_state          INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_DATA_WRITING_RESULT_STUDENT ON DATA_WRITING_RESULT (student_id, unit_no);

CREATE TABLE IF NOT EXISTS DATA_WRITING_LOG (
    log_id         INTEGER PRIMARY KEY AUTOINCREMENT,
    result_id      INTEGER NOT NULL,
    student_id     INTEGER NOT NULL,
    sentence_id    INTEGER NOT NULL,
    exam_step      INTEGER NOT NULL,
    is_correct     INTEGER NOT NULL DEFAULT 0,
    score          INTEGER NOT NULL DEFAULT 0,
    grading_source TEXT    NOT NULL DEFAULT '',
    student_answer TEXT    NOT NULL DEFAULT '',
    answered_at    TEXT    NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_DATA_WRITING_LOG_RESULT ON DATA_WRITING_LOG (result_id);

CREATE TABLE IF NOT EXISTS DATA_WRITING_LOG_SPEAKING (
    log_id          INTEGER PRIMARY KEY AUTOINCREMENT,
    result_id       INTEGER NOT NULL,
    student_id      INTEGER NOT NULL,
    sentence_id     INTEGER NOT NULL,
    exam_step       INTEGER NOT NULL,
    is_correct      INTEGER NOT NULL DEFAULT 0,
    score           INTEGER NOT NULL DEFAULT 0,
    recognized_text TEXT,
    match_rate      REAL,
    answered_at     TEXT    NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_DATA_WRITING_LOG_SPEAKING_RESULT ON DATA_WRITING_LOG_SPEAKING (result_id);

CREATE TABLE IF NOT EXISTS DATA_WRITING_PROGRESS (
    student_id  INTEGER PRIMARY KEY,
    unit_id     INTEGER NOT NULL DEFAULT 0,
    flow_step   INTEGER NOT NULL DEFAULT 0,
    last_que_no INTEGER NOT NULL DEFAULT 0,
    updated_at  TEXT    NOT NULL DEFAULT ''
);
