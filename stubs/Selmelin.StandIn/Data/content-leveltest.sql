-- Level test (006) in the stand-in's content database: words for levels 1-10 (two batches each), grammar for levels 1, 3, 5 and 7 (bands 1-4) and reading sentences for levels 1, 3, 5 and 7.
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

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3101, 3, 1, 'across', '건너서');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3102, 3, 1, 'borrow', '빌리다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3103, 3, 1, 'careful', '조심스러운');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3104, 3, 1, 'dangerous', '위험한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3105, 3, 1, 'early', '이른');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3106, 3, 1, 'forget', '잊다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3107, 3, 1, 'heavy', '무거운');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3108, 3, 1, 'invite', '초대하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3109, 3, 1, 'language', '언어');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3110, 3, 1, 'market', '시장');

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3201, 3, 2, 'answer', '대답');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3202, 3, 2, 'build', '짓다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3203, 3, 2, 'choose', '고르다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3204, 3, 2, 'decide', '결정하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3205, 3, 2, 'enough', '충분한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3206, 3, 2, 'famous', '유명한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3207, 3, 2, 'gift', '선물');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3208, 3, 2, 'healthy', '건강한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3209, 3, 2, 'island', '섬');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (3210, 3, 2, 'journey', '여행');

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4101, 4, 1, 'advice', '조언');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4102, 4, 1, 'believe', '믿다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4103, 4, 1, 'century', '세기');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4104, 4, 1, 'daily', '매일의');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4105, 4, 1, 'environment', '환경');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4106, 4, 1, 'foreign', '외국의');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4107, 4, 1, 'government', '정부');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4108, 4, 1, 'history', '역사');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4109, 4, 1, 'increase', '증가하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4110, 4, 1, 'knowledge', '지식');

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4201, 4, 2, 'medicine', '약');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4202, 4, 2, 'neighbor', '이웃');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4203, 4, 2, 'opinion', '의견');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4204, 4, 2, 'population', '인구');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4205, 4, 2, 'quality', '품질');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4206, 4, 2, 'reason', '이유');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4207, 4, 2, 'similar', '비슷한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4208, 4, 2, 'temperature', '온도');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4209, 4, 2, 'useful', '유용한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (4210, 4, 2, 'village', '마을');

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5101, 5, 1, 'achieve', '성취하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5102, 5, 1, 'benefit', '이익');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5103, 5, 1, 'compare', '비교하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5104, 5, 1, 'describe', '묘사하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5105, 5, 1, 'effort', '노력');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5106, 5, 1, 'flexible', '유연한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5107, 5, 1, 'generous', '관대한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5108, 5, 1, 'honest', '정직한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5109, 5, 1, 'imagine', '상상하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5110, 5, 1, 'improve', '개선하다');

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5201, 5, 2, 'lecture', '강의');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5202, 5, 2, 'mention', '언급하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5203, 5, 2, 'necessary', '필요한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5204, 5, 2, 'observe', '관찰하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5205, 5, 2, 'patient', '참을성 있는');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5206, 5, 2, 'recent', '최근의');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5207, 5, 2, 'recommend', '추천하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5208, 5, 2, 'solution', '해결책');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5209, 5, 2, 'traditional', '전통적인');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (5210, 5, 2, 'volunteer', '자원봉사자');

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6101, 6, 1, 'abandon', '버리다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6102, 6, 1, 'admire', '존경하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6103, 6, 1, 'anxious', '불안한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6104, 6, 1, 'available', '이용할 수 있는');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6105, 6, 1, 'consume', '소비하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6106, 6, 1, 'contribute', '기여하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6107, 6, 1, 'curious', '호기심 많은');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6108, 6, 1, 'emphasize', '강조하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6109, 6, 1, 'essential', '필수적인');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6110, 6, 1, 'evidence', '증거');

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6201, 6, 2, 'frequent', '잦은');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6202, 6, 2, 'genuine', '진짜의');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6203, 6, 2, 'identify', '확인하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6204, 6, 2, 'influence', '영향');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6205, 6, 2, 'maintain', '유지하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6206, 6, 2, 'obvious', '명백한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6207, 6, 2, 'permanent', '영구적인');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6208, 6, 2, 'reduce', '줄이다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6209, 6, 2, 'reliable', '믿을 수 있는');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (6210, 6, 2, 'survive', '살아남다');

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7101, 7, 1, 'accurate', '정확한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7102, 7, 1, 'adequate', '적절한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7103, 7, 1, 'artificial', '인공의');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7104, 7, 1, 'collapse', '붕괴하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7105, 7, 1, 'conscious', '의식하는');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7106, 7, 1, 'declare', '선언하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7107, 7, 1, 'distinguish', '구별하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7108, 7, 1, 'eliminate', '제거하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7109, 7, 1, 'enormous', '거대한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7110, 7, 1, 'exaggerate', '과장하다');

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7201, 7, 2, 'fragile', '깨지기 쉬운');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7202, 7, 2, 'hesitate', '망설이다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7203, 7, 2, 'inevitable', '피할 수 없는');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7204, 7, 2, 'legitimate', '합법적인');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7205, 7, 2, 'modest', '겸손한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7206, 7, 2, 'neglect', '소홀히 하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7207, 7, 2, 'occupy', '차지하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7208, 7, 2, 'persuade', '설득하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7209, 7, 2, 'reluctant', '꺼리는');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (7210, 7, 2, 'sufficient', '충분한');

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8101, 8, 1, 'abundant', '풍부한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8102, 8, 1, 'ambiguous', '모호한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8103, 8, 1, 'arbitrary', '임의의');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8104, 8, 1, 'coherent', '일관성 있는');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8105, 8, 1, 'compensate', '보상하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8106, 8, 1, 'deteriorate', '악화되다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8107, 8, 1, 'diminish', '줄어들다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8108, 8, 1, 'elaborate', '정교한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8109, 8, 1, 'feasible', '실현 가능한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8110, 8, 1, 'hypothesis', '가설');

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8201, 8, 2, 'implicit', '암시적인');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8202, 8, 2, 'incentive', '장려책');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8203, 8, 2, 'meticulous', '꼼꼼한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8204, 8, 2, 'notorious', '악명 높은');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8205, 8, 2, 'obsolete', '구식의');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8206, 8, 2, 'plausible', '그럴듯한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8207, 8, 2, 'prevail', '우세하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8208, 8, 2, 'scrutiny', '정밀 조사');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8209, 8, 2, 'subtle', '미묘한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (8210, 8, 2, 'vulnerable', '취약한');

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9101, 9, 1, 'alleviate', '완화하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9102, 9, 1, 'benevolent', '자비로운');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9103, 9, 1, 'candid', '솔직한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9104, 9, 1, 'complacent', '자기만족적인');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9105, 9, 1, 'conspicuous', '눈에 띄는');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9106, 9, 1, 'deference', '존중');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9107, 9, 1, 'discrepancy', '불일치');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9108, 9, 1, 'eloquent', '유창한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9109, 9, 1, 'ephemeral', '덧없는');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9110, 9, 1, 'exacerbate', '악화시키다');

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9201, 9, 2, 'fastidious', '까다로운');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9202, 9, 2, 'gregarious', '사교적인');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9203, 9, 2, 'impeccable', '흠잡을 데 없는');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9204, 9, 2, 'inadvertent', '무심코 한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9205, 9, 2, 'indigenous', '토착의');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9206, 9, 2, 'lucid', '명쾌한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9207, 9, 2, 'mitigate', '경감하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9208, 9, 2, 'ostentatious', '과시하는');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9209, 9, 2, 'pragmatic', '실용적인');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (9210, 9, 2, 'reticent', '과묵한');

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10101, 10, 1, 'acquiesce', '묵인하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10102, 10, 1, 'belligerent', '호전적인');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10103, 10, 1, 'capricious', '변덕스러운');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10104, 10, 1, 'circumvent', '피해 가다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10105, 10, 1, 'clandestine', '은밀한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10106, 10, 1, 'disparage', '깎아내리다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10107, 10, 1, 'equivocal', '애매한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10108, 10, 1, 'fortuitous', '우연한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10109, 10, 1, 'idiosyncrasy', '특이성');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10110, 10, 1, 'impetuous', '성급한');

INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10201, 10, 2, 'inexorable', '냉혹한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10202, 10, 2, 'magnanimous', '아량 있는');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10203, 10, 2, 'obfuscate', '흐리게 하다');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10204, 10, 2, 'parsimonious', '인색한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10205, 10, 2, 'perfunctory', '형식적인');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10206, 10, 2, 'recalcitrant', '완강한');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10207, 10, 2, 'sanguine', '낙관적인');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10208, 10, 2, 'sycophant', '아첨꾼');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10209, 10, 2, 'ubiquitous', '어디에나 있는');
INSERT INTO CONTENT_LEVELTEST_WORD (word_id, level, batch_no, word, primary_meaning) VALUES (10210, 10, 2, 'vicarious', '대리의');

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

INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3101, 3, 1, 1, 'SHORT', '괄호 안의 말을 과거형으로 쓰세요.', 'I ___ to the park yesterday. (go)', 'went');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3102, 3, 1, 2, 'SHORT', '괄호 안의 말을 과거형으로 쓰세요.', 'She ___ a letter last night. (write)', 'wrote');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3103, 3, 1, 3, 'SHORT', '괄호 안의 말을 과거형으로 쓰세요.', 'We ___ pizza for lunch. (eat)', 'ate');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3104, 3, 1, 4, 'SHORT', '괄호 안의 말을 과거형으로 쓰세요.', 'He ___ his homework an hour ago. (finish)', 'finished');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3105, 3, 1, 5, 'SHORT', '괄호 안의 말을 과거형으로 쓰세요.', 'They ___ a movie last weekend. (watch)', 'watched');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3106, 3, 1, 6, 'SHORT', '괄호 안의 말을 비교급으로 쓰세요.', 'My bag is ___ than yours. (heavy)', 'heavier');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3107, 3, 1, 7, 'SHORT', '괄호 안의 말을 비교급으로 쓰세요.', 'This box is ___ than that one. (big)', 'bigger');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3108, 3, 1, 8, 'SHORT', '괄호 안의 말을 비교급으로 쓰세요.', 'A plane is ___ than a car. (fast)', 'faster');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3109, 3, 1, 9, 'SHORT', '괄호 안의 말을 비교급으로 쓰세요.', 'Winter is ___ than fall. (cold)', 'colder');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3110, 3, 1, 10, 'SHORT', '괄호 안의 말을 비교급으로 쓰세요.', 'This book is ___ than that one. (interesting)', 'more interesting');

INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3201, 3, 2, 1, 'SHORT', '빈칸에 알맞은 be동사의 과거형을 쓰세요.', 'I ___ tired yesterday.', 'was');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3202, 3, 2, 2, 'SHORT', '빈칸에 알맞은 be동사의 과거형을 쓰세요.', 'They ___ at home last night.', 'were');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3203, 3, 2, 3, 'SHORT', '빈칸에 알맞은 be동사의 과거형을 쓰세요.', 'She ___ not hungry this morning.', 'was');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3204, 3, 2, 4, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'I will ___ my grandma tomorrow. (visit)', 'visit');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3205, 3, 2, 5, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'He can ___ the piano. (play)', 'play');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3206, 3, 2, 6, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'She is ___ a song now. (sing)', 'singing');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3207, 3, 2, 7, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'We are ___ in the pool. (swim)', 'swimming');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3208, 3, 2, 8, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'Did you ___ the bus? (take)', 'take');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3209, 3, 2, 9, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'He didn''t ___ breakfast. (have)', 'have');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (3210, 3, 2, 10, 'ESSAY', '다음 우리말을 영어 문장으로 쓰세요.', '나는 어제 학교에 갔다.', 'I went to school yesterday.');

INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5101, 5, 1, 1, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'I have ___ this movie before. (see)', 'seen');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5102, 5, 1, 2, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'She has ___ in Seoul for five years. (live)', 'lived');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5103, 5, 1, 3, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'The window was ___ by Tom. (break)', 'broken');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5104, 5, 1, 4, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'This song was ___ by a famous singer. (write)', 'written');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5105, 5, 1, 5, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'I want ___ a doctor. (be)', 'to be');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5106, 5, 1, 6, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'He enjoys ___ soccer. (play)', 'playing');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5107, 5, 1, 7, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'She finished ___ the dishes. (wash)', 'washing');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5108, 5, 1, 8, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'We decided ___ the museum. (visit)', 'to visit');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5109, 5, 1, 9, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'Have you ever ___ to Jeju? (be)', 'been');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5110, 5, 1, 10, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'English is ___ all over the world. (speak)', 'spoken');

INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5201, 5, 2, 1, 'SHORT', '빈칸에 who 또는 which를 쓰세요.', 'I have a friend ___ lives in Busan.', 'who');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5202, 5, 2, 2, 'SHORT', '빈칸에 who 또는 which를 쓰세요.', 'This is the book ___ I bought yesterday.', 'which');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5203, 5, 2, 3, 'SHORT', '빈칸에 who 또는 which를 쓰세요.', 'The girl ___ is singing is my sister.', 'who');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5204, 5, 2, 4, 'SHORT', '빈칸에 who 또는 which를 쓰세요.', 'I like the cake ___ my mom made.', 'which');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5205, 5, 2, 5, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'This is the ___ building in the city. (tall)', 'tallest');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5206, 5, 2, 6, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'It is the ___ movie of the year. (good)', 'best');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5207, 5, 2, 7, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'It is important ___ breakfast every day. (eat)', 'to eat');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5208, 5, 2, 8, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'I am interested in ___ pictures. (take)', 'taking');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5209, 5, 2, 9, 'SHORT', '빈칸에 알맞은 be동사를 쓰세요.', 'The letter ___ sent yesterday.', 'was');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (5210, 5, 2, 10, 'ESSAY', '다음 우리말을 영어 문장으로 쓰세요.', '나는 그 영화를 두 번 본 적이 있다.', 'I have seen the movie twice.');

INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7101, 7, 1, 1, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'If I ___ rich, I would buy a big house. (be)', 'were');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7102, 7, 1, 2, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'If I had studied harder, I would have ___ the test. (pass)', 'passed');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7103, 7, 1, 3, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'When I arrived, the train had already ___. (leave)', 'left');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7104, 7, 1, 4, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'I wish I ___ fly like a bird. (can)', 'could');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7105, 7, 1, 5, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'The boy ___ under the tree is my cousin. (sit)', 'sitting');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7106, 7, 1, 6, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'I had my car ___ yesterday. (wash)', 'washed');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7107, 7, 1, 7, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'She made me ___ the room. (clean)', 'clean');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7108, 7, 1, 8, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'He is used to ___ up early. (get)', 'getting');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7109, 7, 1, 9, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'The man ___ by the dog went to the hospital. (bite)', 'bitten');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7110, 7, 1, 10, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'If it ___ tomorrow, we will stay home. (rain)', 'rains');

INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7201, 7, 2, 1, 'SHORT', '빈칸에 where, when 또는 why를 쓰세요.', 'This is the house ___ I was born.', 'where');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7202, 7, 2, 2, 'SHORT', '빈칸에 where, when 또는 why를 쓰세요.', 'I remember the day ___ we first met.', 'when');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7203, 7, 2, 3, 'SHORT', '빈칸에 where, when 또는 why를 쓰세요.', 'Tell me the reason ___ you were late.', 'why');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7204, 7, 2, 4, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'It is time you ___ to bed. (go)', 'went');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7205, 7, 2, 5, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'Having ___ my homework, I went out. (finish)', 'finished');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7206, 7, 2, 6, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'She talks as if she ___ everything. (know)', 'knew');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7207, 7, 2, 7, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'I would rather ___ at home. (stay)', 'stay');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7208, 7, 2, 8, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'He is said ___ rich. (be)', 'to be');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7209, 7, 2, 9, 'SHORT', '괄호 안의 말을 알맞은 형태로 쓰세요.', 'This book is worth ___. (read)', 'reading');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR (grammar_id, level, batch_no, question_no, question_type, direction, question_text, primary_answer) VALUES (7210, 7, 2, 10, 'ESSAY', '다음 우리말을 영어 문장으로 쓰세요.', '내가 새라면 너에게 날아갈 텐데.', 'If I were a bird, I would fly to you.');

