-- Grammar lessons' content (CONTENT_GRAMMAR_*): courses, units, explanation lines, exam items by tag group with their accepted answers, and review items.
CREATE TABLE CONTENT_GRAMMAR_COURSE (
    course_id    INTEGER PRIMARY KEY,
    course_no    INTEGER NOT NULL,
    course_title TEXT NOT NULL,
    level        INTEGER NOT NULL,
    order_no     INTEGER NOT NULL
);
CREATE TABLE CONTENT_GRAMMAR_UNIT (
    unit_id     INTEGER PRIMARY KEY,
    course_id   INTEGER NOT NULL REFERENCES CONTENT_GRAMMAR_COURSE(course_id),
    unit_no     INTEGER NOT NULL,
    unit_title  TEXT NOT NULL,
    unit_type   TEXT NOT NULL DEFAULT 'normal',
    video_loc_1 TEXT,
    video_loc_2 TEXT,
    video_loc_3 TEXT,
    order_no    INTEGER NOT NULL,
    seq_no      INTEGER NOT NULL,
    tag_code    TEXT
);
CREATE TABLE CONTENT_GRAMMAR_EXPL_SENTENCE (
    unit_id   INTEGER NOT NULL REFERENCES CONTENT_GRAMMAR_UNIT(unit_id),
    line_no   INTEGER NOT NULL,
    line_type TEXT NOT NULL,
    sentence  TEXT NOT NULL,
    PRIMARY KEY (unit_id, line_no)
);
CREATE TABLE CONTENT_GRAMMAR_GROUP (
    group_no    INTEGER PRIMARY KEY,
    tag_code    TEXT NOT NULL,
    c_num       INTEGER NOT NULL,
    total_count INTEGER NOT NULL,
    description TEXT
);
CREATE TABLE CONTENT_GRAMMAR_LIST (
    grammar_id INTEGER PRIMARY KEY,
    group_no   INTEGER NOT NULL REFERENCES CONTENT_GRAMMAR_GROUP(group_no),
    tag_code   TEXT NOT NULL,
    c_num      INTEGER NOT NULL,
    que_no     INTEGER NOT NULL,
    direction  TEXT NOT NULL,
    example    TEXT,
    choice_1   TEXT,
    choice_2   TEXT,
    choice_3   TEXT,
    choice_4   TEXT,
    choice_5   TEXT,
    tag_2      TEXT,
    tag_3      TEXT,
    tag_4      TEXT,
    tag_5      TEXT,
    comment_2  TEXT,
    comment_3  TEXT,
    comment_4  TEXT,
    comment_5  TEXT,
    answer     TEXT,
    reg_date   TEXT,
    del_flag   TEXT NOT NULL DEFAULT 'N'
);
CREATE TABLE CONTENT_GRAMMAR_ANSWER (
    answer_id   INTEGER PRIMARY KEY,
    grammar_id  INTEGER NOT NULL REFERENCES CONTENT_GRAMMAR_LIST(grammar_id),
    answer_text TEXT NOT NULL
);
CREATE TABLE CONTENT_GRAMMAR_REVIEW_LIST (
    review_id  INTEGER PRIMARY KEY,
    tag_code   TEXT NOT NULL,
    difficulty INTEGER NOT NULL,
    c_num      INTEGER NOT NULL,
    direction  TEXT NOT NULL,
    example    TEXT,
    choice_1   TEXT,
    choice_2   TEXT,
    choice_3   TEXT,
    choice_4   TEXT,
    choice_5   TEXT,
    comment_2  TEXT,
    comment_3  TEXT,
    comment_4  TEXT,
    comment_5  TEXT,
    answer     TEXT,
    del_flag   TEXT NOT NULL DEFAULT 'N'
);
CREATE TABLE CONTENT_GRAMMAR_REVIEW_ANSWER (
    answer_id   INTEGER PRIMARY KEY,
    review_id   INTEGER NOT NULL REFERENCES CONTENT_GRAMMAR_REVIEW_LIST(review_id),
    answer_text TEXT NOT NULL
);

INSERT INTO CONTENT_GRAMMAR_COURSE (course_id, course_no, course_title, level, order_no) VALUES
    (1, 1, 'Grammar Level 1', 1, 1),
    (2, 2, 'Grammar Level 2', 2, 2);

