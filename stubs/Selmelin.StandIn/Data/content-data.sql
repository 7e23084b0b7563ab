-- Rows of the stand-in's content database (see content-schema.sql).
INSERT INTO CONTENT_STAMP (content_version, built_at) VALUES ('1.0.0', '2025-01-01');

INSERT INTO CONTENT_WORD_COURSE (course_id, course, course_title, total_units, order_no) VALUES (1, 3001, 'Word Level 1', 2, 1);

INSERT INTO CONTENT_WORD_UNIT (unit_id, course_id, unit_no, unit_title) VALUES (11, 1, 1, 'Unit 1');
INSERT INTO CONTENT_WORD_UNIT (unit_id, course_id, unit_no, unit_title) VALUES (12, 1, 2, 'Unit 2');

INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (101, 11, 'apple', '사과', 'n', 'word/audio/apple.mp3', 'ap-ple');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (102, 11, 'river', '강', 'n', 'word/audio/river.mp3', 'riv-er');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, build_body, build_body_gloss) VALUES (103, 11, 'unhappy', '불행한', 'adj', 'word/audio/unhappy.mp3', 'happy', '행복한');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url) VALUES (104, 11, 'build', '짓다', 'v', 'word/audio/build.mp3');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url) VALUES (105, 11, 'quiet', '조용한', 'adj', 'word/audio/quiet.mp3');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (106, 11, 'pencil', '연필', 'n', 'word/audio/pencil.mp3', 'pen-cil');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (107, 11, 'window', '창문', 'n', 'word/audio/window.mp3', 'win-dow');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (108, 11, 'yellow', '노란', 'adj', 'word/audio/yellow.mp3', 'yel-low');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (109, 11, 'open', '열다', 'v', 'word/audio/open.mp3', 'o-pen');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (110, 11, 'garden', '정원', 'n', 'word/audio/garden.mp3', 'gar-den');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (111, 12, 'basket', '바구니', 'n', 'word/audio/basket.mp3', 'bas-ket');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (112, 12, 'little', '작은', 'adj', 'word/audio/little.mp3', 'lit-tle');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (113, 12, 'begin', '시작하다', 'v', 'word/audio/begin.mp3', 'be-gin');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (114, 12, 'monkey', '원숭이', 'n', 'word/audio/monkey.mp3', 'mon-key');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (115, 12, 'winter', '겨울', 'n', 'word/audio/winter.mp3', 'win-ter');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (116, 12, 'follow', '따라가다', 'v', 'word/audio/follow.mp3', 'fol-low');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (117, 12, 'doctor', '의사', 'n', 'word/audio/doctor.mp3', 'doc-tor');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (118, 12, 'carry', '나르다', 'v', 'word/audio/carry.mp3', 'car-ry');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (119, 12, 'lemon', '레몬', 'n', 'word/audio/lemon.mp3', 'lem-on');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (120, 12, 'busy', '바쁜', 'adj', 'word/audio/busy.mp3', 'bus-y');

INSERT INTO CONTENT_WORD_BUILD_PART (word_id, attach_order, part_text, part_gloss, side, surface_after, literal_meaning, polished_meaning)
VALUES (103, 1, 'un', '아닌', 'L', 'unhappy', '행복하지 않은', '불행한');

INSERT INTO CONTENT_WORD_KOREAN_SYN (word_id, meaning_text) VALUES (102, '하천');
INSERT INTO CONTENT_WORD_KOREAN_SYN (word_id, meaning_text) VALUES (105, '고요한');
INSERT INTO CONTENT_WORD_ENGLISH_SYN (word_id, synonym_word) VALUES (103, 'sad');
INSERT INTO CONTENT_WORD_ENGLISH_SYN (word_id, synonym_word) VALUES (105, 'silent');

INSERT INTO CONTENT_WORD_WRONG_LIST (wrong_id, word, w_num, wrong_meaning, created_dt) VALUES (1, 'apple', 1, '바나나', '2025-01-01');
INSERT INTO CONTENT_WORD_WRONG_LIST (wrong_id, word, w_num, wrong_meaning, created_dt) VALUES (2, 'apple', 2, '포도', '2025-01-01');
INSERT INTO CONTENT_WORD_WRONG_LIST (wrong_id, word, w_num, wrong_meaning, created_dt) VALUES (3, 'apple', 3, '배', '2025-01-01');
