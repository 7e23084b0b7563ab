-- Syntax lessons' content (CONTENT_SYNTAX_*): courses (one a level), units in seq_no order, study and exam sentences, review sentences, and the accepted Korean for each chunk (also for reading step 6's exam sentences, whose ids are in CONTENT_READING_SYNTAX_LIST).
CREATE TABLE CONTENT_SYNTAX_COURSE (
    course_id    INTEGER PRIMARY KEY,
    course_title TEXT NOT NULL,
    book_order   INTEGER NOT NULL,
    is_active    INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_SYNTAX_UNIT (
    unit_id     INTEGER PRIMARY KEY,
    course_id   INTEGER NOT NULL REFERENCES CONTENT_SYNTAX_COURSE(course_id),
    unit_no     INTEGER NOT NULL,
    seq_no      INTEGER NOT NULL,
    unit_title  TEXT NOT NULL,
    unit_kind   TEXT NOT NULL DEFAULT 'LEARN',
    tag_code    TEXT,
    description TEXT,
    teach_roles TEXT,
    created_dt  TEXT NOT NULL
);
CREATE TABLE CONTENT_SYNTAX_LIST (
    sentence_id  INTEGER PRIMARY KEY,
    unit_id      INTEGER NOT NULL REFERENCES CONTENT_SYNTAX_UNIT(unit_id),
    usage_type   TEXT NOT NULL,
    que_no       INTEGER NOT NULL,
    tag_code     TEXT,
    eng_text     TEXT NOT NULL,
    eng_chunk    TEXT NOT NULL,
    kor_text     TEXT NOT NULL,
    kor_chunk    TEXT NOT NULL,
    syntax_chunk TEXT NOT NULL,
    sc_kind      TEXT,
    m_kind       TEXT,
    s_kind       TEXT,
    v_kind       TEXT,
    is_active    INTEGER NOT NULL DEFAULT 1,
    created_dt   TEXT NOT NULL
);
CREATE TABLE CONTENT_SYNTAX_KOR_ANSWER (
    seq         INTEGER PRIMARY KEY,
    sentence_id INTEGER NOT NULL,
    chunk_idx   INTEGER NOT NULL,
    kor_input   TEXT NOT NULL,
    created_dt  TEXT NOT NULL
);
CREATE TABLE CONTENT_SYNTAX_REVIEW_LIST (
    sentence_id  INTEGER PRIMARY KEY,
    unit_id      INTEGER NOT NULL REFERENCES CONTENT_SYNTAX_UNIT(unit_id),
    tag_code     TEXT NOT NULL,
    eng_text     TEXT NOT NULL,
    eng_chunk    TEXT NOT NULL,
    kor_text     TEXT NOT NULL,
    kor_chunk    TEXT NOT NULL,
    syntax_chunk TEXT NOT NULL,
    difficulty   INTEGER,
    is_active    INTEGER NOT NULL DEFAULT 1,
    created_dt   TEXT NOT NULL
);
CREATE TABLE CONTENT_SYNTAX_REVIEW_ANSWER (
    seq         INTEGER PRIMARY KEY,
    sentence_id INTEGER NOT NULL REFERENCES CONTENT_SYNTAX_REVIEW_LIST(sentence_id),
    chunk_idx   INTEGER NOT NULL,
    kor_input   TEXT NOT NULL,
    created_dt  TEXT NOT NULL
);

INSERT INTO CONTENT_SYNTAX_COURSE (course_id, course_title, book_order) VALUES
    (1, '구문 1급', 1),
    (2, '구문 2급', 2);

INSERT INTO CONTENT_SYNTAX_UNIT (unit_id, course_id, unit_no, seq_no, unit_title, unit_kind, tag_code, description, teach_roles, created_dt) VALUES
    (101, 1, 1, 1, '주어와 동사', 'LEARN', 'SX-SV', '문장에서 주어와 동사를 찾아요.', 'S,V', '2025-01-01'),
    (102, 1, 2, 2, '목적어', 'LEARN', 'SX-SVO', '동사 뒤에서 목적어를 찾아요.', 'O', '2025-01-01'),
    (201, 2, 1, 3, '명령문과 권유문', 'LEARN', 'SX-IMP', '주어 없이 동사로 시작하는 문장을 알아봐요.', 'V', '2025-01-01');

INSERT INTO CONTENT_SYNTAX_LIST (sentence_id, unit_id, usage_type, que_no, tag_code, eng_text, eng_chunk, kor_text, kor_chunk, syntax_chunk, sc_kind, m_kind, s_kind, v_kind, created_dt) VALUES
    (1001, 101, 'STUDY', 1, 'SX-SV', 'Birds sing in the tree.', 'Birds / sing / in the tree.', '새들이 나무에서 노래한다.', '새들이 / 노래한다 / 나무에서', 'S / V / M', NULL, 'PREP', 'THING', 'ACTION', '2025-01-01'),
    (1002, 101, 'STUDY', 2, 'SX-SV', 'I am happy.', 'I / am / happy.', '나는 행복하다.', '나는 / ~이다 / 행복한', 'S / V / SC', 'STATE', NULL, 'PERSON', 'STATE', '2025-01-01'),
    (1003, 101, 'EXAM', 1, 'SX-SV', 'She runs fast.', 'She / runs / fast.', '그녀는 빠르게 달린다.', '그녀는 / 달린다 / 빠르게', 'S / V / M', NULL, 'ADV', 'PERSON', 'ACTION', '2025-01-01'),
    (1004, 101, 'EXAM', 2, 'SX-SV', 'Tom is a doctor.', 'Tom / is / a doctor.', 'Tom은 의사이다.', 'Tom은 / ~이다 / 의사', 'S / V / SC', 'PERSON', NULL, 'PERSON', 'STATE', '2025-01-01'),
    (1011, 102, 'STUDY', 1, 'SX-SVO', 'We like apples.', 'We / like / apples.', '우리는 사과를 좋아한다.', '우리는 / 좋아한다 / 사과를', 'S / V / O', NULL, NULL, 'PERSON', 'ACTION', '2025-01-01'),
    (1012, 102, 'EXAM', 1, 'SX-SVO', 'He reads a book every day.', 'He / reads / a book / every day.', '그는 매일 책을 읽는다.', '그는 / 읽는다 / 책을 / 매일', 'S / V / O / M', NULL, 'ADVP', 'PERSON', 'ACTION', '2025-01-01'),
    (2001, 201, 'STUDY', 1, 'SX-IMP', 'Open the door.', 'Open / the door.', '문을 열어라.', '열어라 / 문을', 'V / O', NULL, NULL, NULL, 'ACTION', '2025-01-01'),
    (2002, 201, 'EXAM', 1, 'SX-IMP', 'Let''s go to the park.', 'Let''s go / to the park.', '공원에 가자.', '가자 / 공원에', 'V / M', NULL, 'PREP', NULL, 'ACTION', '2025-01-01');

INSERT INTO CONTENT_SYNTAX_KOR_ANSWER (seq, sentence_id, chunk_idx, kor_input, created_dt) VALUES
    (1, 1001, 1, '[새들]이', '2025-01-01'),
    (2, 1001, 2, '노래한다', '2025-01-01'),
    (3, 1001, 3, '[나무]에서', '2025-01-01'),
    (4, 1002, 1, '[나]는', '2025-01-01'),
    (5, 1002, 2, '~이다', '2025-01-01'),
    (6, 1002, 3, '행복한', '2025-01-01'),
    (7, 1003, 1, '[그녀]는', '2025-01-01'),
    (8, 1003, 2, '달린다', '2025-01-01'),
    (9, 1003, 3, '[빠르게]', '2025-01-01'),
    (10, 1004, 1, '[Tom]은', '2025-01-01'),
    (11, 1004, 2, '~이다', '2025-01-01'),
    (12, 1004, 3, '의사', '2025-01-01'),
    (13, 1011, 1, '[우리]는', '2025-01-01'),
    (14, 1011, 2, '좋아한다', '2025-01-01'),
    (15, 1011, 3, '[사과]를', '2025-01-01'),
    (16, 1012, 1, '[그]는', '2025-01-01'),
    (17, 1012, 2, '읽는다', '2025-01-01'),
    (18, 1012, 3, '[책]을', '2025-01-01'),
    (19, 1012, 4, '매일', '2025-01-01'),
    (20, 2001, 1, '열어라', '2025-01-01'),
    (21, 2001, 2, '[문]을', '2025-01-01'),
    (22, 2002, 1, '가자', '2025-01-01'),
    (23, 2002, 2, '[공원]에', '2025-01-01'),
    (24, 11012, 1, '[씨앗]은', '2025-01-01'),
    (25, 11012, 2, '필요하다', '2025-01-01'),
    (26, 11012, 3, '[물]이', '2025-01-01'),
    (27, 11013, 1, '[그녀]는', '2025-01-01'),
    (28, 11013, 2, '심는다', '2025-01-01'),
    (29, 11013, 3, '[그것]을', '2025-01-01'),
    (30, 11013, 4, '[정원]에', '2025-01-01'),
    (31, 12012, 1, '[그녀]는', '2025-01-01'),
    (32, 12012, 2, '웃는다', '2025-01-01'),
    (33, 12012, 3, '꽃을 보고', '2025-01-01'),
    (34, 12013, 1, '[초록 잎]이', '2025-01-01'),
    (35, 12013, 2, '나온다', '2025-01-01'),
    (36, 21012, 1, '[바람]이', '2025-01-01'),
    (37, 21012, 2, '가져갔다', '2025-01-01'),
    (38, 21012, 3, '[연]을', '2025-01-01'),
    (39, 21012, 4, '멀리', '2025-01-01'),
    (40, 21013, 1, '[톰]은', '2025-01-01'),
    (41, 21013, 2, '찾았다', '2025-01-01'),
    (42, 21013, 3, '[그것]을', '2025-01-01'),
    (43, 21013, 4, '하루 종일', '2025-01-01');

INSERT INTO CONTENT_SYNTAX_REVIEW_LIST (sentence_id, unit_id, tag_code, eng_text, eng_chunk, kor_text, kor_chunk, syntax_chunk, difficulty, created_dt) VALUES
    (5001, 101, 'SX-SV', 'The baby sleeps.', 'The baby / sleeps.', '아기가 잔다.', '아기가 / 잔다', 'S / V', 1, '2025-01-01'),
    (5002, 101, 'SX-SV', 'My cat is cute.', 'My cat / is / cute.', '내 고양이는 귀엽다.', '내 고양이는 / ~이다 / 귀여운', 'S / V / SC', 2, '2025-01-01'),
    (5011, 102, 'SX-SVO', 'She plays the piano.', 'She / plays / the piano.', '그녀는 피아노를 연주한다.', '그녀는 / 연주한다 / 피아노를', 'S / V / O', 1, '2025-01-01'),
    (5021, 201, 'SX-IMP', 'Close the window.', 'Close / the window.', '창문을 닫아라.', '닫아라 / 창문을', 'V / O', 1, '2025-01-01');

INSERT INTO CONTENT_SYNTAX_REVIEW_ANSWER (seq, sentence_id, chunk_idx, kor_input, created_dt) VALUES
    (1, 5001, 1, '[아기]가', '2025-01-01'),
    (2, 5001, 2, '잔다', '2025-01-01'),
    (3, 5002, 1, '[내 고양이]는', '2025-01-01'),
    (4, 5002, 2, '~이다', '2025-01-01'),
    (5, 5002, 3, '귀여운', '2025-01-01'),
    (6, 5011, 1, '[그녀]는', '2025-01-01'),
    (7, 5011, 2, '연주한다', '2025-01-01'),
    (8, 5011, 3, '[피아노]를', '2025-01-01'),
    (9, 5021, 1, '닫아라', '2025-01-01'),
    (10, 5021, 2, '[창문]을', '2025-01-01');
