-- VocaPhonics (031) in the stand-in's content database: course 1 with units 1-2 and their words.
CREATE TABLE CONTENT_WORD_PHONICS_COURSE (
    course_id    INTEGER PRIMARY KEY,
    course_title TEXT NOT NULL,
    level        INTEGER NOT NULL,
    total_units  INTEGER NOT NULL,
    is_active    INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_WORD_PHONICS_UNIT (
    unit_id    INTEGER PRIMARY KEY,
    course_id  INTEGER NOT NULL REFERENCES CONTENT_WORD_PHONICS_COURSE(course_id),
    unit_no    INTEGER NOT NULL,
    unit_title TEXT NOT NULL,
    unit_type  TEXT NOT NULL DEFAULT 'phonics',
    is_active  INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_WORD_PHONICS_LIST (
    word_id   INTEGER PRIMARY KEY,
    unit_id   INTEGER NOT NULL REFERENCES CONTENT_WORD_PHONICS_UNIT(unit_id),
    word_no   INTEGER NOT NULL,
    word      TEXT NOT NULL,
    meaning   TEXT NOT NULL,
    grade     INTEGER NOT NULL DEFAULT 1,
    image_url TEXT,
    audio_url TEXT
);

INSERT INTO CONTENT_WORD_PHONICS_COURSE (course_id, course_title, level, total_units) VALUES (1, 'Voca Phonics 1', 1, 2);

INSERT INTO CONTENT_WORD_PHONICS_UNIT (unit_id, course_id, unit_no, unit_title) VALUES (1, 1, 1, 'Short a');
INSERT INTO CONTENT_WORD_PHONICS_UNIT (unit_id, course_id, unit_no, unit_title) VALUES (2, 1, 2, 'Short e');

INSERT INTO CONTENT_WORD_PHONICS_LIST (word_id, unit_id, word_no, word, meaning, image_url, audio_url) VALUES (11, 1, 1, 'cat', '고양이', 'vocaphonics/image/cat.png', 'vocaphonics/audio/cat.mp3');
INSERT INTO CONTENT_WORD_PHONICS_LIST (word_id, unit_id, word_no, word, meaning, image_url, audio_url) VALUES (12, 1, 2, 'bag', '가방', 'vocaphonics/image/bag.png', 'vocaphonics/audio/bag.mp3');
INSERT INTO CONTENT_WORD_PHONICS_LIST (word_id, unit_id, word_no, word, meaning, image_url, audio_url) VALUES (13, 1, 3, 'hat', '모자', 'vocaphonics/image/hat.png', 'vocaphonics/audio/hat.mp3');
INSERT INTO CONTENT_WORD_PHONICS_LIST (word_id, unit_id, word_no, word, meaning, image_url, audio_url) VALUES (14, 1, 4, 'map', '지도', 'vocaphonics/image/map.png', 'vocaphonics/audio/map.mp3');
INSERT INTO CONTENT_WORD_PHONICS_LIST (word_id, unit_id, word_no, word, meaning, image_url, audio_url) VALUES (15, 1, 5, 'fan', '선풍기', 'vocaphonics/image/fan.png', 'vocaphonics/audio/fan.mp3');
INSERT INTO CONTENT_WORD_PHONICS_LIST (word_id, unit_id, word_no, word, meaning, image_url, audio_url) VALUES (21, 2, 1, 'bed', '침대', 'vocaphonics/image/bed.png', 'vocaphonics/audio/bed.mp3');
INSERT INTO CONTENT_WORD_PHONICS_LIST (word_id, unit_id, word_no, word, meaning, image_url, audio_url) VALUES (22, 2, 2, 'pen', '펜', 'vocaphonics/image/pen.png', 'vocaphonics/audio/pen.mp3');
INSERT INTO CONTENT_WORD_PHONICS_LIST (word_id, unit_id, word_no, word, meaning, image_url, audio_url) VALUES (23, 2, 3, 'hen', '암탉', 'vocaphonics/image/hen.png', 'vocaphonics/audio/hen.mp3');
INSERT INTO CONTENT_WORD_PHONICS_LIST (word_id, unit_id, word_no, word, meaning, image_url, audio_url) VALUES (24, 2, 4, 'net', '그물', 'vocaphonics/image/net.png', 'vocaphonics/audio/net.mp3');
INSERT INTO CONTENT_WORD_PHONICS_LIST (word_id, unit_id, word_no, word, meaning, image_url, audio_url) VALUES (25, 2, 5, 'ten', '열', 'vocaphonics/image/ten.png', 'vocaphonics/audio/ten.mp3');
