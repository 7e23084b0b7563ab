CREATE TABLE IF NOT EXISTS DATA_WORD_USER_LOC (
    student_id         INTEGER PRIMARY KEY,
    current_roadmap_no INTEGER NOT NULL DEFAULT 1,
    current_word_no    INTEGER NOT NULL DEFAULT 0,
    daily_word_count   INTEGER NOT NULL DEFAULT 10,
    daily_review_count INTEGER NOT NULL DEFAULT 10
);
CREATE TABLE IF NOT EXISTS DATA_WORD_RESULT (
    result_id      INTEGER PRIMARY KEY AUTOINCREMENT,
    result_uid     TEXT,
    student_id     INTEGER NOT NULL,
    level          INTEGER NOT NULL,
    unit_no        INTEGER NOT NULL,
    session_type   TEXT    NOT NULL DEFAULT '',
    inning         INTEGER NOT NULL DEFAULT 1,
    journey_no     INTEGER NOT NULL DEFAULT 1,
    total_count    INTEGER NOT NULL DEFAULT 0,
    correct_count  INTEGER NOT NULL DEFAULT 0,
    score_first    INTEGER NOT NULL DEFAULT 0,
    score_final    INTEGER NOT NULL DEFAULT 0,
    started_at     TEXT    NOT NULL,
    completed_at   TEXT,
    duration_sec   INTEGER NOT NULL DEFAULT 0,
    is_completed   INTEGER NOT NULL DEFAULT 0,
    step1_1        INTEGER NOT NULL DEFAULT 0,
    step1_2        INTEGER NOT NULL DEFAULT 0,
    step1_3        INTEGER NOT NULL DEFAULT 0,
    sync_state     INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS DATA_WORD_LOG (
    log_id         INTEGER PRIMARY KEY AUTOINCREMENT,
    result_id      INTEGER NOT NULL,
    student_id     INTEGER NOT NULL,
    word_id        INTEGER NOT NULL,
    question_type  TEXT    NOT NULL DEFAULT '',
    correct_answer TEXT    NOT NULL DEFAULT '',
    student_answer TEXT    NOT NULL DEFAULT '',
    is_correct     INTEGER NOT NULL DEFAULT 0,
    score          INTEGER NOT NULL DEFAULT 0,
    is_new_word    INTEGER NOT NULL DEFAULT 0,
    exam_step      INTEGER NOT NULL DEFAULT 2,
    answered_at    TEXT    NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS DATA_WORD_STATUS (
    student_id          INTEGER NOT NULL,
    word_id             INTEGER NOT NULL,
    mastery_level       INTEGER NOT NULL DEFAULT 0,
    next_review_date    TEXT    NOT NULL DEFAULT '',
    wrong_count         INTEGER NOT NULL DEFAULT 0,
    correct_streak      INTEGER NOT NULL DEFAULT 0,
    first_seen_date     TEXT    NOT NULL DEFAULT '',
    last_seen_date      TEXT    NOT NULL DEFAULT '',
    total_exposed_count INTEGER NOT NULL DEFAULT 0,
    in_error_pool       INTEGER NOT NULL DEFAULT 0,
    error_weight        INTEGER NOT NULL DEFAULT 0,
    test_mastery        INTEGER NOT NULL DEFAULT 0,
    final_exposed       INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (student_id, word_id)
);
