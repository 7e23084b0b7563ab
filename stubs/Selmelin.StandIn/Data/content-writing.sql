-- Writing lessons' content (CONTENT_WRITING_*): courses (one a level), units, words, study sentences with their alternative lines, module paths, wrong-word comments and pattern speaking.
CREATE TABLE CONTENT_WRITING_COURSE (
    course_id    INTEGER PRIMARY KEY,
    course_title TEXT NOT NULL,
    book_order   INTEGER NOT NULL,
    is_active    INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_WRITING_UNIT (
    unit_id     INTEGER PRIMARY KEY,
    course_id   INTEGER NOT NULL REFERENCES CONTENT_WRITING_COURSE(course_id),
    unit_no     INTEGER NOT NULL,
    unit_title  TEXT NOT NULL,
    tag_code    TEXT NOT NULL,
    video_url   TEXT,
    img         TEXT,
    description TEXT,
    is_active   INTEGER NOT NULL DEFAULT 1,
    created_dt  TEXT NOT NULL
);
CREATE TABLE CONTENT_WRITING_WORD_LIST (
    word_id    INTEGER PRIMARY KEY,
    unit_id    INTEGER NOT NULL REFERENCES CONTENT_WRITING_UNIT(unit_id),
    word_no    INTEGER NOT NULL,
    word       TEXT NOT NULL,
    meaning    TEXT NOT NULL,
    img        TEXT,
    is_active  INTEGER NOT NULL DEFAULT 1,
    created_dt TEXT NOT NULL
);
CREATE TABLE CONTENT_WRITING_SENTENCE_LIST (
    sentence_id INTEGER PRIMARY KEY,
    unit_id     INTEGER NOT NULL REFERENCES CONTENT_WRITING_UNIT(unit_id),
    que_no      INTEGER NOT NULL,
    line_no     INTEGER NOT NULL,
    usage_type  TEXT NOT NULL,
    kor_text    TEXT NOT NULL,
    eng_text    TEXT NOT NULL,
    img         TEXT,
    is_active   INTEGER NOT NULL DEFAULT 1,
    created_dt  TEXT
);
CREATE TABLE CONTENT_WRITING_LINE_WRONG_WORD (
    sentence_id  INTEGER NOT NULL REFERENCES CONTENT_WRITING_SENTENCE_LIST(sentence_id),
    position     INTEGER NOT NULL,
    case_text    TEXT NOT NULL,
    comment_code TEXT NOT NULL
);
CREATE TABLE CONTENT_WRITING_MODULE_LIST (
    word      TEXT NOT NULL,
    word_repl TEXT NOT NULL,
    module_no INTEGER NOT NULL,
    words     TEXT NOT NULL,
    PRIMARY KEY (word, word_repl, module_no)
);
CREATE TABLE CONTENT_WRITING_MODULE_WRONG_WORD (
    word         TEXT NOT NULL,
    word_repl    TEXT NOT NULL,
    module_no    INTEGER NOT NULL,
    case_text    TEXT NOT NULL,
    comment_code TEXT NOT NULL
);
CREATE TABLE CONTENT_WRITING_COMMENT_LIST (
    comment_code  TEXT PRIMARY KEY,
    comment_text  TEXT NOT NULL,
    mp3_file_name TEXT
);
CREATE TABLE CONTENT_WRITING_PATTERN_SPEAKING_LIST (
    pattern_id     INTEGER PRIMARY KEY,
    course_id      INTEGER NOT NULL REFERENCES CONTENT_WRITING_COURSE(course_id),
    unit_id        INTEGER NOT NULL REFERENCES CONTENT_WRITING_UNIT(unit_id),
    sentence_no    INTEGER NOT NULL,
    sentence_en    TEXT NOT NULL,
    sentence_ko    TEXT NOT NULL,
    audio_clip_url TEXT,
    is_active      INTEGER NOT NULL DEFAULT 1
);

INSERT INTO CONTENT_WRITING_COURSE (course_id, course_title, book_order) VALUES
    (1, 'Writing Level 1', 1),
    (2, 'Writing Level 2', 2);

INSERT INTO CONTENT_WRITING_UNIT (unit_id, course_id, unit_no, unit_title, tag_code, video_url, img, description, created_dt) VALUES
    (1, 1, 1, 'Tall and Short', 'R001', 'videos/writing/W0101.mp4', 'writing/image/W0101.png', '사람의 모습을 말하는 문장을 써요.', '2025-01-01'),
    (2, 1, 2, 'Likes', 'R002', 'videos/writing/W0102.mp4', 'writing/image/W0102.png', '좋아하는 것과 싫어하는 것을 써요.', '2025-01-01'),
    (3, 2, 1, 'Last Weekend', 'R003', 'videos/writing/W0201.mp4', 'writing/image/W0201.png', '지난 일을 과거형으로 써요.', '2025-01-01');

INSERT INTO CONTENT_WRITING_WORD_LIST (word_id, unit_id, word_no, word, meaning, img, created_dt) VALUES
    (1, 1, 1, 'tall', '키가 큰', 'writing/image/tall.png', '2025-01-01'),
    (2, 1, 2, 'short', '키가 작은', 'writing/image/short.png', '2025-01-01'),
    (3, 1, 3, 'brother', '형, 오빠, 남동생', 'writing/image/brother.png', '2025-01-01'),
    (11, 2, 1, 'milk', '우유', 'writing/image/milk.png', '2025-01-01'),
    (12, 2, 2, 'soccer', '축구', 'writing/image/soccer.png', '2025-01-01'),
    (21, 3, 1, 'visit', '방문하다', 'writing/image/visit.png', '2025-01-01'),
    (22, 3, 2, 'weekend', '주말', 'writing/image/weekend.png', '2025-01-01');

INSERT INTO CONTENT_WRITING_SENTENCE_LIST (sentence_id, unit_id, que_no, line_no, usage_type, kor_text, eng_text, created_dt) VALUES
    (1, 1, 1, 1, 'STUDY', '우리 형은 키가 크다.', 'My brother is [tall].', '2025-01-01'),
    (2, 1, 1, 2, 'STUDY', '우리 형은 키가 크다.', 'My brother is very [tall].', '2025-01-01'),
    (3, 1, 2, 1, 'STUDY', '그녀는 키가 작지 않다.', 'She [isn''t] short.', '2025-01-01'),
    (11, 2, 1, 1, 'STUDY', '나는 우유를 좋아하지 않는다.', 'I [don''t] like milk.', '2025-01-01'),
    (12, 2, 2, 1, 'STUDY', '우리는 방과 후에 축구를 한다.', 'We play [soccer] after school.', '2025-01-01'),
    (21, 3, 1, 1, 'STUDY', '나는 할머니를 방문했다.', 'I [visited] my grandma.', '2025-01-01'),
    (22, 3, 2, 1, 'STUDY', '우리는 지난 주말에 밖에 나가지 않았다.', 'We [didn''t] go out last weekend.', '2025-01-01');

INSERT INTO CONTENT_WRITING_LINE_WRONG_WORD (sentence_id, position, case_text, comment_code) VALUES
    (1, 3, 'are', 'W001'),
    (11, 3, 'likes', 'W003'),
    (21, 2, '#', 'W004');

INSERT INTO CONTENT_WRITING_MODULE_LIST (word, word_repl, module_no, words) VALUES
    ('isn''t', 'is not', 1, 'is'),
    ('isn''t', 'is not', 2, 'not'),
    ('don''t', 'do not', 1, 'do'),
    ('don''t', 'do not', 2, 'not'),
    ('didn''t', 'did not', 1, 'did'),
    ('didn''t', 'did not', 2, 'not');

INSERT INTO CONTENT_WRITING_MODULE_WRONG_WORD (word, word_repl, module_no, case_text, comment_code) VALUES
    ('isn''t', 'is not', 2, '#', 'W002'),
    ('don''t', 'do not', 2, '#', 'W002'),
    ('didn''t', 'did not', 2, '#', 'W002');

INSERT INTO CONTENT_WRITING_COMMENT_LIST (comment_code, comment_text, mp3_file_name) VALUES
    ('W001', '주어가 한 사람이면 is를 써요.', 'writing/comment/W001.mp3'),
    ('W002', '부정문에는 not을 써요.', 'writing/comment/W002.mp3'),
    ('W003', 'don''t 뒤에는 동사원형을 써요.', 'writing/comment/W003.mp3'),
    ('W004', '지난 일은 과거형으로 써요.', 'writing/comment/W004.mp3');

INSERT INTO CONTENT_WRITING_PATTERN_SPEAKING_LIST (pattern_id, course_id, unit_id, sentence_no, sentence_en, sentence_ko, audio_clip_url) VALUES
    (1, 1, 1, 1, 'My brother is tall.', '우리 형은 키가 크다.', 'writing/pattern/W0101_1.mp3'),
    (2, 1, 1, 2, 'She isn''t short.', '그녀는 키가 작지 않다.', 'writing/pattern/W0101_2.mp3'),
    (3, 1, 2, 1, 'I don''t like milk.', '나는 우유를 좋아하지 않는다.', 'writing/pattern/W0102_1.mp3'),
    (4, 2, 3, 1, 'I visited my grandma.', '나는 할머니를 방문했다.', 'writing/pattern/W0201_1.mp3');
