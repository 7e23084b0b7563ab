CREATE TABLE IF NOT EXISTS DATA_LEVELTEST_SUBMISSION (
    submission_id       INTEGER PRIMARY KEY AUTOINCREMENT,
    academy_code        TEXT    NOT NULL DEFAULT '',
    submission_code     TEXT    NOT NULL DEFAULT '',
    student_name        TEXT    NOT NULL DEFAULT '',
    grade               TEXT    NOT NULL DEFAULT '',
    study_period        TEXT    NOT NULL DEFAULT '',
    self_level          TEXT    NOT NULL DEFAULT '',
    grammar_period      TEXT    NOT NULL DEFAULT '',
    prev_academy        TEXT    NOT NULL DEFAULT '',
    prev_class          TEXT    NOT NULL DEFAULT '',
    friend_name         TEXT    NOT NULL DEFAULT '',
    start_level         INTEGER NOT NULL DEFAULT 0,
    word_final_level    INTEGER NOT NULL DEFAULT 0,
    grammar_final_level INTEGER NOT NULL DEFAULT 0,
    reading_final_level INTEGER NOT NULL DEFAULT 0,
    started_at          TEXT    NOT NULL,
    completed_at        TEXT,
    sync_state          INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS DATA_LEVELTEST_LOG (
    log_id          INTEGER PRIMARY KEY AUTOINCREMENT,
    submission_id   INTEGER NOT NULL,
    phase           TEXT    NOT NULL,
    level           INTEGER NOT NULL DEFAULT 0,
    batch_no        INTEGER NOT NULL DEFAULT 0,
    question_id     INTEGER NOT NULL DEFAULT 0,
    student_answer  TEXT    NOT NULL DEFAULT '',
    is_correct      INTEGER NOT NULL DEFAULT 0,
    time_spent_sec  INTEGER,
    answered_at     TEXT    NOT NULL DEFAULT ''
);
