-- Schema of the dispatch service (PostgreSQL). Apply with: psql -f schema.sql
-- Times are stored as timestamptz and read back as UTC.

-- Messages: each row is run by the event script named by "name".
CREATE TABLE IF NOT EXISTS dispatch_message (
    id                   BIGSERIAL PRIMARY KEY,
    name                 TEXT NOT NULL,
    status               TEXT NOT NULL DEFAULT 'NotProcessed',
    errors               TEXT,
    data                 TEXT NOT NULL DEFAULT '',
    source               TEXT,
    arguments            TEXT,
    user_defined_key     TEXT,
    create_time          TIMESTAMPTZ NOT NULL DEFAULT now(),
    processed_time       TIMESTAMPTZ,
    do_not_process_until TIMESTAMPTZ
);
CREATE INDEX IF NOT EXISTS dispatch_message_status_idx ON dispatch_message (status);

-- Script types: one production row and at most one development row per name.
CREATE TABLE IF NOT EXISTS dispatch_message_type (
    id                         BIGSERIAL PRIMARY KEY,
    name                       TEXT NOT NULL,
    message_type               TEXT NOT NULL,
    script                     TEXT NOT NULL DEFAULT '',
    version                    INT NOT NULL DEFAULT 1,
    configuration              TEXT NOT NULL DEFAULT '{}',
    active                     INT NOT NULL DEFAULT 1,
    is_sync_message            INT NOT NULL DEFAULT 0,
    dispatch_message_script_id BIGINT,
    is_production              BOOLEAN NOT NULL DEFAULT TRUE
);

-- Every stored version of a script's text.
CREATE TABLE IF NOT EXISTS dispatch_message_script (
    id                       BIGSERIAL PRIMARY KEY,
    dispatch_message_type_id BIGINT NOT NULL,
    script                   TEXT NOT NULL DEFAULT '',
    version                  INT NOT NULL,
    is_active                INT NOT NULL DEFAULT 1,
    create_time              TIMESTAMPTZ NOT NULL DEFAULT now()
);

-- States: item/value pairs kept by scripts and the service (e.g. $_DYNAMIC_QUEUE).
CREATE TABLE IF NOT EXISTS dispatch_message_state (
    id          BIGSERIAL PRIMARY KEY,
    item        TEXT NOT NULL,
    state_value TEXT,
    create_time TIMESTAMPTZ NOT NULL DEFAULT now()
);
