-- Level test (006) in the stand-in's content database: words for levels 1-2 (two batches each), grammar for level 1 (band 1) and reading sentences for levels 1 and 3.
CREATE TABLE CONTENT_LEVELTEST_WORD (
    word_id         INTEGER PRIMARY KEY,
    level           INTEGER NOT NULL,
    batch_no        INTEGER NOT NULL,
    word            TEXT NOT NULL,
    primary_meaning TEXT NOT NULL
);
CREATE TABLE CONTENT_LEVELTEST_WORD_MEANING (
    word_id INTEGER NOT NULL REFERENCES CONTENT_LEVELTEST_WORD(word_id),
    meaning TEXT NOT NULL
);
CREATE TABLE CONTENT_LEVELTEST_GRAMMAR (
    grammar_id     INTEGER PRIMARY KEY,
    level          INTEGER NOT NULL,
    batch_no       INTEGER NOT NULL,
    question_no    INTEGER NOT NULL,
    question_type  TEXT NOT NULL,
    direction      TEXT NOT NULL,
    question_text  TEXT NOT NULL,
    primary_answer TEXT NOT NULL
);
CREATE TABLE CONTENT_LEVELTEST_GRAMMAR_ANSWER (
    grammar_id INTEGER NOT NULL REFERENCES CONTENT_LEVELTEST_GRAMMAR(grammar_id),
    answer     TEXT NOT NULL
);
CREATE TABLE CONTENT_LEVELTEST_READING (
    reading_id          INTEGER PRIMARY KEY,
    level               INTEGER NOT NULL,
    priority            INTEGER NOT NULL,
    sentence            TEXT NOT NULL,
    primary_translation TEXT NOT NULL
);

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1101, 1, 1, 'apple', '사과');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1102, 1, 1, 'book', '책');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1103, 1, 1, 'cat', '고양이');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1104, 1, 1, 'dog', '개');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1105, 1, 1, 'egg', '달걀');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1106, 1, 1, 'fish', '물고기');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1107, 1, 1, 'girl', '소녀');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1108, 1, 1, 'house', '집');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1109, 1, 1, 'milk', '우유');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1110, 1, 1, 'sun', '태양');

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1201, 1, 2, 'bird', '새');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1202, 1, 2, 'car', '자동차');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1203, 1, 2, 'desk', '책상');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1204, 1, 2, 'door', '문');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1205, 1, 2, 'hand', '손');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1206, 1, 2, 'moon', '달');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1207, 1, 2, 'pig', '돼지');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1208, 1, 2, 'red', '빨간');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1209, 1, 2, 'tree', '나무');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (1210, 1, 2, 'water', '물');

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2101, 2, 1, 'bread', '빵');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2102, 2, 1, 'chair', '의자');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2103, 2, 1, 'cloud', '구름');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2104, 2, 1, 'farm', '농장');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2105, 2, 1, 'friend', '친구');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2106, 2, 1, 'garden', '정원');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2107, 2, 1, 'kitchen', '부엌');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2108, 2, 1, 'river', '강');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2109, 2, 1, 'school', '학교');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2110, 2, 1, 'window', '창문');

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2201, 2, 2, 'brave', '용감한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2202, 2, 2, 'busy', '바쁜');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2203, 2, 2, 'clean', '깨끗한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2204, 2, 2, 'happy', '행복한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2205, 2, 2, 'hungry', '배고픈');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2206, 2, 2, 'quiet', '조용한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2207, 2, 2, 'short', '짧은');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2208, 2, 2, 'strong', '강한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2209, 2, 2, 'tired', '피곤한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (2210, 2, 2, 'warm', '따뜻한');

INSERT INTO CONTENT_LEVELTEST_WORD_MEANING (word_id, meaning) VALUES (1105, '계란');
INSERT INTO CONTENT_LEVELTEST_WORD_MEANING (word_id, meaning) VALUES (1110, '해');
INSERT INTO CONTENT_LEVELTEST_WORD_MEANING (word_id, meaning) VALUES (1202, '차');
INSERT INTO CONTENT_LEVELTEST_WORD_MEANING (word_id, meaning) VALUES (2207, '키가 작은');

INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1101, 1, 1, 1, 'SHORT', '빈칸에 알맞은 be동사를 쓰세요.', 'I ___ a student.', 'am');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1102, 1, 1, 2, 'SHORT', '빈칸에 알맞은 be동사를 쓰세요.', 'She ___ my sister.', 'is');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1103, 1, 1, 3, 'SHORT', '빈칸에 알맞은 be동사를 쓰세요.', 'They ___ happy.', 'are');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1104, 1, 1, 4, 'SHORT', '빈칸에 알맞은 be동사를 쓰세요.', 'This ___ my bag.', 'is');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1105, 1, 1, 5, 'SHORT', '빈칸에 알맞은 be동사를 쓰세요.', 'We ___ friends.', 'are');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1106, 1, 1, 6, 'SHORT', '빈칸에 알맞은 be동사를 쓰세요.', 'He ___ tall.', 'is');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1107, 1, 1, 7, 'SHORT', '빈칸에 알맞은 be동사를 쓰세요.', 'I ___ hungry.', 'am');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1108, 1, 1, 8, 'SHORT', '빈칸에 알맞은 be동사를 쓰세요.', 'You ___ kind.', 'are');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1109, 1, 1, 9, 'SHORT', '빈칸에 알맞은 be동사를 쓰세요.', 'It ___ a dog.', 'is');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1110, 1, 1, 10, 'SHORT', '빈칸에 알맞은 be동사를 쓰세요.', 'The cats ___ small.', 'are');

INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1201, 1, 2, 1, 'SHORT', '빈칸에 a 또는 an을 쓰세요.', 'I have ___ apple.', 'an');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1202, 1, 2, 2, 'SHORT', '빈칸에 a 또는 an을 쓰세요.', 'She has ___ cat.', 'a');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1203, 1, 2, 3, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'I see two ___. (box)', 'boxes');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1204, 1, 2, 4, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'He has three ___. (book)', 'books');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1205, 1, 2, 5, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'He ___ to school every day. (go)', 'goes');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1206, 1, 2, 6, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'I ___ soccer on Sundays. (play)', 'play');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1207, 1, 2, 7, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'She ___ milk. (like)', 'likes');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1208, 1, 2, 8, 'SHORT', '빈칸에 a 또는 an을 쓰세요.', 'This is ___ umbrella.', 'an');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1209, 1, 2, 9, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'My dad ___ a car. (have)', 'has');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (1210, 1, 2, 10, 'ESSAY', '다음 우리말을 영어 문장으로 쓰세요.', '나는 학생이다.', 'I am a student.');

INSERT INTO CONTENT_LEVELTEST_GRAMMAR_ANSWER (grammar_id, answer) VALUES (1210, 'I''m a student.');

INSERT INTO CONTENT_LEVELTEST_READING (reading_id, level, priority, sentence, primary_translation) VALUES (101, 1, 1, 'I like apples.', '나는 사과를 좋아한다.');
INSERT INTO CONTENT_LEVELTEST_READING (reading_id, level, priority, sentence, primary_translation) VALUES (102, 1, 2, 'The dog is big.', '그 개는 크다.');
INSERT INTO CONTENT_LEVELTEST_READING (reading_id, level, priority, sentence, primary_translation) VALUES (103, 1, 3, 'She has a red bag.', '그녀는 빨간 가방을 가지고 있다.');
INSERT INTO CONTENT_LEVELTEST_READING (reading_id, level, priority, sentence, primary_translation) VALUES (301, 3, 1, 'We went to the park yesterday.', '우리는 어제 공원에 갔다.');
INSERT INTO CONTENT_LEVELTEST_READING (reading_id, level, priority, sentence, primary_translation) VALUES (302, 3, 2, 'My brother is taller than me.', '내 남동생은 나보다 키가 크다.');
INSERT INTO CONTENT_LEVELTEST_READING (reading_id, level, priority, sentence, primary_translation) VALUES (303, 3, 3, 'It was raining when I got home.', '내가 집에 왔을 때 비가 오고 있었다.');
