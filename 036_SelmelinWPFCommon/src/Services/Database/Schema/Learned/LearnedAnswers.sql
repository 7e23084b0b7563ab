CREATE TABLE IF NOT EXISTS LEARNED_KOR_ANSWER (
    learned_id   INTEGER PRIMARY KEY AUTOINCREMENT,
    course_id    INTEGER NOT NULL,
    unit_id      INTEGER NOT NULL,
    sentence_id  INTEGER NOT NULL,
    chunk_idx    INTEGER NOT NULL,
    kor_input    TEXT    NOT NULL,
    score        INTEGER NOT NULL,
    list_type    TEXT    NOT NULL DEFAULT '',
    source       TEXT    NOT NULL DEFAULT '',
    student_id   INTEGER NULL,
    academy_id   INTEGER NULL,
    created_at   TEXT    NOT NULL DEFAULT (datetime('now', 'localtime'))
);
CREATE INDEX IF NOT EXISTS IX_LEARNED_KOR_ANSWER ON LEARNED_KOR_ANSWER (course_id, unit_id, sentence_id, list_type);

CREATE TABLE IF NOT EXISTS LEARNED_WRITING_ANSWER (
    learned_id   INTEGER PRIMARY KEY AUTOINCREMENT,
    course_id    INTEGER NOT NULL,
    unit_id      INTEGER NOT NULL,
    sentence_id  INTEGER NOT NULL,
    eng_input    TEXT    NOT NULL,
    score        INTEGER NOT NULL,
    source       TEXT    NOT NULL DEFAULT '',
    student_id   INTEGER NULL,
    academy_id   INTEGER NULL,
    created_at   TEXT    NOT NULL DEFAULT (datetime('now', 'localtime'))
);
CREATE INDEX IF NOT EXISTS IX_LEARNED_WRITING_ANSWER ON LEARNED_WRITING_ANSWER (course_id, unit_id, sentence_id);

CREATE TABLE IF NOT EXISTS LEARNED_GRAMMAR_ANSWER (
    learned_id   INTEGER PRIMARY KEY AUTOINCREMENT,
    course_id    INTEGER NOT NULL,
    unit_id      INTEGER NOT NULL,
    item_id      INTEGER NOT NULL,
    direction    TEXT    NOT NULL DEFAULT '',
    example      TEXT    NOT NULL DEFAULT '',
    answer_input TEXT    NOT NULL,
    score        INTEGER NOT NULL,
    source       TEXT    NOT NULL DEFAULT '',
    student_id   INTEGER NULL,
    academy_id   INTEGER NULL,
    created_at   TEXT    NOT NULL DEFAULT (datetime('now', 'localtime'))
);
CREATE INDEX IF NOT EXISTS IX_LEARNED_GRAMMAR_ANSWER ON LEARNED_GRAMMAR_ANSWER (course_id, unit_id, item_id);

CREATE TABLE IF NOT EXISTS LEARNED_WORD_SYNONYM (
    learned_id   INTEGER PRIMARY KEY AUTOINCREMENT,
    word_id      INTEGER NOT NULL,
    main_meaning TEXT    NOT NULL,
    syn_meaning  TEXT    NOT NULL,
    source       TEXT    NOT NULL DEFAULT '',
    created_at   TEXT    NOT NULL DEFAULT (datetime('now', 'localtime'))
);
CREATE INDEX IF NOT EXISTS IX_LEARNED_WORD_SYNONYM ON LEARNED_WORD_SYNONYM (word_id, main_meaning);
