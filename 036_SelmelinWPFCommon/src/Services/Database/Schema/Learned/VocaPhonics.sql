CREATE TABLE IF NOT EXISTS LEARNED_WORD_SPEECH_SYN (
    learned_id   INTEGER PRIMARY KEY AUTOINCREMENT,
    word_id      INTEGER NOT NULL,
    syn_text     TEXT    NOT NULL,
    created_at   TEXT    NOT NULL DEFAULT (datetime('now', 'localtime'))
);
CREATE INDEX IF NOT EXISTS IX_LEARNED_WORD_SPEECH_SYN ON LEARNED_WORD_SPEECH_SYN (word_id);

CREATE TABLE IF NOT EXISTS LEARNED_WORD_SPEECH_PHONEME (
    learned_id         INTEGER PRIMARY KEY AUTOINCREMENT,
    word_id            INTEGER NOT NULL,
    recognizer_version TEXT    NOT NULL,
    phoneme_seq        TEXT    NOT NULL,
    created_at         TEXT    NOT NULL DEFAULT (datetime('now', 'localtime'))
);
CREATE INDEX IF NOT EXISTS IX_LEARNED_WORD_SPEECH_PHONEME ON LEARNED_WORD_SPEECH_PHONEME (recognizer_version, word_id);