INSERT INTO CONTENT_GRAMMAR_UNIT (unit_id, course_id, unit_no, unit_title, unit_type, video_loc_1, order_no, seq_no, tag_code) VALUES
    (1, 1, 1, 'be동사의 현재형', 'normal', 'videos/grammar/SG_S1001.mp4', 1, 1, 'GR-BE'),
    (2, 1, 2, '일반동사의 현재형', 'normal', 'videos/grammar/SG_S1002.mp4', 2, 2, 'GR-VERB'),
    (3, 2, 1, '과거시제', 'normal', 'videos/grammar/SG_S2001.mp4', 1, 3, 'GR-PAST');

INSERT INTO CONTENT_GRAMMAR_EXPL_SENTENCE (unit_id, line_no, line_type, sentence) VALUES
    (1, 1, 'T', 'be동사의 현재형'),
    (1, 2, 'S', '주어가 I이면 am, 3인칭 단수이면 is, 복수이면 are를 쓴다.'),
    (1, 3, 'E', 'I [am] a student.'),
    (1, 4, 'E', 'She [is] my sister.'),
    (2, 1, 'T', '일반동사의 현재형'),
    (2, 2, 'S', '주어가 3인칭 단수이면 동사에 -s나 -es를 붙인다.'),
    (2, 3, 'E', 'He [plays] soccer.'),
    (2, 4, 'E', 'They [like] music.'),
    (3, 1, 'T', '과거시제'),
    (3, 2, 'S', '지난 일은 동사의 과거형으로 쓴다.'),
    (3, 3, 'E', 'I [visited] my uncle yesterday.'),
    (3, 4, 'E', 'She [was] tired last night.');

INSERT INTO CONTENT_GRAMMAR_GROUP (group_no, tag_code, c_num, total_count, description) VALUES
    (11, 'GR-BE', 1, 2, '알맞은 be동사 고르기'),
    (12, 'GR-BE', 4, 1, 'be동사 쓰기'),
    (21, 'GR-VERB', 1, 2, '알맞은 동사 형태 고르기'),
    (22, 'GR-VERB', 4, 1, '3인칭 단수 동사 쓰기'),
    (31, 'GR-PAST', 1, 2, '알맞은 과거형 고르기'),
    (32, 'GR-PAST', 4, 1, '과거형 쓰기');

INSERT INTO CONTENT_GRAMMAR_LIST (grammar_id, group_no, tag_code, c_num, que_no, direction, example, choice_1, choice_2, choice_3, comment_2, comment_3, answer, reg_date) VALUES
    (101, 11, 'GR-BE', 1, 1, '빈칸에 알맞은 말을 고르시오.', 'She ___ a teacher.', 'is', 'am', 'are', 'am은 주어가 I일 때 쓴다.', 'are는 주어가 복수일 때 쓴다.', 'is', '2025-01-01'),
    (102, 11, 'GR-BE', 1, 2, '빈칸에 알맞은 말을 고르시오.', 'We ___ friends.', 'are', 'is', 'am', 'is는 주어가 3인칭 단수일 때 쓴다.', 'am은 주어가 I일 때 쓴다.', 'are', '2025-01-01'),
    (103, 12, 'GR-BE', 4, 1, '괄호 안의 말을 알맞은 형태로 바꿔 쓰시오.', 'I (be) happy.', 'am', '주어가 I이면 am을 쓴다.', NULL, NULL, NULL, 'am', '2025-01-01'),
    (201, 21, 'GR-VERB', 1, 1, '빈칸에 알맞은 말을 고르시오.', 'He ___ soccer every day.', 'plays', 'play', 'playing', '주어가 3인칭 단수이면 -s를 붙인다.', '-ing 형태만으로는 동사가 될 수 없다.', 'plays', '2025-01-01'),
    (202, 21, 'GR-VERB', 1, 2, '빈칸에 알맞은 말을 고르시오.', 'They ___ music.', 'like', 'likes', 'liking', '주어가 복수이면 -s를 붙이지 않는다.', '-ing 형태만으로는 동사가 될 수 없다.', 'like', '2025-01-01'),
    (203, 22, 'GR-VERB', 4, 1, '괄호 안의 말을 알맞은 형태로 바꿔 쓰시오.', 'She (watch) TV every night.', 'watches', '-ch로 끝나는 동사에는 -es를 붙인다.', NULL, NULL, NULL, 'watches', '2025-01-01'),
    (301, 31, 'GR-PAST', 1, 1, '빈칸에 알맞은 말을 고르시오.', 'I ___ my uncle yesterday.', 'visited', 'visit', 'visits', 'yesterday가 있으면 과거형을 쓴다.', 'yesterday가 있으면 과거형을 쓴다.', 'visited', '2025-01-01'),
    (302, 31, 'GR-PAST', 1, 2, '빈칸에 알맞은 말을 고르시오.', 'She ___ tired last night.', 'was', 'is', 'were', 'last night이 있으면 과거형을 쓴다.', 'were는 주어가 복수일 때 쓴다.', 'was', '2025-01-01'),
    (303, 32, 'GR-PAST', 4, 1, '괄호 안의 말을 알맞은 형태로 바꿔 쓰시오.', 'We (play) baseball yesterday.', 'played', '과거형은 동사에 -ed를 붙인다.', NULL, NULL, NULL, 'played', '2025-01-01');

