-- Phonics (008) in the stand-in's content database: the phonics roadmap, course 1 with units 1-2, their steps and words, the course's final test and the game table.
CREATE TABLE CONTENT_ROADMAP (
    roadmap_id      INTEGER PRIMARY KEY,
    area            TEXT NOT NULL,
    module_name     TEXT NOT NULL,
    total_slots     INTEGER NOT NULL,
    level_count     INTEGER NOT NULL,
    slots_per_level INTEGER NOT NULL,
    units_per_level INTEGER NOT NULL,
    is_active       INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_PHONICS_COURSE (
    course_id    INTEGER PRIMARY KEY,
    course_title TEXT NOT NULL,
    level        INTEGER NOT NULL,
    book_order   INTEGER NOT NULL,
    total_units  INTEGER NOT NULL,
    is_active    INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_PHONICS_UNIT (
    unit_id    INTEGER PRIMARY KEY,
    course_id  INTEGER NOT NULL REFERENCES CONTENT_PHONICS_COURSE(course_id),
    unit_no    INTEGER NOT NULL,
    unit_title TEXT NOT NULL,
    unit_type  TEXT NOT NULL DEFAULT '',
    page       INTEGER NOT NULL DEFAULT 0,
    is_active  INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_PHONICS_STEP (
    step_id    INTEGER PRIMARY KEY,
    unit_id    INTEGER NOT NULL REFERENCES CONTENT_PHONICS_UNIT(unit_id),
    step_no    INTEGER NOT NULL,
    page       INTEGER NOT NULL DEFAULT 0,
    study_type TEXT NOT NULL,
    direction  TEXT,
    val        TEXT,
    example    TEXT,
    is_book    INTEGER NOT NULL DEFAULT 0,
    unit_end   INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE CONTENT_PHONICS_DATA (
    word_id     INTEGER PRIMARY KEY,
    step_id     INTEGER NOT NULL REFERENCES CONTENT_PHONICS_STEP(step_id),
    word_no     INTEGER NOT NULL,
    word        TEXT NOT NULL,
    word_red    TEXT,
    word_choice TEXT,
    meaning     TEXT
);
CREATE TABLE CONTENT_PHONICS_FINALTEST (
    finaltest_id  INTEGER PRIMARY KEY,
    course_id     INTEGER NOT NULL REFERENCES CONTENT_PHONICS_COURSE(course_id),
    question_no   INTEGER NOT NULL,
    question_type TEXT NOT NULL,
    question      TEXT NOT NULL,
    answer        TEXT,
    word_mask     TEXT,
    choices       TEXT,
    sound_file    TEXT,
    is_active     INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_PHONICS_GAME (
    game_id     INTEGER PRIMARY KEY,
    group_code  TEXT NOT NULL,
    item_type   TEXT NOT NULL,
    answer      TEXT NOT NULL,
    sound_key   TEXT NOT NULL DEFAULT '',
    sound_group TEXT NOT NULL DEFAULT '',
    options     TEXT NOT NULL DEFAULT '',
    sort_order  INTEGER NOT NULL DEFAULT 0,
    is_active   INTEGER NOT NULL DEFAULT 1
);

INSERT INTO CONTENT_ROADMAP (roadmap_id, area, module_name, total_slots, level_count, slots_per_level, units_per_level)
VALUES (1, 'BEE', 'PHONICS', 21, 1, 21, 20);

INSERT INTO CONTENT_PHONICS_COURSE (course_id, course_title, level, book_order, total_units) VALUES (1, 'Phonics 1 (Alphabet)', 1, 1, 2);

INSERT INTO CONTENT_PHONICS_UNIT (unit_id, course_id, unit_no, unit_title, unit_type, page) VALUES (1, 1, 1, 'Unit 1: a / t', 'phonics', 42);
INSERT INTO CONTENT_PHONICS_UNIT (unit_id, course_id, unit_no, unit_title, unit_type, page) VALUES (2, 1, 2, 'Unit 2: b / d', 'phonics', 46);

INSERT INTO CONTENT_PHONICS_STEP (step_id, unit_id, step_no, page, study_type, val) VALUES (101, 1, 1, 42, 'phonicsWatch', 'a');
INSERT INTO CONTENT_PHONICS_STEP (step_id, unit_id, step_no, page, study_type) VALUES (102, 1, 2, 42, 'phonicsRotation1');
INSERT INTO CONTENT_PHONICS_STEP (step_id, unit_id, step_no, page, study_type) VALUES (103, 1, 3, 42, 'phonicsListen');
INSERT INTO CONTENT_PHONICS_STEP (step_id, unit_id, step_no, page, study_type, direction) VALUES (104, 1, 4, 42, 'phonicsCheck2', '소리를 듣고 빨간 글자를 고르세요.');
INSERT INTO CONTENT_PHONICS_STEP (step_id, unit_id, step_no, page, study_type, is_book, unit_end) VALUES (105, 1, 5, 44, 'phonicsWords', 1, 1);
INSERT INTO CONTENT_PHONICS_STEP (step_id, unit_id, step_no, page, study_type, val) VALUES (201, 2, 1, 46, 'phonicsWatch', 'b');
INSERT INTO CONTENT_PHONICS_STEP (step_id, unit_id, step_no, page, study_type) VALUES (202, 2, 2, 46, 'phonicsRotation1');
INSERT INTO CONTENT_PHONICS_STEP (step_id, unit_id, step_no, page, study_type) VALUES (203, 2, 3, 46, 'phonicsListen');
INSERT INTO CONTENT_PHONICS_STEP (step_id, unit_id, step_no, page, study_type, direction) VALUES (204, 2, 4, 46, 'phonicsCheck2', '소리를 듣고 빨간 글자를 고르세요.');
INSERT INTO CONTENT_PHONICS_STEP (step_id, unit_id, step_no, page, study_type) VALUES (206, 2, 5, 46, 'phonicsCompareU');
INSERT INTO CONTENT_PHONICS_STEP (step_id, unit_id, step_no, page, study_type) VALUES (207, 2, 6, 46, 'phonicsRotation3');
INSERT INTO CONTENT_PHONICS_STEP (step_id, unit_id, step_no, page, study_type) VALUES (208, 2, 7, 46, 'phonicsAnimation7a');
INSERT INTO CONTENT_PHONICS_STEP (step_id, unit_id, step_no, page, study_type, is_book, unit_end) VALUES (205, 2, 8, 48, 'phonicsWords', 1, 1);

INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word) VALUES (10201, 102, 1, 'a');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word) VALUES (10202, 102, 2, 't');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (10301, 103, 1, 'cat', 'a', '고양이');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (10302, 103, 2, 'hat', 'a', '모자');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (10303, 103, 3, 'tap', 't', '톡톡 두드리다');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, word_choice, meaning) VALUES (10401, 104, 1, 'cat', 'a', 'a, i, u', '고양이');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, word_choice, meaning) VALUES (10402, 104, 2, 'tap', 't', 't, d, p', '톡톡 두드리다');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (10501, 105, 1, 'at', 'a', '~에');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (10502, 105, 2, 'cat', 'a', '고양이');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (10503, 105, 3, 'hat', 'a', '모자');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (10504, 105, 4, 'tap', 't', '톡톡 두드리다');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word) VALUES (20201, 202, 1, 'b');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word) VALUES (20202, 202, 2, 'd');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20301, 203, 1, 'bat', 'b', '방망이');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20302, 203, 2, 'bed', 'b', '침대');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20303, 203, 3, 'dog', 'd', '개');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, word_choice, meaning) VALUES (20401, 204, 1, 'bat', 'b', 'b, d, p', '방망이');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, word_choice, meaning) VALUES (20402, 204, 2, 'dad', 'd', 'd, b, t', '아빠');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20501, 205, 1, 'bat', 'b', '방망이');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20502, 205, 2, 'bed', 'b', '침대');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20503, 205, 3, 'dad', 'd', '아빠');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20504, 205, 4, 'dog', 'd', '개');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20601, 206, 1, 'cub', 'u', '아기 곰');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20602, 206, 2, 'cube', 'u_e', '정육면체');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20603, 206, 3, 'tub', 'u', '욕조');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20604, 206, 4, 'tube', 'u_e', '관');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20701, 207, 1, 'bat', 'b', '방망이');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20702, 207, 2, 'bed', 'b', '침대');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20703, 207, 3, 'dad', 'd', '아빠');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20704, 207, 4, 'dog', 'd', '개');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20801, 208, 1, 'bat', 'b', '방망이');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20802, 208, 2, 'bed', 'b', '침대');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20803, 208, 3, 'dad', 'd', '아빠');
INSERT INTO CONTENT_PHONICS_DATA (word_id, step_id, word_no, word, word_red, meaning) VALUES (20804, 208, 4, 'dog', 'd', '개');

INSERT INTO CONTENT_PHONICS_FINALTEST (finaltest_id, course_id, question_no, question_type, question, sound_file) VALUES (1, 1, 1, 'speak', 'cat', 'words/cat_e.mp3');
INSERT INTO CONTENT_PHONICS_FINALTEST (finaltest_id, course_id, question_no, question_type, question, sound_file) VALUES (2, 1, 2, 'speak', 'bed', 'words/bed_e.mp3');
INSERT INTO CONTENT_PHONICS_FINALTEST (finaltest_id, course_id, question_no, question_type, question, answer, word_mask, choices, sound_file) VALUES (3, 1, 3, 'cloze', 'hat', 'a', 'h_t', 'a, e, i', 'words/hat_e.mp3');
INSERT INTO CONTENT_PHONICS_FINALTEST (finaltest_id, course_id, question_no, question_type, question, answer, sound_file) VALUES (4, 1, 4, 'listen', 'dog', 'dog', 'words/dog_e.mp3');
