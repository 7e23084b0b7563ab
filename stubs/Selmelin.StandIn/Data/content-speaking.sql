-- Speaking (029) in the stand-in's content database: courses for levels 1-2 (course_id = level) with their units and sentences, the classroom expressions with their dialogues, and the phoneme table.
CREATE TABLE CONTENT_SPEAKING_COURSE (
    course_id    INTEGER PRIMARY KEY,
    course_title TEXT NOT NULL,
    level        INTEGER NOT NULL,
    book_order   INTEGER NOT NULL,
    total_units  INTEGER NOT NULL,
    is_active    INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_SPEAKING_UNIT (
    unit_id     INTEGER PRIMARY KEY,
    course_id   INTEGER NOT NULL REFERENCES CONTENT_SPEAKING_COURSE(course_id),
    unit_no     INTEGER NOT NULL,
    unit_title  TEXT NOT NULL,
    is_test     INTEGER NOT NULL DEFAULT 0,
    description TEXT,
    created_dt  TEXT,
    is_active   INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_SPEAKING_LIST (
    sentence_id        INTEGER PRIMARY KEY,
    unit_id            INTEGER NOT NULL REFERENCES CONTENT_SPEAKING_UNIT(unit_id),
    sentence_no        INTEGER NOT NULL,
    sentence_en        TEXT NOT NULL,
    sentence_ko        TEXT NOT NULL,
    situation_question TEXT NOT NULL DEFAULT '',
    video_clip_url     TEXT,
    audio_clip_url     TEXT,
    clip_width         INTEGER,
    clip_height        INTEGER,
    pitch_curve        TEXT,
    pitch_words        TEXT,
    speech_start_ms    INTEGER,
    speech_end_ms      INTEGER,
    created_dt         TEXT,
    is_active          INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_SPEAKING_CLASSROOM (
    expression_id      INTEGER PRIMARY KEY,
    order_no           INTEGER NOT NULL,
    expr_type          TEXT NOT NULL,
    speech_type        TEXT,
    chunk_category     TEXT,
    sentence_en        TEXT NOT NULL,
    sentence_ko        TEXT NOT NULL,
    situation_question TEXT NOT NULL DEFAULT '',
    teacher_prompt     TEXT,
    stage              INTEGER NOT NULL DEFAULT 1,
    audio_url          TEXT,
    is_active          INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_SPEAKING_CLASSROOM_DIALOGUE (
    dialogue_id       INTEGER PRIMARY KEY,
    expression_id     INTEGER NOT NULL REFERENCES CONTENT_SPEAKING_CLASSROOM(expression_id),
    order_no          INTEGER NOT NULL,
    dialogue_kind     TEXT NOT NULL,
    teacher_en        TEXT,
    teacher_ko        TEXT,
    teacher_audio_url TEXT,
    friend_en         TEXT,
    friend_ko         TEXT,
    friend_audio_url  TEXT,
    is_active         INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE CONTENT_SPEAKING_PHONEME (
    sentence_id        INTEGER NOT NULL,
    track              TEXT NOT NULL,
    recognizer_version TEXT NOT NULL,
    phoneme_seq        TEXT NOT NULL
);

INSERT INTO CONTENT_SPEAKING_COURSE (course_id, course_title, level, book_order, total_units) VALUES (1, 'Speaking Starter 1', 1, 1, 2);
INSERT INTO CONTENT_SPEAKING_COURSE (course_id, course_title, level, book_order, total_units) VALUES (2, 'Speaking Starter 2', 2, 2, 1);

INSERT INTO CONTENT_SPEAKING_UNIT (unit_id, course_id, unit_no, unit_title, description, created_dt) VALUES (101, 1, 1, 'Hello!', '처음 만난 친구와 인사해요.', '2025-01-01 00:00:00');
INSERT INTO CONTENT_SPEAKING_UNIT (unit_id, course_id, unit_no, unit_title, description, created_dt) VALUES (102, 1, 2, 'How Do You Feel?', '내 기분을 말해요.', '2025-01-01 00:00:00');
INSERT INTO CONTENT_SPEAKING_UNIT (unit_id, course_id, unit_no, unit_title, description, created_dt) VALUES (201, 2, 1, 'At School', '학교에서 쓰는 말을 해요.', '2025-01-01 00:00:00');

INSERT INTO CONTENT_SPEAKING_LIST (sentence_id, unit_id, sentence_no, sentence_en, sentence_ko, situation_question, video_clip_url, audio_clip_url, clip_width, clip_height, created_dt)
VALUES (1011, 101, 1, 'Hello, I''m Minji.', '안녕, 나는 민지야.', '처음 만난 친구에게 내 이름을 말할 때', 'speaking/video/1011.mp4', 'speaking/audio/1011.mp3', 1280, 720, '2025-01-01 00:00:00');
INSERT INTO CONTENT_SPEAKING_LIST (sentence_id, unit_id, sentence_no, sentence_en, sentence_ko, situation_question, video_clip_url, audio_clip_url, clip_width, clip_height, created_dt)
VALUES (1012, 101, 2, 'Nice to meet you.', '만나서 반가워.', '친구를 처음 만나 반가울 때', 'speaking/video/1012.mp4', 'speaking/audio/1012.mp3', 1280, 720, '2025-01-01 00:00:00');
INSERT INTO CONTENT_SPEAKING_LIST (sentence_id, unit_id, sentence_no, sentence_en, sentence_ko, situation_question, video_clip_url, audio_clip_url, clip_width, clip_height, created_dt)
VALUES (1013, 101, 3, 'How are you?', '잘 지내?', '친구의 안부를 물을 때', 'speaking/video/1013.mp4', 'speaking/audio/1013.mp3', 1280, 720, '2025-01-01 00:00:00');
INSERT INTO CONTENT_SPEAKING_LIST (sentence_id, unit_id, sentence_no, sentence_en, sentence_ko, situation_question, video_clip_url, audio_clip_url, clip_width, clip_height, created_dt)
VALUES (1021, 102, 1, 'I''m happy today.', '나는 오늘 행복해.', '기분이 좋을 때', 'speaking/video/1021.mp4', 'speaking/audio/1021.mp3', 1280, 720, '2025-01-01 00:00:00');
INSERT INTO CONTENT_SPEAKING_LIST (sentence_id, unit_id, sentence_no, sentence_en, sentence_ko, situation_question, video_clip_url, audio_clip_url, clip_width, clip_height, created_dt)
VALUES (1022, 102, 2, 'Are you tired?', '너 피곤하니?', '친구가 졸려 보일 때', 'speaking/video/1022.mp4', 'speaking/audio/1022.mp3', 1280, 720, '2025-01-01 00:00:00');
INSERT INTO CONTENT_SPEAKING_LIST (sentence_id, unit_id, sentence_no, sentence_en, sentence_ko, situation_question, video_clip_url, audio_clip_url, clip_width, clip_height, created_dt)
VALUES (1023, 102, 3, 'I''m so hungry.', '나 정말 배고파.', '점심시간 전에 배가 고플 때', 'speaking/video/1023.mp4', 'speaking/audio/1023.mp3', 1280, 720, '2025-01-01 00:00:00');
INSERT INTO CONTENT_SPEAKING_LIST (sentence_id, unit_id, sentence_no, sentence_en, sentence_ko, situation_question, video_clip_url, audio_clip_url, clip_width, clip_height, created_dt)
VALUES (2011, 201, 1, 'What time is it?', '지금 몇 시야?', '시간이 궁금할 때', 'speaking/video/2011.mp4', 'speaking/audio/2011.mp3', 1280, 720, '2025-01-01 00:00:00');
INSERT INTO CONTENT_SPEAKING_LIST (sentence_id, unit_id, sentence_no, sentence_en, sentence_ko, situation_question, video_clip_url, audio_clip_url, clip_width, clip_height, created_dt)
VALUES (2012, 201, 2, 'Let''s go to school.', '학교에 가자.', '친구와 함께 등교할 때', 'speaking/video/2012.mp4', 'speaking/audio/2012.mp3', 1280, 720, '2025-01-01 00:00:00');
INSERT INTO CONTENT_SPEAKING_LIST (sentence_id, unit_id, sentence_no, sentence_en, sentence_ko, situation_question, video_clip_url, audio_clip_url, clip_width, clip_height, created_dt)
VALUES (2013, 201, 3, 'I forgot my homework.', '나 숙제를 깜빡했어.', '숙제를 집에 두고 왔을 때', 'speaking/video/2013.mp4', 'speaking/audio/2013.mp3', 1280, 720, '2025-01-01 00:00:00');

INSERT INTO CONTENT_SPEAKING_CLASSROOM (expression_id, order_no, expr_type, speech_type, chunk_category, sentence_en, sentence_ko, situation_question, teacher_prompt, stage, audio_url)
VALUES (1, 1, 'REQUEST', '요청', 'May I ~?', 'May I go to the bathroom?', '화장실에 가도 될까요?', '수업 중에 화장실에 가고 싶을 때', 'Ask your teacher.', 1, 'speaking/classroom/1.mp3');
INSERT INTO CONTENT_SPEAKING_CLASSROOM (expression_id, order_no, expr_type, speech_type, chunk_category, sentence_en, sentence_ko, situation_question, teacher_prompt, stage, audio_url)
VALUES (2, 2, 'REQUEST', '요청', 'Can you ~?', 'Can you say that again?', '다시 말씀해 주시겠어요?', '선생님 말씀을 잘 못 들었을 때', 'Ask your teacher to repeat.', 2, 'speaking/classroom/2.mp3');
INSERT INTO CONTENT_SPEAKING_CLASSROOM (expression_id, order_no, expr_type, speech_type, chunk_category, sentence_en, sentence_ko, situation_question, teacher_prompt, stage, audio_url)
VALUES (3, 3, 'STATE', '상태 말하기', 'I don''t ~.', 'I don''t understand.', '이해가 안 돼요.', '설명이 어려울 때', 'Tell your teacher.', 3, 'speaking/classroom/3.mp3');
INSERT INTO CONTENT_SPEAKING_CLASSROOM (expression_id, order_no, expr_type, speech_type, chunk_category, sentence_en, sentence_ko, situation_question, teacher_prompt, stage, audio_url)
VALUES (4, 4, 'STATE', '상태 말하기', 'I''m ~.', 'I''m done.', '다 했어요.', '문제를 다 풀었을 때', 'Tell your teacher.', 4, 'speaking/classroom/4.mp3');

INSERT INTO CONTENT_SPEAKING_CLASSROOM_DIALOGUE (dialogue_id, expression_id, order_no, dialogue_kind, teacher_en, teacher_ko, teacher_audio_url)
VALUES (1, 1, 1, 'STUDENT_FIRST', 'Sure, go ahead.', '그래, 다녀오렴.', 'speaking/classroom/d1_t.mp3');
INSERT INTO CONTENT_SPEAKING_CLASSROOM_DIALOGUE (dialogue_id, expression_id, order_no, dialogue_kind, teacher_en, teacher_ko, teacher_audio_url)
VALUES (2, 2, 2, 'TEACHER_FIRST', 'Open your book to page ten.', '책 10쪽을 펴세요.', 'speaking/classroom/d2_t.mp3');
INSERT INTO CONTENT_SPEAKING_CLASSROOM_DIALOGUE (dialogue_id, expression_id, order_no, dialogue_kind, friend_en, friend_ko, friend_audio_url)
VALUES (3, 3, 3, 'FRIEND_ASK', 'Do you understand this?', '너 이거 이해했어?', 'speaking/classroom/d3_f.mp3');
INSERT INTO CONTENT_SPEAKING_CLASSROOM_DIALOGUE (dialogue_id, expression_id, order_no, dialogue_kind, friend_en, friend_ko, friend_audio_url)
VALUES (4, 4, 4, 'FRIEND_SAY', 'I''m not done yet.', '나는 아직 못 했어.', 'speaking/classroom/d4_f.mp3');
