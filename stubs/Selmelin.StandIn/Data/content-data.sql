-- Rows of the stand-in's content database (see content-schema.sql).
INSERT INTO CONTENT_STAMP (content_version, built_at) VALUES ('1.0.0', '2025-01-01');

INSERT INTO CONTENT_WORD_COURSE (course_id, course, course_title, total_units, order_no) VALUES (1, 3001, 'Word Level 1', 2, 1);

INSERT INTO CONTENT_WORD_UNIT (unit_id, course_id, unit_no, unit_title) VALUES (11, 1, 1, 'Unit 1');
INSERT INTO CONTENT_WORD_UNIT (unit_id, course_id, unit_no, unit_title) VALUES (12, 1, 2, 'Unit 2');

INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (101, 11, 'apple', '사과', 'n', 'word/audio/apple.mp3', 'ap-ple');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, syllable_split) VALUES (102, 11, 'river', '강', 'n', 'word/audio/river.mp3', 'riv-er');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url, build_body, build_body_gloss) VALUES (103, 11, 'unhappy', '불행한', 'adj', 'word/audio/unhappy.mp3', 'happy', '행복한');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url) VALUES (104, 12, 'build', '짓다', 'v', 'word/audio/build.mp3');
INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, audio_url) VALUES (105, 12, 'quiet', '조용한', 'adj', 'word/audio/quiet.mp3');

INSERT INTO CONTENT_WORD_BUILD_PART (word_id, attach_order, part_text, part_gloss, side, surface_after, literal_meaning, polished_meaning)
VALUES (103, 1, 'un', '아닌', 'L', 'unhappy', '행복하지 않은', '불행한');

INSERT INTO CONTENT_WORD_KOREAN_SYN (word_id, meaning_text) VALUES (102, '하천');
INSERT INTO CONTENT_WORD_KOREAN_SYN (word_id, meaning_text) VALUES (105, '고요한');
INSERT INTO CONTENT_WORD_ENGLISH_SYN (word_id, synonym_word) VALUES (103, 'sad');
INSERT INTO CONTENT_WORD_ENGLISH_SYN (word_id, synonym_word) VALUES (105, 'silent');

INSERT INTO CONTENT_WORD_WRONG_LIST (wrong_id, word, w_num, wrong_meaning, created_dt) VALUES (1, 'apple', 1, '바나나', '2025-01-01');
INSERT INTO CONTENT_WORD_WRONG_LIST (wrong_id, word, w_num, wrong_meaning, created_dt) VALUES (2, 'apple', 2, '포도', '2025-01-01');
INSERT INTO CONTENT_WORD_WRONG_LIST (wrong_id, word, w_num, wrong_meaning, created_dt) VALUES (3, 'apple', 3, '배', '2025-01-01');
