-- Listening content (037 listening lesson: test, result and dictation steps): the CONTENT_LISTENING_* tables.
CREATE TABLE CONTENT_LISTENING_COURSE (
    course_id    INTEGER PRIMARY KEY,
    course_title TEXT NOT NULL,
    grade        INTEGER NOT NULL,
    blank_no     INTEGER NOT NULL DEFAULT 1,
    is_active    INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_LISTENING_UNIT (
    unit_id     INTEGER PRIMARY KEY,
    course_id   INTEGER NOT NULL REFERENCES CONTENT_LISTENING_COURSE(course_id),
    unit_no     INTEGER NOT NULL,
    unit_title  TEXT NOT NULL,
    description TEXT,
    is_active   INTEGER NOT NULL DEFAULT 1,
    created_dt  TEXT NOT NULL
);
CREATE TABLE CONTENT_LISTENING_QUESTION (
    question_id INTEGER PRIMARY KEY,
    unit_id     INTEGER NOT NULL REFERENCES CONTENT_LISTENING_UNIT(unit_id),
    list_id     INTEGER NOT NULL,
    que_no      INTEGER NOT NULL,
    answer_no   INTEGER NOT NULL,
    direction   TEXT NOT NULL
);
CREATE TABLE CONTENT_LISTENING_SENTENCE (
    sentence_id    INTEGER PRIMARY KEY,
    list_id        INTEGER NOT NULL,
    sentence_no    INTEGER NOT NULL,
    sentence_en    TEXT NOT NULL,
    sentence_ko    TEXT NOT NULL,
    audio_clip_url TEXT
);

INSERT INTO CONTENT_LISTENING_COURSE (course_id, course_title, grade, blank_no, is_active) VALUES
    (1, 'Listening Level 1', 1, 1, 1),
    (2, 'Listening Level 2', 2, 2, 1);

INSERT INTO CONTENT_LISTENING_UNIT (unit_id, course_id, unit_no, unit_title, description, is_active, created_dt) VALUES
    (1, 1, 1, 'At School', '학교에서 나누는 대화', 1, '2025-01-01'),
    (2, 1, 2, 'At Home', '집에서 나누는 대화', 1, '2025-01-01'),
    (3, 2, 1, 'At the Park', '공원에서 나누는 대화', 1, '2025-01-01');

INSERT INTO CONTENT_LISTENING_QUESTION (question_id, unit_id, list_id, que_no, answer_no, direction) VALUES
    (101, 1, 1011, 1, 2, '대화를 듣고, 여자가 가려는 곳으로 가장 적절한 것을 고르시오.'),
    (102, 1, 1012, 2, 4, '대화를 듣고, 남자가 할 일로 가장 적절한 것을 고르시오.'),
    (201, 2, 1021, 1, 3, '대화를 듣고, 저녁 식사 시각으로 가장 적절한 것을 고르시오.'),
    (202, 2, 1022, 2, 1, '대화를 듣고, 안경이 있는 곳으로 가장 적절한 것을 고르시오.'),
    (301, 3, 1031, 1, 5, '대화를 듣고, 두 사람이 하려는 운동으로 가장 적절한 것을 고르시오.'),
    (302, 3, 1032, 2, 2, '대화를 듣고, 남자가 우산을 두고 온 곳으로 가장 적절한 것을 고르시오.');

INSERT INTO CONTENT_LISTENING_SENTENCE (sentence_id, list_id, sentence_no, sentence_en, sentence_ko, audio_clip_url) VALUES
    (10111, 1011, 1, 'Where are you going, Jane?', '제인, 어디 가니?', 'listening/audio/1011-1.mp3'),
    (10112, 1011, 2, 'I am going to the library.', '나는 도서관에 가는 중이야.', 'listening/audio/1011-2.mp3'),
    (10121, 1012, 1, 'Can you help me clean the room?', '방 청소하는 것 좀 도와줄래?', 'listening/audio/1012-1.mp3'),
    (10122, 1012, 2, 'Sure, I will bring a broom.', '물론이지, 빗자루를 가져올게.', 'listening/audio/1012-2.mp3'),
    (10211, 1021, 1, 'What time is dinner?', '저녁은 몇 시야?', 'listening/audio/1021-1.mp3'),
    (10212, 1021, 2, 'Dinner is at seven tonight.', '저녁은 오늘 밤 일곱 시야.', 'listening/audio/1021-2.mp3'),
    (10221, 1022, 1, 'Where did you put my glasses?', '내 안경 어디에 뒀어?', 'listening/audio/1022-1.mp3'),
    (10222, 1022, 2, 'They are on the kitchen table.', '부엌 식탁 위에 있어.', 'listening/audio/1022-2.mp3'),
    (10311, 1031, 1, 'Let us play soccer in the park.', '공원에서 축구하자.', 'listening/audio/1031-1.mp3'),
    (10312, 1031, 2, 'Good idea, but it looks like rain.', '좋은 생각이야, 그런데 비가 올 것 같아.', 'listening/audio/1031-2.mp3'),
    (10321, 1032, 1, 'Did you bring an umbrella?', '우산 가져왔니?', 'listening/audio/1032-1.mp3'),
    (10322, 1032, 2, 'No, I forgot it at home.', '아니, 집에 두고 왔어.', 'listening/audio/1032-2.mp3');
