-- E-book content (037 e-book shelf): CONTENT_EBOOK_COURSE, the courses shelved per level.
CREATE TABLE CONTENT_EBOOK_COURSE (
    course_id    INTEGER PRIMARY KEY,
    level        INTEGER NOT NULL,
    book_order   INTEGER NOT NULL,
    course_title TEXT NOT NULL,
    is_active    INTEGER NOT NULL DEFAULT 1
);

INSERT INTO CONTENT_EBOOK_COURSE (course_id, level, book_order, course_title, is_active) VALUES
    (1, 1, 1, 'My First Words', 1),
    (2, 1, 2, 'Colors and Shapes', 1),
    (3, 2, 1, 'A Day at the Farm', 1);
