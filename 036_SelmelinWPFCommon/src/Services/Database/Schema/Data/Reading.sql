CREATE TABLE IF NOT EXISTS DATA_READING_RESULT (
    result_id    INTEGER PRIMARY KEY AUTOINCREMENT,
    result_uid   TEXT,
    student_id   INTEGER NOT NULL,
    aca_id       INTEGER NOT NULL DEFAULT 0,
    book_id      INTEGER NOT NULL DEFAULT 0,
    unit_no      INTEGER NOT NULL,
    inning       INTEGER NOT NULL DEFAULT 1,
    journey_no   INTEGER NOT NULL DEFAULT 1,
    step1_score  INTEGER,
    step2_passed INTEGER NOT NULL DEFAULT 0,
    step3_score  INTEGER,
    step4_score  INTEGER,
    step5_score  INTEGER,
    step6_score  INTEGER,
    score_final  INTEGER,
    duration_sec INTEGER NOT NULL DEFAULT 0,
    is_completed INTEGER NOT NULL DEFAULT 0,
    started_at   TEXT    NOT NULL DEFAULT '',
    created_at   TEXT    NOT NULL DEFAULT '',
    completed_at TEXT    NOT NULL DEFAULT '',
    sync_state   INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_DATA_READING_RESULT_STUDENT ON DATA_READING_RESULT (student_id, unit_no);

CREATE TABLE IF NOT EXISTS DATA_READING_LOG (
    log_id        INTEGER PRIMARY KEY AUTOINCREMENT,
    result_id     INTEGER NOT NULL,
    student_id    INTEGER NOT NULL,
    step_type     TEXT    NOT NULL,
    item_id       INTEGER NOT NULL,
    student_input TEXT,
    is_correct    INTEGER NOT NULL DEFAULT 0,
    score         INTEGER NOT NULL DEFAULT 0,
    answered_at   TEXT    NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_DATA_READING_LOG_RESULT ON DATA_READING_LOG (result_id);

CREATE TABLE IF NOT EXISTS DATA_READING_LOG_CHUNK (
    chunk_id            INTEGER PRIMARY KEY AUTOINCREMENT,
    log_id              INTEGER NOT NULL,
    chunk_idx           INTEGER NOT NULL,
    chunk_code          TEXT    NOT NULL DEFAULT '',
    student_chunk_words TEXT,
    syntax_correct      INTEGER NOT NULL DEFAULT 0,
    student_kor_input   TEXT,
    kor_correct         INTEGER NOT NULL DEFAULT 0,
    kor_score           REAL    NOT NULL DEFAULT 0,
    grade_step          TEXT    NOT NULL DEFAULT 'WRONG',
    answered_at         TEXT    NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_DATA_READING_LOG_CHUNK_LOG ON DATA_READING_LOG_CHUNK (log_id);

CREATE TABLE IF NOT EXISTS DATA_READING_PROGRESS (
    student_id   INTEGER PRIMARY KEY,
    unit_id      INTEGER NOT NULL,
    current_step INTEGER NOT NULL DEFAULT 0,
    is_done      INTEGER NOT NULL DEFAULT 0,
    updated_at   TEXT    NOT NULL DEFAULT ''
);