INSERT INTO CONTENT_LEVELTEST_GRAMMAR_ANSWER (grammar_id, answer) VALUES (1210, 'I''m a student.');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR_ANSWER (grammar_id, answer) VALUES (3210, 'Yesterday I went to school.');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR_ANSWER (grammar_id, answer) VALUES (5210, 'I''ve seen the movie twice.');
INSERT INTO CONTENT_LEVELTEST_GRAMMAR_ANSWER (grammar_id, answer) VALUES (7210, 'If I were a bird, I''d fly to you.');

INSERT INTO CONTENT_LEVELTEST_READING (reading_id, level, priority, sentence, primary_translation) VALUES (101, 1, 1, 'I like apples.', '나는 사과를 좋아한다.');
INSERT INTO CONTENT_LEVELTEST_READING (reading_id, level, priority, sentence, primary_translation) VALUES (102, 1, 2, 'The dog is big.', '그 개는 크다.');
INSERT INTO CONTENT_LEVELTEST_READING (reading_id, level, priority, sentence, primary_translation) VALUES (103, 1, 3, 'She has a red bag.', '그녀는 빨간 가방을 가지고 있다.');
INSERT INTO CONTENT_LEVELTEST_READING (reading_id, level, priority, sentence, primary_translation) VALUES (301, 3, 1, 'We went to the park yesterday.', '우리는 어제 공원에 갔다.');
INSERT INTO CONTENT_LEVELTEST_READING (reading_id, level, priority, sentence, primary_translation) VALUES (302, 3, 2, 'My brother is taller than me.', '내 남동생은 나보다 키가 크다.');
INSERT INTO CONTENT_LEVELTEST_READING (reading_id, level, priority, sentence, primary_translation) VALUES (303, 3, 3, 'It was raining when I got home.', '내가 집에 왔을 때 비가 오고 있었다.');
INSERT INTO CONTENT_LEVELTEST_READING (reading_id, level, priority, sentence, primary_translation) VALUES (501, 5, 1, 'I have never seen such a beautiful sunset.', '나는 그렇게 아름다운 노을을 본 적이 없다.');
INSERT INTO CONTENT_LEVELTEST_READING (reading_id, level, priority, sentence, primary_translation) VALUES (502, 5, 2, 'The book that you lent me was very interesting.', '네가 나에게 빌려준 책은 매우 재미있었다.');
INSERT INTO CONTENT_LEVELTEST_READING (reading_id, level, priority, sentence, primary_translation) VALUES (503, 5, 3, 'She decided to study abroad next year.', '그녀는 내년에 유학하기로 결정했다.');
INSERT INTO CONTENT_LEVELTEST_READING (reading_id, level, priority, sentence, primary_translation) VALUES (701, 7, 1, 'If I had known the truth, I would have told you.', '내가 진실을 알았더라면 너에게 말했을 것이다.');
INSERT INTO CONTENT_LEVELTEST_READING (reading_id, level, priority, sentence, primary_translation) VALUES (702, 7, 2, 'The city where I grew up has changed a lot.', '내가 자란 도시는 많이 변했다.');
INSERT INTO CONTENT_LEVELTEST_READING (reading_id, level, priority, sentence, primary_translation) VALUES (703, 7, 3, 'Having finished his work, he went home early.', '일을 끝낸 후 그는 일찍 집에 갔다.');
