-- Reading content (011 lessons, 007 story shelf, 010 portfolio books): the CONTENT_READING_* tables their steps read.
CREATE TABLE CONTENT_READING_BOOK (
    book_id     INTEGER PRIMARY KEY,
    title       TEXT NOT NULL,
    title_kor   TEXT,
    level       INTEGER NOT NULL,
    book_no     INTEGER NOT NULL,
    kind        TEXT NOT NULL,
    total_units INTEGER NOT NULL,
    roadmap_ok  INTEGER NOT NULL DEFAULT 1,
    is_active   INTEGER NOT NULL DEFAULT 1,
    lexile      INTEGER,
    cover_url   TEXT
);
CREATE TABLE CONTENT_READING_STORY (
    story_id   INTEGER PRIMARY KEY,
    book_id    INTEGER NOT NULL REFERENCES CONTENT_READING_BOOK(book_id),
    story_no   INTEGER NOT NULL,
    title      TEXT NOT NULL,
    title_kor  TEXT,
    cover_url  TEXT,
    unit_count INTEGER NOT NULL,
    is_active  INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_READING_UNIT (
    unit_id         INTEGER PRIMARY KEY,
    book_id         INTEGER NOT NULL REFERENCES CONTENT_READING_BOOK(book_id),
    course_id       INTEGER NOT NULL,
    unit_no         INTEGER NOT NULL,
    unit_title      TEXT NOT NULL,
    pdf_url         TEXT,
    image_url       TEXT,
    audio_url       TEXT,
    total_sentences INTEGER NOT NULL,
    is_active       INTEGER NOT NULL DEFAULT 1,
    created_dt      TEXT NOT NULL,
    story_id        INTEGER REFERENCES CONTENT_READING_STORY(story_id),
    story_unit_no   INTEGER
);
CREATE TABLE CONTENT_READING_SENTENCE_LIST (
    sentence_id  INTEGER PRIMARY KEY,
    unit_id      INTEGER NOT NULL REFERENCES CONTENT_READING_UNIT(unit_id),
    que_no       INTEGER NOT NULL,
    eng_text     TEXT NOT NULL,
    eng_chunk    TEXT NOT NULL,
    kor_text     TEXT NOT NULL,
    kor_chunk    TEXT NOT NULL,
    syntax_chunk TEXT NOT NULL,
    audio_start  REAL,
    audio_end    REAL,
    word_plus    TEXT,
    is_active    INTEGER NOT NULL DEFAULT 1,
    created_dt   TEXT NOT NULL
);
CREATE TABLE CONTENT_READING_WORD_LIST (
    word_id     INTEGER PRIMARY KEY,
    unit_id     INTEGER NOT NULL REFERENCES CONTENT_READING_UNIT(unit_id),
    word_no     INTEGER NOT NULL,
    word        TEXT NOT NULL,
    meaning     TEXT NOT NULL,
    pos         TEXT,
    sentence_id INTEGER REFERENCES CONTENT_READING_SENTENCE_LIST(sentence_id),
    word_index  INTEGER,
    word_type   TEXT NOT NULL DEFAULT 'SINGLE',
    decomp      TEXT,
    audio_url   TEXT,
    is_active   INTEGER NOT NULL DEFAULT 1,
    created_dt  TEXT NOT NULL
);
CREATE TABLE CONTENT_READING_QUIZ_LIST (
    quiz_id   INTEGER PRIMARY KEY,
    unit_id   INTEGER NOT NULL REFERENCES CONTENT_READING_UNIT(unit_id),
    que_no    INTEGER NOT NULL,
    quiz_type TEXT NOT NULL,
    question  TEXT NOT NULL,
    choice_1  TEXT,
    choice_2  TEXT,
    choice_3  TEXT,
    choice_4  TEXT,
    answer    TEXT NOT NULL,
    is_active INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_READING_GRAMMAR_CARD (
    card_id            INTEGER PRIMARY KEY,
    unit_id            INTEGER NOT NULL REFERENCES CONTENT_READING_UNIT(unit_id),
    card_text          TEXT NOT NULL,
    audio_url          TEXT,
    word_timing_json   TEXT NOT NULL,
    blank_word_indices TEXT NOT NULL,
    blank_choices_json TEXT NOT NULL,
    is_active          INTEGER NOT NULL DEFAULT 1,
    created_dt         TEXT NOT NULL
);
CREATE TABLE CONTENT_READING_GRAMMAR_TEST (
    test_id       INTEGER PRIMARY KEY,
    card_id       INTEGER NOT NULL REFERENCES CONTENT_READING_GRAMMAR_CARD(card_id),
    que_no        INTEGER NOT NULL,
    question_text TEXT NOT NULL,
    option1       TEXT NOT NULL,
    option2       TEXT NOT NULL,
    answer        INTEGER NOT NULL,
    explanation   TEXT,
    is_active     INTEGER NOT NULL DEFAULT 1,
    created_dt    TEXT NOT NULL
);
CREATE TABLE CONTENT_READING_SYNTAX_LIST (
    sentence_id  INTEGER PRIMARY KEY,
    unit_id      INTEGER NOT NULL REFERENCES CONTENT_READING_UNIT(unit_id),
    usage_type   TEXT NOT NULL,
    que_no       INTEGER NOT NULL,
    eng_text     TEXT NOT NULL,
    eng_chunk    TEXT NOT NULL,
    kor_text     TEXT NOT NULL,
    kor_chunk    TEXT NOT NULL,
    syntax_chunk TEXT NOT NULL,
    sc_kind      TEXT,
    m_kind       TEXT,
    s_kind       TEXT,
    v_kind       TEXT,
    m_ask        TEXT,
    is_active    INTEGER NOT NULL DEFAULT 1,
    created_dt   TEXT NOT NULL
);

INSERT INTO CONTENT_READING_BOOK (book_id, title, title_kor, level, book_no, kind, total_units, roadmap_ok, is_active, lexile, cover_url) VALUES
    (1001, 'The Little Seed', '작은 씨앗', 1, 1, 'FICTION', 2, 1, 1, 200, 'reading/1001/cover.png'),
    (1002, 'The Red Kite', '빨간 연', 2, 1, 'FICTION', 1, 1, 1, 300, 'reading/1002/cover.png');

INSERT INTO CONTENT_READING_STORY (story_id, book_id, story_no, title, title_kor, cover_url, unit_count, is_active) VALUES
    (10011001, 1001, 1, 'The Little Seed', '작은 씨앗', 'reading/1001/story-1.png', 2, 1),
    (10021001, 1002, 1, 'The Red Kite', '빨간 연', 'reading/1002/story-1.png', 1, 1);

INSERT INTO CONTENT_READING_UNIT (unit_id, book_id, course_id, unit_no, unit_title, pdf_url, image_url, audio_url, total_sentences, is_active, created_dt, story_id, story_unit_no) VALUES
    (100110011, 1001, 1001, 1, 'A Small Seed', 'reading/1001/unit-1.pdf', 'reading/1001/unit-1.png', 'reading/1001/unit-1.mp3', 3, 1, '2025-01-01', 10011001, 1),
    (100110012, 1001, 1001, 2, 'The Red Flower', 'reading/1001/unit-2.pdf', 'reading/1001/unit-2.png', 'reading/1001/unit-2.mp3', 3, 1, '2025-01-01', 10011001, 2),
    (100210011, 1002, 1002, 1, 'A Windy Day', 'reading/1002/unit-1.pdf', 'reading/1002/unit-1.png', 'reading/1002/unit-1.mp3', 3, 1, '2025-01-01', 10021001, 1);

INSERT INTO CONTENT_READING_SENTENCE_LIST (sentence_id, unit_id, que_no, eng_text, eng_chunk, kor_text, kor_chunk, syntax_chunk, audio_start, audio_end, is_active, created_dt) VALUES
    (1101, 100110011, 1, 'Mia has a small seed.', '["Mia","has","a small seed."]', '미아는 작은 씨앗을 가지고 있다.', '["미아는","가지고 있다","작은 씨앗을"]', '["S","V","O"]', 0.0, 2.0, 1, '2025-01-01'),
    (1102, 100110011, 2, 'She plants it in the garden.', '["She","plants it","in the garden."]', '그녀는 그것을 정원에 심는다.', '["그녀는","그것을 심는다","정원에"]', '["S","V","M"]', 2.0, 4.5, 1, '2025-01-01'),
    (1103, 100110011, 3, 'The seed needs water.', '["The seed","needs","water."]', '씨앗은 물이 필요하다.', '["씨앗은","필요하다","물이"]', '["S","V","O"]', 4.5, 6.5, 1, '2025-01-01'),
    (1201, 100110012, 1, 'A green leaf comes out.', '["A green leaf","comes out."]', '초록 잎이 나온다.', '["초록 잎이","나온다"]', '["S","V"]', 0.0, 2.0, 1, '2025-01-01'),
    (1202, 100110012, 2, 'Mia sees a red flower.', '["Mia","sees","a red flower."]', '미아는 빨간 꽃을 본다.', '["미아는","본다","빨간 꽃을"]', '["S","V","O"]', 2.0, 4.0, 1, '2025-01-01'),
    (1203, 100110012, 3, 'She smiles at the flower.', '["She","smiles","at the flower."]', '그녀는 꽃을 보고 웃는다.', '["그녀는","웃는다","꽃을 보고"]', '["S","V","M"]', 4.0, 6.0, 1, '2025-01-01'),
    (2101, 100210011, 1, 'Tom had a red kite.', '["Tom","had","a red kite."]', '톰은 빨간 연을 가지고 있었다.', '["톰은","가지고 있었다","빨간 연을"]', '["S","V","O"]', 0.0, 2.0, 1, '2025-01-01'),
    (2102, 100210011, 2, 'The wind took the kite away.', '["The wind","took","the kite","away."]', '바람이 연을 멀리 가져갔다.', '["바람이","가져갔다","연을","멀리"]', '["S","V","O","M"]', 2.0, 4.5, 1, '2025-01-01'),
    (2103, 100210011, 3, 'Tom looked for it all day.', '["Tom","looked for","it","all day."]', '톰은 하루 종일 그것을 찾았다.', '["톰은","찾았다","그것을","하루 종일"]', '["S","V","O","M"]', 4.5, 7.0, 1, '2025-01-01');

INSERT INTO CONTENT_READING_WORD_LIST (word_id, unit_id, word_no, word, meaning, pos, sentence_id, word_index, word_type, audio_url, is_active, created_dt) VALUES
    (11011, 100110011, 1, 'small', '작은', 'adj', 1101, 3, 'SINGLE', 'reading/audio/small.mp3', 1, '2025-01-01'),
    (11012, 100110011, 2, 'seed', '씨앗', 'n', 1101, 4, 'SINGLE', 'reading/audio/seed.mp3', 1, '2025-01-01'),
    (11013, 100110011, 3, 'plants', '심다', 'v', 1102, 1, 'SINGLE', 'reading/audio/plants.mp3', 1, '2025-01-01'),
    (11014, 100110011, 4, 'garden', '정원', 'n', 1102, 5, 'SINGLE', 'reading/audio/garden.mp3', 1, '2025-01-01'),
    (11015, 100110011, 5, 'water', '물', 'n', 1103, 3, 'SINGLE', 'reading/audio/water.mp3', 1, '2025-01-01'),
    (12011, 100110012, 1, 'leaf', '잎', 'n', 1201, 2, 'SINGLE', 'reading/audio/leaf.mp3', 1, '2025-01-01'),
    (12012, 100110012, 2, 'red', '빨간', 'adj', 1202, 3, 'SINGLE', 'reading/audio/red.mp3', 1, '2025-01-01'),
    (12013, 100110012, 3, 'flower', '꽃', 'n', 1202, 4, 'SINGLE', 'reading/audio/flower.mp3', 1, '2025-01-01'),
    (12014, 100110012, 4, 'smiles', '웃다', 'v', 1203, 1, 'SINGLE', 'reading/audio/smiles.mp3', 1, '2025-01-01'),
    (21011, 100210011, 1, 'kite', '연', 'n', 2101, 4, 'SINGLE', 'reading/audio/kite.mp3', 1, '2025-01-01'),
    (21012, 100210011, 2, 'wind', '바람', 'n', 2102, 1, 'SINGLE', 'reading/audio/wind.mp3', 1, '2025-01-01'),
    (21013, 100210011, 3, 'away', '멀리', 'adv', 2102, 5, 'SINGLE', 'reading/audio/away.mp3', 1, '2025-01-01'),
    (21014, 100210011, 4, 'day', '하루', 'n', 2103, 5, 'SINGLE', 'reading/audio/day.mp3', 1, '2025-01-01');

INSERT INTO CONTENT_READING_QUIZ_LIST (quiz_id, unit_id, que_no, quiz_type, question, choice_1, choice_2, choice_3, choice_4, answer, is_active) VALUES
    (1101, 100110011, 1, 'CHOICE', 'What does Mia have?', 'a seed', 'a ball', 'a book', 'a cat', '1', 1),
    (1102, 100110011, 2, 'TF', 'Mia plants the seed in the garden.', NULL, NULL, NULL, NULL, 'T', 1),
    (1103, 100110011, 3, 'BLANK', 'The seed needs ____.', NULL, NULL, NULL, NULL, 'water', 1),
    (1201, 100110012, 1, 'CHOICE', 'What color is the flower?', 'blue', 'red', 'white', 'black', '2', 1),
    (1202, 100110012, 2, 'TF', 'Mia is sad.', NULL, NULL, NULL, NULL, 'F', 1),
    (1203, 100110012, 3, 'BLANK', 'A green ____ comes out.', NULL, NULL, NULL, NULL, 'leaf', 1),
    (2101, 100210011, 1, 'CHOICE', 'What did Tom have?', 'a ball', 'a dog', 'a red kite', 'a bike', '3', 1),
    (2102, 100210011, 2, 'TF', 'The wind took the kite away.', NULL, NULL, NULL, NULL, 'T', 1),
    (2103, 100210011, 3, 'BLANK', 'Tom looked for it all ____.', NULL, NULL, NULL, NULL, 'day', 1);

INSERT INTO CONTENT_READING_GRAMMAR_CARD (card_id, unit_id, card_text, audio_url, word_timing_json, blank_word_indices, blank_choices_json, is_active, created_dt) VALUES
    (11, 100110011, 'The seed needs water and sun.', 'reading/1001/grammar-1.mp3',
     '[{"idx":0,"start_ms":0,"end_ms":300,"word":"The"},{"idx":1,"start_ms":300,"end_ms":700,"word":"seed"},{"idx":2,"start_ms":700,"end_ms":1100,"word":"needs"},{"idx":3,"start_ms":1100,"end_ms":1500,"word":"water"},{"idx":4,"start_ms":1500,"end_ms":1700,"word":"and"},{"idx":5,"start_ms":1700,"end_ms":2100,"word":"sun."}]',
     '[2]', '[["need","needing"]]', 1, '2025-01-01'),
    (12, 100110012, 'Mia sees a red flower.', 'reading/1001/grammar-2.mp3',
     '[{"idx":0,"start_ms":0,"end_ms":300,"word":"Mia"},{"idx":1,"start_ms":300,"end_ms":700,"word":"sees"},{"idx":2,"start_ms":700,"end_ms":800,"word":"a"},{"idx":3,"start_ms":800,"end_ms":1100,"word":"red"},{"idx":4,"start_ms":1100,"end_ms":1600,"word":"flower."}]',
     '[1]', '[["see","seeing"]]', 1, '2025-01-01'),
    (21, 100210011, 'Tom had a red kite.', 'reading/1002/grammar-1.mp3',
     '[{"idx":0,"start_ms":0,"end_ms":300,"word":"Tom"},{"idx":1,"start_ms":300,"end_ms":700,"word":"had"},{"idx":2,"start_ms":700,"end_ms":800,"word":"a"},{"idx":3,"start_ms":800,"end_ms":1100,"word":"red"},{"idx":4,"start_ms":1100,"end_ms":1600,"word":"kite."}]',
     '[1]', '[["has","have"]]', 1, '2025-01-01');

INSERT INTO CONTENT_READING_GRAMMAR_TEST (test_id, card_id, que_no, question_text, option1, option2, answer, explanation, is_active, created_dt) VALUES
    (111, 11, 1, 'The seed ____ water.', 'needs', 'need', 1, '주어가 하나이면 동사에 -s 를 붙여요.', 1, '2025-01-01'),
    (112, 11, 2, 'Mia and Tom ____ seeds.', 'has', 'have', 2, '주어가 둘이면 have 를 써요.', 1, '2025-01-01'),
    (121, 12, 1, 'She ____ a flower.', 'sees', 'see', 1, '주어가 she 이면 동사에 -s 를 붙여요.', 1, '2025-01-01'),
    (122, 12, 2, 'They ____ at the flower.', 'smiles', 'smile', 2, '주어가 they 이면 동사원형을 써요.', 1, '2025-01-01'),
    (211, 21, 1, 'Yesterday Tom ____ a kite.', 'had', 'has', 1, '지난 일은 과거형 had 로 써요.', 1, '2025-01-01'),
    (212, 21, 2, 'The wind ____ the kite away yesterday.', 'takes', 'took', 2, '지난 일은 과거형 took 으로 써요.', 1, '2025-01-01');

INSERT INTO CONTENT_READING_SYNTAX_LIST (sentence_id, unit_id, usage_type, que_no, eng_text, eng_chunk, kor_text, kor_chunk, syntax_chunk, m_kind, is_active, created_dt) VALUES
    (11011, 100110011, 'STUDY', 1, 'Mia has a small seed.', 'Mia / has / a small seed.', '미아는 작은 씨앗을 가지고 있다.', '미아는 / 가지고 있다 / 작은 씨앗을', 'S / V / O', NULL, 1, '2025-01-01'),
    (11012, 100110011, 'EXAM', 2, 'The seed needs water.', 'The seed / needs / water.', '씨앗은 물이 필요하다.', '씨앗은 / 필요하다 / 물이', 'S / V / O', NULL, 1, '2025-01-01'),
    (11013, 100110011, 'EXAM', 3, 'She plants it in the garden.', 'She / plants / it / in the garden.', '그녀는 그것을 정원에 심는다.', '그녀는 / 심는다 / 그것을 / 정원에', 'S / V / O / M', 'PREP', 1, '2025-01-01'),
    (12011, 100110012, 'STUDY', 1, 'Mia sees a red flower.', 'Mia / sees / a red flower.', '미아는 빨간 꽃을 본다.', '미아는 / 본다 / 빨간 꽃을', 'S / V / O', NULL, 1, '2025-01-01'),
    (12012, 100110012, 'EXAM', 2, 'She smiles at the flower.', 'She / smiles / at the flower.', '그녀는 꽃을 보고 웃는다.', '그녀는 / 웃는다 / 꽃을 보고', 'S / V / M', 'PREP', 1, '2025-01-01'),
    (12013, 100110012, 'EXAM', 3, 'A green leaf comes out.', 'A green leaf / comes out.', '초록 잎이 나온다.', '초록 잎이 / 나온다', 'S / V', NULL, 1, '2025-01-01'),
    (21011, 100210011, 'STUDY', 1, 'Tom had a red kite.', 'Tom / had / a red kite.', '톰은 빨간 연을 가지고 있었다.', '톰은 / 가지고 있었다 / 빨간 연을', 'S / V / O', NULL, 1, '2025-01-01'),
    (21012, 100210011, 'EXAM', 2, 'The wind took the kite away.', 'The wind / took / the kite / away.', '바람이 연을 멀리 가져갔다.', '바람이 / 가져갔다 / 연을 / 멀리', 'S / V / O / M', 'ADV', 1, '2025-01-01'),
    (21013, 100210011, 'EXAM', 3, 'Tom looked for it all day.', 'Tom / looked for / it / all day.', '톰은 하루 종일 그것을 찾았다.', '톰은 / 찾았다 / 그것을 / 하루 종일', 'S / V / O / M', 'ADVP', 1, '2025-01-01');
