CREATE TABLE IF NOT EXISTS DATA_SYNTAX_RESULT (
    result_id     INTEGER PRIMARY KEY AUTOINCREMENT,
    result_uid    TEXT,
    student_id    INTEGER NOT NULL,
    unit_no       INTEGER NOT NULL,
    inning        INTEGER NOT NULL DEFAULT 1,
    journey_no    INTEGER NOT NULL DEFAULT 1,
    score_first   INTEGER NOT NULL DEFAULT 0,
    score_review  INTEGER,
    score_final   INTEGER NOT NULL DEFAULT 0,
    total_count   INTEGER NOT NULL DEFAULT 0,
    correct_count INTEGER NOT NULL DEFAULT 0,
    duration_sec  INTEGER NOT NULL DEFAULT 0,
    last_step_no  INTEGER NOT NULL DEFAULT 0,
    is_completed  INTEGER NOT NULL DEFAULT 0,
    started_at    TEXT    NOT NULL DEFAULT '',
    completed_at  TEXT    NOT NULL DEFAULT '',
    sync_state    INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_DATA_SYNTAX_RESULT_STUDENT ON DATA_SYNTAX_RESULT (student_id, unit_no);

CREATE TABLE IF NOT EXISTS DATA_SYNTAX_LOG (
    log_id         INTEGER PRIMARY KEY AUTOINCREMENT,
    result_id      INTEGER NOT NULL,
    student_id     INTEGER NOT NULL,
    sentence_id    INTEGER NOT NULL,
    list_type      TEXT    NOT NULL DEFAULT '-',
    step_type      INTEGER NOT NULL,
    tag_code       TEXT    NOT NULL DEFAULT '',
    is_correct     INTEGER NOT NULL DEFAULT 0,
    syntax_score   REAL    NOT NULL DEFAULT 0,
    kor_score      REAL    NOT NULL DEFAULT 0,
    sentence_score REAL    NOT NULL DEFAULT 0,
    answered_at    TEXT    NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_DATA_SYNTAX_LOG_RESULT ON DATA_SYNTAX_LOG (result_id);

CREATE TABLE IF NOT EXISTS DATA_SYNTAX_LOG_CHUNK (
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
CREATE INDEX IF NOT EXISTS IX_DATA_SYNTAX_LOG_CHUNK_LOG ON DATA_SYNTAX_LOG_CHUNK (log_id);

CREATE TABLE IF NOT EXISTS DATA_SYNTAX_MASTERY (
    student_id         INTEGER NOT NULL,
    tag_code           TEXT    NOT NULL,
    mastery            INTEGER NOT NULL DEFAULT 1,
    next_review_unit   INTEGER NOT NULL,
    last_reviewed_unit INTEGER NOT NULL,
    PRIMARY KEY (student_id, tag_code)
);
