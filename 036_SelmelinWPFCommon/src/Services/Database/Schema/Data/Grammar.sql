CREATE TABLE IF NOT EXISTS DATA_GRAMMAR_RESULT (
    result_id     INTEGER PRIMARY KEY AUTOINCREMENT,
    result_uid    TEXT,
    student_id    INTEGER NOT NULL,
    unit_no       INTEGER NOT NULL,
    inning        INTEGER NOT NULL DEFAULT 1,
    journey_no    INTEGER NOT NULL DEFAULT 1,
    score_first   INTEGER NOT NULL DEFAULT 0,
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
CREATE INDEX IF NOT EXISTS IX_DATA_GRAMMAR_RESULT_STUDENT ON DATA_GRAMMAR_RESULT (student_id, unit_no);

CREATE TABLE IF NOT EXISTS DATA_GRAMMAR_LOG (
    log_id         INTEGER PRIMARY KEY AUTOINCREMENT,
    result_id      INTEGER NOT NULL,
    student_id     INTEGER NOT NULL,
    grammar_id     INTEGER NOT NULL,
    exam_step      INTEGER NOT NULL,
    is_correct     INTEGER NOT NULL,
    student_answer TEXT,
    answered_at    TEXT    NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_DATA_GRAMMAR_LOG_RESULT ON DATA_GRAMMAR_LOG (result_id);

CREATE TABLE IF NOT EXISTS DATA_GRAMMAR_MASTERY (
    student_id         INTEGER NOT NULL,
    tag_code           TEXT    NOT NULL,
    mastery            INTEGER NOT NULL DEFAULT 1,
    next_review_unit   INTEGER NOT NULL,
    last_reviewed_unit INTEGER NOT NULL,
    PRIMARY KEY (student_id, tag_code)
);

CREATE TABLE IF NOT EXISTS DATA_GRAMMAR_LEVEL_MOVE (
    student_id         INTEGER PRIMARY KEY,
    pending_level_move INTEGER NOT NULL DEFAULT 0,
    level_from         INTEGER NOT NULL DEFAULT 0,
    level_to           INTEGER NOT NULL DEFAULT 0
);
