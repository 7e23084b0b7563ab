-- Content database served by the local stand-in's CDN route: the CONTENT_* tables ContentDbReader reads for words.
CREATE TABLE CONTENT_STAMP (
    content_version TEXT NOT NULL,
    built_at        TEXT NOT NULL
);
CREATE TABLE CONTENT_WORD_COURSE (
    course_id    INTEGER PRIMARY KEY,
    course       INTEGER NOT NULL,
    course_title TEXT NOT NULL,
    total_units  INTEGER NOT NULL,
    order_no     INTEGER NOT NULL
);
CREATE TABLE CONTENT_WORD_UNIT (
    unit_id    INTEGER PRIMARY KEY,
    course_id  INTEGER NOT NULL REFERENCES CONTENT_WORD_COURSE(course_id),
    unit_no    INTEGER NOT NULL,
    unit_title TEXT NOT NULL
);
CREATE TABLE CONTENT_WORD_LIST (
    word_id          INTEGER PRIMARY KEY,
    unit_id          INTEGER NOT NULL REFERENCES CONTENT_WORD_UNIT(unit_id),
    word             TEXT NOT NULL,
    meaning          TEXT NOT NULL,
    part_of_speech   TEXT NOT NULL DEFAULT '',
    audio_url        TEXT,
    image_url        TEXT,
    video_url        TEXT,
    etymology_split  TEXT,
    etymology_hints  TEXT,
    syllable_split   TEXT,
    build_body       TEXT,
    build_body_gloss TEXT
);
CREATE TABLE CONTENT_WORD_BUILD_PART (
    word_id          INTEGER NOT NULL REFERENCES CONTENT_WORD_LIST(word_id),
    attach_order     INTEGER NOT NULL,
    part_text        TEXT NOT NULL,
    part_gloss       TEXT NOT NULL,
    side             TEXT NOT NULL DEFAULT 'R',
    surface_after    TEXT,
    literal_meaning  TEXT NOT NULL,
    polished_meaning TEXT
);
CREATE TABLE CONTENT_WORD_KOREAN_SYN (
    word_id      INTEGER NOT NULL REFERENCES CONTENT_WORD_LIST(word_id),
    meaning_text TEXT NOT NULL
);
CREATE TABLE CONTENT_WORD_ENGLISH_SYN (
    word_id      INTEGER NOT NULL REFERENCES CONTENT_WORD_LIST(word_id),
    synonym_word TEXT NOT NULL
);
CREATE TABLE CONTENT_WORD_WRONG_LIST (
    wrong_id      INTEGER PRIMARY KEY,
    word          TEXT NOT NULL,
    w_num         INTEGER NOT NULL,
    wrong_meaning TEXT NOT NULL,
    is_active     INTEGER NOT NULL DEFAULT 1,
    created_dt    TEXT NOT NULL DEFAULT ''
);
