-- Library mock-exam content (007 mock shelf, exam, read, words and translate steps): the CONTENT_MOCKTEST_* tables.
CREATE TABLE CONTENT_MOCKTEST_EXAM (
    exam_id    INTEGER PRIMARY KEY,
    exam_year  INTEGER NOT NULL,
    exam_month INTEGER NOT NULL,
    exam_title TEXT NOT NULL,
    grade      INTEGER NOT NULL,
    is_active  INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_MOCKTEST_TYPE (
    type_code  TEXT PRIMARY KEY,
    type_title TEXT NOT NULL
);
CREATE TABLE CONTENT_MOCKTEST_PASSAGE (
    passage_id INTEGER PRIMARY KEY,
    exam_id    INTEGER NOT NULL REFERENCES CONTENT_MOCKTEST_EXAM(exam_id),
    kind       TEXT NOT NULL,
    que_from   INTEGER NOT NULL,
    que_to     INTEGER NOT NULL,
    raw_text   TEXT,
    clean_text TEXT,
    footnote   TEXT,
    word_count INTEGER,
    kor_text   TEXT,
    audio_url  TEXT,
    is_active  INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_MOCKTEST_QUESTION (
    question_id INTEGER PRIMARY KEY,
    exam_id     INTEGER NOT NULL REFERENCES CONTENT_MOCKTEST_EXAM(exam_id),
    passage_id  INTEGER NOT NULL REFERENCES CONTENT_MOCKTEST_PASSAGE(passage_id),
    que_no      INTEGER NOT NULL,
    type_code   TEXT NOT NULL REFERENCES CONTENT_MOCKTEST_TYPE(type_code),
    direction   TEXT NOT NULL,
    choice_1    TEXT,
    choice_2    TEXT,
    choice_3    TEXT,
    choice_4    TEXT,
    choice_5    TEXT,
    answer_no   INTEGER NOT NULL,
    points      INTEGER,
    is_active   INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_MOCKTEST_SENTENCE (
    sentence_id INTEGER PRIMARY KEY,
    passage_id  INTEGER NOT NULL REFERENCES CONTENT_MOCKTEST_PASSAGE(passage_id),
    sentence_no INTEGER NOT NULL,
    para_no     INTEGER,
    eng_text    TEXT NOT NULL,
    kor_text    TEXT,
    eng_chunk   TEXT,
    kor_chunk   TEXT,
    audio_start REAL,
    audio_end   REAL,
    is_active   INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_MOCKTEST_WORD_LIST (
    word_id         INTEGER PRIMARY KEY,
    passage_id      INTEGER NOT NULL REFERENCES CONTENT_MOCKTEST_PASSAGE(passage_id),
    word_no         INTEGER NOT NULL,
    word            TEXT NOT NULL,
    meaning         TEXT NOT NULL,
    sentence_id     INTEGER REFERENCES CONTENT_MOCKTEST_SENTENCE(sentence_id),
    audio_url       TEXT,
    etymology_split TEXT,
    etymology_hints TEXT,
    etymology_kinds TEXT,
    etymology_note  TEXT,
    is_active       INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_MOCKTEST_DAY (
    level_no   INTEGER NOT NULL,
    day_no     INTEGER NOT NULL,
    seq_no     INTEGER NOT NULL,
    passage_id INTEGER NOT NULL REFERENCES CONTENT_MOCKTEST_PASSAGE(passage_id),
    is_active  INTEGER NOT NULL DEFAULT 1,
    PRIMARY KEY (level_no, day_no, seq_no)
);

INSERT INTO CONTENT_MOCKTEST_EXAM (exam_id, exam_year, exam_month, exam_title, grade, is_active) VALUES
    (901, 2024, 3, '2024년 3월 고1 전국연합학력평가', 10, 1);

INSERT INTO CONTENT_MOCKTEST_TYPE (type_code, type_title) VALUES
    ('PURPOSE', '글의 목적'),
    ('CLAIM', '필자의 주장'),
    ('TOPIC', '글의 주제');

INSERT INTO CONTENT_MOCKTEST_PASSAGE (passage_id, exam_id, kind, que_from, que_to, raw_text, word_count, kor_text, audio_url, is_active) VALUES
    (9101, 901, 'READING', 18, 18,
     'Our town library will close for two weeks.' || char(10) || 'We will paint the walls and fix the roof.' || char(10) || 'Please return your books before Friday.',
     23, '우리 마을 도서관은 2주 동안 문을 닫을 것입니다. 우리는 벽을 칠하고 지붕을 고칠 것입니다. 금요일 전에 책을 반납해 주세요.',
     'mocktest/audio/9101.mp3', 1),
    (9102, 901, 'READING', 20, 20,
     'Many students sleep less than seven hours. Sleep helps the brain remember new things. So students should go to bed early.',
     21, '많은 학생들이 7시간보다 적게 잔다. 잠은 뇌가 새로운 것을 기억하도록 돕는다. 그러므로 학생들은 일찍 잠자리에 들어야 한다.',
     'mocktest/audio/9102.mp3', 1),
    (9103, 901, 'READING', 23, 23,
     'Plastic bags are cheap and easy to use. But they stay in the sea for hundreds of years. Many sea animals are hurt by them.',
     25, '비닐봉지는 싸고 사용하기 쉽다. 하지만 그것들은 수백 년 동안 바다에 남는다. 많은 바다 동물들이 그것들 때문에 다친다.',
     'mocktest/audio/9103.mp3', 1);

INSERT INTO CONTENT_MOCKTEST_QUESTION (question_id, exam_id, passage_id, que_no, type_code, direction, choice_1, choice_2, choice_3, choice_4, choice_5, answer_no, points, is_active) VALUES
    (91018, 901, 9101, 18, 'PURPOSE', '다음 글의 목적으로 가장 적절한 것은?',
     '도서관 휴관을 알리려고', '새 책을 소개하려고', '봉사자를 모집하려고', '독서 대회를 홍보하려고', '도서관 위치를 안내하려고', 1, 2, 1),
    (91020, 901, 9102, 20, 'CLAIM', '다음 글에서 필자가 주장하는 바로 가장 적절한 것은?',
     '학생들은 운동을 많이 해야 한다.', '학생들은 일찍 잠자리에 들어야 한다.', '학생들은 책을 많이 읽어야 한다.', '학생들은 아침을 먹어야 한다.', '학생들은 친구를 도와야 한다.', 2, 2, 1),
    (91023, 901, 9103, 23, 'TOPIC', '다음 글의 주제로 가장 적절한 것은?',
     '비닐봉지를 만드는 방법', '바다 동물의 먹이', '비닐봉지가 바다에 주는 피해', '바다 여행의 즐거움', '값싼 물건의 장점', 3, 3, 1);

INSERT INTO CONTENT_MOCKTEST_SENTENCE (sentence_id, passage_id, sentence_no, para_no, eng_text, kor_text, eng_chunk, kor_chunk, audio_start, audio_end, is_active) VALUES
    (910101, 9101, 1, 1, 'Our town library will close for two weeks.', '우리 마을 도서관은 2주 동안 문을 닫을 것입니다.', '["Our town library","will close","for two weeks."]', '["우리 마을 도서관은","문을 닫을 것입니다","2주 동안"]', 0.0, 3.0, 1),
    (910102, 9101, 2, 2, 'We will paint the walls and fix the roof.', '우리는 벽을 칠하고 지붕을 고칠 것입니다.', '["We","will paint the walls","and fix the roof."]', '["우리는","벽을 칠할 것입니다","그리고 지붕을 고칠 것입니다"]', 3.0, 6.0, 1),
    (910103, 9101, 3, 3, 'Please return your books before Friday.', '금요일 전에 책을 반납해 주세요.', '["Please return","your books","before Friday."]', '["반납해 주세요","여러분의 책을","금요일 전에"]', 6.0, 8.5, 1),
    (910201, 9102, 1, 1, 'Many students sleep less than seven hours.', '많은 학생들이 7시간보다 적게 잔다.', '["Many students","sleep","less than seven hours."]', '["많은 학생들이","잔다","7시간보다 적게"]', 0.0, 3.0, 1),
    (910202, 9102, 2, 1, 'Sleep helps the brain remember new things.', '잠은 뇌가 새로운 것을 기억하도록 돕는다.', '["Sleep","helps","the brain","remember new things."]', '["잠은","돕는다","뇌가","새로운 것을 기억하도록"]', 3.0, 6.0, 1),
    (910203, 9102, 3, 1, 'So students should go to bed early.', '그러므로 학생들은 일찍 잠자리에 들어야 한다.', '["So students","should go","to bed early."]', '["그러므로 학생들은","들어야 한다","일찍 잠자리에"]', 6.0, 8.5, 1),
    (910301, 9103, 1, 1, 'Plastic bags are cheap and easy to use.', '비닐봉지는 싸고 사용하기 쉽다.', '["Plastic bags","are cheap","and easy to use."]', '["비닐봉지는","싸다","그리고 사용하기 쉽다"]', 0.0, 3.0, 1),
    (910302, 9103, 2, 1, 'But they stay in the sea for hundreds of years.', '하지만 그것들은 수백 년 동안 바다에 남는다.', '["But they","stay","in the sea","for hundreds of years."]', '["하지만 그것들은","남는다","바다에","수백 년 동안"]', 3.0, 6.5, 1),
    (910303, 9103, 3, 1, 'Many sea animals are hurt by them.', '많은 바다 동물들이 그것들 때문에 다친다.', '["Many sea animals","are hurt","by them."]', '["많은 바다 동물들이","다친다","그것들 때문에"]', 6.5, 9.0, 1);

INSERT INTO CONTENT_MOCKTEST_WORD_LIST (word_id, passage_id, word_no, word, meaning, sentence_id, audio_url, etymology_split, etymology_hints, etymology_kinds, etymology_note, is_active) VALUES
    (910111, 9101, 1, 'library', '도서관', 910101, 'mocktest/words/library.mp3', NULL, NULL, NULL, NULL, 1),
    (910112, 9101, 2, 'close', '닫다', 910101, 'mocktest/words/close.mp3', NULL, NULL, NULL, NULL, 1),
    (910113, 9101, 3, 'paint', '칠하다', 910102, 'mocktest/words/paint.mp3', NULL, NULL, NULL, NULL, 1),
    (910114, 9101, 4, 'roof', '지붕', 910102, 'mocktest/words/roof.mp3', NULL, NULL, NULL, NULL, 1),
    (910115, 9101, 5, 'return', '반납하다', 910103, 'mocktest/words/return.mp3', 're.turn', '다시.돌리다', 'PRE.ROOT', '다시 돌려주다', 1),
    (910211, 9102, 1, 'sleep', '잠', 910201, 'mocktest/words/sleep.mp3', NULL, NULL, NULL, NULL, 1),
    (910212, 9102, 2, 'brain', '뇌', 910202, 'mocktest/words/brain.mp3', NULL, NULL, NULL, NULL, 1),
    (910213, 9102, 3, 'remember', '기억하다', 910202, 'mocktest/words/remember.mp3', NULL, NULL, NULL, NULL, 1),
    (910214, 9102, 4, 'early', '일찍', 910203, 'mocktest/words/early.mp3', NULL, NULL, NULL, NULL, 1),
    (910311, 9103, 1, 'cheap', '값싼', 910301, 'mocktest/words/cheap.mp3', NULL, NULL, NULL, NULL, 1),
    (910312, 9103, 2, 'sea', '바다', 910302, 'mocktest/words/sea.mp3', NULL, NULL, NULL, NULL, 1),
    (910313, 9103, 3, 'hundreds', '수백', 910302, 'mocktest/words/hundreds.mp3', NULL, NULL, NULL, NULL, 1),
    (910314, 9103, 4, 'hurt', '다치게 하다', 910303, 'mocktest/words/hurt.mp3', NULL, NULL, NULL, NULL, 1);

INSERT INTO CONTENT_MOCKTEST_DAY (level_no, day_no, seq_no, passage_id, is_active) VALUES
    (1, 1, 1, 9101, 1),
    (1, 1, 2, 9102, 1),
    (2, 1, 1, 9103, 1);
