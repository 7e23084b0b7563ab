-- The Kit's ScoringService dictionaries: Korean particles (PRT) by group for chunk grading, and Korean and English meaning groups for synonyms.
CREATE TABLE CONTENT_KOREAN_MORPH_DATA (
    seq        INTEGER PRIMARY KEY,
    type       TEXT NOT NULL,
    word       TEXT NOT NULL,
    group_id   INTEGER NOT NULL,
    group_name TEXT NOT NULL
);
CREATE TABLE CONTENT_KOREAN_MEANING_SYN (
    group_id INTEGER NOT NULL,
    word     TEXT NOT NULL
);
CREATE TABLE CONTENT_ENGLISH_MEANING_SYN (
    group_id INTEGER NOT NULL,
    word     TEXT NOT NULL
);

INSERT INTO CONTENT_KOREAN_MORPH_DATA (seq, type, word, group_id, group_name) VALUES
    (1, 'PRT', '이', 1, '주격'),
    (2, 'PRT', '가', 1, '주격'),
    (3, 'PRT', '은', 1, '주격'),
    (4, 'PRT', '는', 1, '주격'),
    (5, 'PRT', '을', 2, '목적격'),
    (6, 'PRT', '를', 2, '목적격'),
    (7, 'PRT', '에서', 3, '장소'),
    (8, 'PRT', '에', 3, '장소');

INSERT INTO CONTENT_KOREAN_MEANING_SYN (group_id, word) VALUES
    (1, '새들'),
    (1, '새'),
    (2, '빠르게'),
    (2, '빨리'),
    (3, '책'),
    (3, '도서');

INSERT INTO CONTENT_ENGLISH_MEANING_SYN (group_id, word) VALUES
    (1, 'big'),
    (1, 'large'),
    (2, 'happy'),
    (2, 'glad'),
    (3, 'short'),
    (3, 'small');
