CREATE TABLE IF NOT EXISTS DATA_LIBRARY_RESULT (
    result_id    INTEGER PRIMARY KEY AUTOINCREMENT,
    result_uid   TEXT,
    student_id   INTEGER NOT NULL,
    book_id      INTEGER NOT NULL,
    book_rev     INTEGER NOT NULL DEFAULT 1,
    book_level   INTEGER NOT NULL DEFAULT 0,
    journey_no   INTEGER NOT NULL DEFAULT 1,
    inning       INTEGER NOT NULL DEFAULT 1,
    last_step_no INTEGER NOT NULL DEFAULT 0,
    is_completed INTEGER NOT NULL DEFAULT 0,
    duration_sec INTEGER NOT NULL DEFAULT 0,
    started_at   TEXT    NOT NULL DEFAULT '',
    completed_at TEXT,
    sync_state   INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS DATA_LIBRARY_STEP (
    result_id  INTEGER NOT NULL,
    step_code  TEXT    NOT NULL,
    best_score INTEGER,
    tries      INTEGER NOT NULL DEFAULT 0,
    done_at    TEXT    NOT NULL DEFAULT '',
    PRIMARY KEY (result_id, step_code)
);

CREATE TABLE IF NOT EXISTS DATA_LIBRARY_LOG (
    log_id      INTEGER PRIMARY KEY AUTOINCREMENT,
    result_id   INTEGER NOT NULL,
    step_code   TEXT    NOT NULL,
    item_no     INTEGER NOT NULL DEFAULT 0,
    item_text   TEXT    NOT NULL DEFAULT '',
    my_answer   TEXT,
    answer      TEXT,
    is_correct  INTEGER,
    score       INTEGER,
    answered_at TEXT    NOT NULL DEFAULT '',
    chunks      TEXT    NOT NULL DEFAULT '[]'
);

CREATE TABLE IF NOT EXISTS DATA_MOCKTEST_RESULT (
    result_id    INTEGER PRIMARY KEY AUTOINCREMENT,
    result_uid   TEXT,
    student_id   INTEGER NOT NULL,
    level_no     INTEGER NOT NULL,
    day_no       INTEGER NOT NULL,
    journey_no   INTEGER NOT NULL DEFAULT 1,
    inning       INTEGER NOT NULL DEFAULT 1,
    test_score   INTEGER,
    test_total   INTEGER NOT NULL DEFAULT 0,
    test_correct INTEGER NOT NULL DEFAULT 0,
    test_sec     INTEGER NOT NULL DEFAULT 0,
    last_step_no INTEGER NOT NULL DEFAULT 0,
    is_completed INTEGER NOT NULL DEFAULT 0,
    duration_sec INTEGER NOT NULL DEFAULT 0,
    started_at   TEXT    NOT NULL DEFAULT '',
    completed_at TEXT,
    sync_state   INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_DATA_MOCKTEST_RESULT_DAY ON DATA_MOCKTEST_RESULT (student_id, level_no, day_no);

CREATE TABLE IF NOT EXISTS DATA_MOCKTEST_LOG (
    result_id   INTEGER NOT NULL,
    question_id INTEGER NOT NULL,
    passage_id  INTEGER NOT NULL,
    my_answer   INTEGER NOT NULL DEFAULT 0,
    is_correct  INTEGER NOT NULL DEFAULT 0,
    solve_sec   INTEGER NOT NULL DEFAULT 0,
    answered_at TEXT    NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS DATA_MOCKTEST_STEP (
    result_id  INTEGER NOT NULL,
    passage_id INTEGER NOT NULL,
    step_code  TEXT    NOT NULL,
    best_score INTEGER,
    read_sec   INTEGER,
    wpm        INTEGER,
    tries      INTEGER NOT NULL DEFAULT 0,
    done_at    TEXT    NOT NULL DEFAULT '',
    PRIMARY KEY (result_id, passage_id, step_code)
);

CREATE TABLE IF NOT EXISTS DATA_MOCKTEST_STEP_LOG (
    log_id      INTEGER PRIMARY KEY AUTOINCREMENT,
    result_id   INTEGER NOT NULL,
    passage_id  INTEGER NOT NULL,
    step_code   TEXT    NOT NULL,
    item_no     INTEGER NOT NULL DEFAULT 0,
    item_text   TEXT    NOT NULL DEFAULT '',
    my_answer   TEXT,
    answer      TEXT,
    is_correct  INTEGER,
    score       INTEGER,
    answered_at TEXT    NOT NULL DEFAULT '',
    chunks      TEXT    NOT NULL DEFAULT '[]'
);
