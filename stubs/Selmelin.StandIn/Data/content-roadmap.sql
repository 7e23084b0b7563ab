-- Roadmaps of the modules that read CONTENT_ROADMAP (phonics: 20 units and a final check a level).
CREATE TABLE CONTENT_ROADMAP (
    roadmap_id      INTEGER PRIMARY KEY,
    area            TEXT NOT NULL,
    module_name     TEXT NOT NULL,
    total_slots     INTEGER NOT NULL,
    level_count     INTEGER NOT NULL,
    slots_per_level INTEGER NOT NULL,
    units_per_level INTEGER NOT NULL,
    is_active       INTEGER NOT NULL DEFAULT 1
);

INSERT INTO CONTENT_ROADMAP (roadmap_id, area, module_name, total_slots, level_count, slots_per_level, units_per_level) VALUES
    (1, 'BEE', 'PHONICS', 126, 6, 21, 20);
