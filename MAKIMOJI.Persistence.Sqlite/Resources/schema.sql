-- Version 1 of the .mkmj project file: the tables and columns that ProjectRepository and
-- ProjectSession read and write.
CREATE TABLE project (
    singleton_id INTEGER PRIMARY KEY CHECK (singleton_id = 1),
    project_uuid TEXT NOT NULL,
    title TEXT NOT NULL,
    format_version INTEGER NOT NULL,
    charset_version INTEGER NOT NULL,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    app_version TEXT NOT NULL,
    reference_font TEXT NOT NULL,
    reference_opacity REAL NOT NULL,
    correction_strength INTEGER NOT NULL,
    default_brush_width REAL NOT NULL,
    pressure_enabled INTEGER NOT NULL,
    last_preview_text TEXT NOT NULL
);

CREATE TABLE glyph (
    codepoint INTEGER PRIMARY KEY,
    status INTEGER NOT NULL,
    manual_translate_x REAL NOT NULL,
    manual_translate_y REAL NOT NULL,
    manual_scale REAL NOT NULL,
    correction_override INTEGER,
    created_utc TEXT,
    updated_utc TEXT
);

CREATE TABLE stroke (
    stroke_id INTEGER PRIMARY KEY,
    glyph_codepoint INTEGER NOT NULL REFERENCES glyph (codepoint),
    stroke_index INTEGER NOT NULL,
    device_kind INTEGER NOT NULL,
    base_width REAL NOT NULL,
    has_pressure INTEGER NOT NULL,
    points_blob BLOB NOT NULL,
    is_active INTEGER NOT NULL,
    created_utc TEXT NOT NULL
);

CREATE TABLE erase_event (
    erase_id INTEGER PRIMARY KEY,
    glyph_codepoint INTEGER NOT NULL REFERENCES glyph (codepoint),
    event_index INTEGER NOT NULL,
    eraser_radius REAL NOT NULL,
    path_blob BLOB NOT NULL,
    is_active INTEGER NOT NULL,
    created_utc TEXT NOT NULL
);

CREATE TABLE edit_event (
    event_id INTEGER PRIMARY KEY,
    glyph_codepoint INTEGER NOT NULL REFERENCES glyph (codepoint),
    sequence_no INTEGER NOT NULL,
    event_type TEXT NOT NULL,
    reference_id INTEGER,
    payload_json TEXT NOT NULL,
    created_utc TEXT NOT NULL
);

CREATE TABLE export_profile (
    singleton_id INTEGER PRIMARY KEY CHECK (singleton_id = 1),
    updated_utc TEXT NOT NULL
);

CREATE TABLE reference_font_profile (
    category_key TEXT PRIMARY KEY,
    font_name TEXT NOT NULL,
    updated_utc TEXT NOT NULL
);

PRAGMA user_version = 1;