INSERT INTO CONTENT_GRAMMAR_ANSWER (answer_id, grammar_id, answer_text) VALUES
    (1, 103, 'I am happy.'),
    (2, 203, 'She watches TV every night.'),
    (3, 303, 'We played baseball yesterday.');

INSERT INTO CONTENT_GRAMMAR_REVIEW_LIST (review_id, tag_code, difficulty, c_num, direction, example, choice_1, choice_2, choice_3, comment_2, comment_3, answer) VALUES
    (1001, 'GR-BE', 1, 1, '빈칸에 알맞은 말을 고르시오.', 'I ___ ten years old.', 'am', 'is', 'are', 'is는 주어가 3인칭 단수일 때 쓴다.', 'are는 주어가 복수일 때 쓴다.', 'am'),
    (1002, 'GR-BE', 2, 1, '빈칸에 알맞은 말을 고르시오.', 'My parents ___ at home.', 'are', 'is', 'am', 'is는 주어가 3인칭 단수일 때 쓴다.', 'am은 주어가 I일 때 쓴다.', 'are'),
    (1003, 'GR-BE', 3, 4, '괄호 안의 말을 알맞은 형태로 바꿔 쓰시오.', 'He (be) not hungry.', 'is', '주어가 He이면 is를 쓴다.', NULL, NULL, NULL, 'is'),
    (1011, 'GR-VERB', 1, 1, '빈칸에 알맞은 말을 고르시오.', 'My brother ___ to school.', 'goes', 'go', 'going', '주어가 3인칭 단수이면 -es를 붙인다.', '-ing 형태만으로는 동사가 될 수 없다.', 'goes'),
    (1012, 'GR-VERB', 2, 1, '빈칸에 알맞은 말을 고르시오.', 'We ___ English.', 'study', 'studies', 'studying', '주어가 복수이면 -es를 붙이지 않는다.', '-ing 형태만으로는 동사가 될 수 없다.', 'study'),
    (1013, 'GR-VERB', 3, 4, '괄호 안의 말을 알맞은 형태로 바꿔 쓰시오.', 'He (have) a dog.', 'has', 'have의 3인칭 단수형은 has이다.', NULL, NULL, NULL, 'has'),
    (1021, 'GR-PAST', 1, 1, '빈칸에 알맞은 말을 고르시오.', 'They ___ happy yesterday.', 'were', 'are', 'was', 'yesterday가 있으면 과거형을 쓴다.', 'was는 주어가 단수일 때 쓴다.', 'were'),
    (1022, 'GR-PAST', 2, 1, '빈칸에 알맞은 말을 고르시오.', 'He ___ a letter last week.', 'wrote', 'writes', 'write', 'last week가 있으면 과거형을 쓴다.', 'last week가 있으면 과거형을 쓴다.', 'wrote'),
    (1023, 'GR-PAST', 3, 4, '괄호 안의 말을 알맞은 형태로 바꿔 쓰시오.', 'I (go) to the park yesterday.', 'went', 'go의 과거형은 went이다.', NULL, NULL, NULL, 'went');

INSERT INTO CONTENT_GRAMMAR_REVIEW_ANSWER (answer_id, review_id, answer_text) VALUES
    (1, 1003, 'He is not hungry.'),
    (2, 1013, 'He has a dog.'),
    (3, 1023, 'I went to the park yesterday.');
