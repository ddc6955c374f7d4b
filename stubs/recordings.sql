-- Stand-in for the call recorder's own database, which can't be had here: the table its query
-- reads a recording's file name from, by line name and call times. Loaded into MariaDB and
-- PostgreSQL by scripts/start; the files themselves are written to run/recordings/.
DROP TABLE IF EXISTS records;
CREATE TABLE records (file_name VARCHAR(255), line_name VARCHAR(64), start_time TIMESTAMP NULL, length_sec INT);
INSERT INTO records VALUES
    ('rec-101-0001.wav', 'rec-101', '2026-01-01 10:00:00', 60),
    ('rec-co01-0001.wav', 'rec-co01', '2026-01-01 10:05:00', 30);
