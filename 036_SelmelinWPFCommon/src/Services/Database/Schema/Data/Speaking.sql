CREATE TABLE IF NOT EXISTS DATA_SPEAKING_RESULT (
    result_id              INTEGER PRIMARY KEY AUTOINCREMENT,
    result_uid             TEXT,
    student_id             INTEGER NOT NULL,
    unit_no                INTEGER NOT NULL,
    level                  INTEGER NOT NULL DEFAULT 1,
    inning                 INTEGER NOT NULL DEFAULT 1,
    journey_no             INTEGER NOT NULL DEFAULT 1,
    is_review_only_day     INTEGER NOT NULL DEFAULT 0,
    is_test_mode           INTEGER NOT NULL DEFAULT 0,
    total_new_sentences    INTEGER NOT NULL DEFAULT 0,
    total_review_sentences INTEGER NOT NULL DEFAULT 0,
    total_count            INTEGER NOT NULL DEFAULT 0,
    correct_count          INTEGER NOT NULL DEFAULT 0,
    score                  INTEGER NOT NULL DEFAULT 0,
    mastery_changed_count  INTEGER NOT NULL DEFAULT 0,
    duration_sec           INTEGER NOT NULL DEFAULT 0,
    last_step_no           INTEGER NOT NULL DEFAULT 0,
    is_completed           INTEGER NOT NULL DEFAULT 0,
    started_at             TEXT    NOT NULL DEFAULT '',
    completed_at           TEXT    NOT NULL DEFAULT '',
    sync_state             INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_DATA_SPEAKING_RESULT_STUDENT ON DATA_SPEAKING_RESULT (student_id, unit_no);

CREATE TABLE IF NOT EXISTS DATA_SPEAKING_LOG (
    log_id             INTEGER PRIMARY KEY AUTOINCREMENT,
    result_id          INTEGER NOT NULL,
    student_id         INTEGER NOT NULL,
    sentence_id        INTEGER NOT NULL,
    step               TEXT    NOT NULL DEFAULT '',
    recognized_text    TEXT,
    match_rate         INTEGER,
    is_correct         INTEGER,
    self_grade         INTEGER,
    mastery_before     INTEGER,
    mastery_after      INTEGER,
    grading_source     TEXT,
    machine_score      INTEGER,
    machine_verdict    TEXT,
    recognizer_version TEXT,
    machine_phoneme    TEXT,
    answered_at        TEXT    NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_DATA_SPEAKING_LOG_RESULT ON DATA_SPEAKING_LOG (result_id);

CREATE TABLE IF NOT EXISTS DATA_SPEAKING_STATUS (
    student_id          INTEGER NOT NULL,
    sentence_id         INTEGER NOT NULL,
    count               INTEGER NOT NULL DEFAULT 0,
    mastery_percent     INTEGER NOT NULL DEFAULT 0,
    last_unit_no        INTEGER NOT NULL DEFAULT 0,
    next_review_unit_no INTEGER NOT NULL DEFAULT 0,
    is_graduated        INTEGER NOT NULL DEFAULT 0,
    updated_at          TEXT    NOT NULL DEFAULT '',
    PRIMARY KEY (student_id, sentence_id)
);

CREATE TABLE IF NOT EXISTS DATA_SPEAKING_USER_LOC (
    student_id   INTEGER PRIMARY KEY,
    current_step INTEGER NOT NULL DEFAULT 0,
    updated_at   TEXT    NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS DATA_SPEAKING_CLASSROOM_SESSION (
    student_id  INTEGER NOT NULL,
    session_no  INTEGER NOT NULL,
    assign_date TEXT    NOT NULL,
    PRIMARY KEY (student_id, session_no)
);

CREATE TABLE IF NOT EXISTS DATA_SPEAKING_CLASSROOM_STATUS (
    status_id         INTEGER PRIMARY KEY AUTOINCREMENT,
    student_id        INTEGER NOT NULL,
    expression_id     INTEGER NOT NULL,
    count             INTEGER NOT NULL DEFAULT 0,
    spotcheck_success INTEGER NOT NULL DEFAULT 0,
    graduated         INTEGER NOT NULL DEFAULT 0,
    next_due_session  INTEGER NOT NULL DEFAULT 0,
    cycle_no          INTEGER NOT NULL DEFAULT 1,
    queue_pos         INTEGER,
    cycle_failed      INTEGER NOT NULL DEFAULT 0,
    acquired_date     TEXT    NOT NULL DEFAULT '',
    mode              TEXT    NOT NULL DEFAULT 'ACQUIRE',
    created_at        TEXT    NOT NULL DEFAULT '',
    last_updated_at   TEXT,
    UNIQUE (student_id, expression_id)
);

CREATE TABLE IF NOT EXISTS DATA_SPEAKING_CLASSROOM_LOG (
    log_id             INTEGER PRIMARY KEY AUTOINCREMENT,
    log_uid            TEXT,
    student_id         INTEGER NOT NULL,
    expression_id      INTEGER NOT NULL,
    session_no         INTEGER NOT NULL,
    kind               TEXT    NOT NULL DEFAULT 'REVIEW',
    source             TEXT    NOT NULL DEFAULT 'PC',
    is_correct         INTEGER NOT NULL DEFAULT 0,
    inning             INTEGER NOT NULL DEFAULT 1,
    audio_path         TEXT,
    grading_source     TEXT,
    machine_score      INTEGER,
    machine_verdict    TEXT,
    machine_phoneme    TEXT,
    recognizer_version TEXT,
    answered_at        TEXT    NOT NULL DEFAULT '',
    sync_state         INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_DATA_SPEAKING_CLASSROOM_LOG_SESSION ON DATA_SPEAKING_CLASSROOM_LOG (student_id, session_no);
