-- PostgreSQL schema of the card-transaction service: event log, message log, STAN, service status, CVC validation requests.
-- Text can't hold a NUL, so the 2-byte length header of a message is stored as hex.

CREATE TABLE IF NOT EXISTS event_log (
    id          bigserial PRIMARY KEY,
    process     text,
    method      text,
    event_type  text,
    description text,
    session     text,
    logged_at   timestamp NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS iso_log (
    id              bigserial PRIMARY KEY,
    process         text,
    tran_sim_id     text,
    mti             text,
    stan            text,
    rrn             text,
    response_code   text,
    length_header   text,
    length          integer,
    message         text,
    remote_endpoint text,
    session         text,
    logged_at       timestamp NOT NULL DEFAULT now()
);

CREATE SEQUENCE IF NOT EXISTS stan_seq MINVALUE 1 MAXVALUE 999999 CYCLE;

CREATE TABLE IF NOT EXISTS service_status (
    service     text,
    field       text,
    value       text,
    description text,
    updated_at  timestamp NOT NULL DEFAULT now(),
    PRIMARY KEY (service, field)
);

-- card_number, expiry_date (YYYYMM) and cvc: Base64 of IV + AES-256-CBC, as AESEncDecryption.AesDecryptString reads them
CREATE TABLE IF NOT EXISTS cvc_validation (
    id          bigserial PRIMARY KEY,
    card_number text NOT NULL,
    expiry_date text NOT NULL,
    cvc         text NOT NULL,
    acct_no     bigint NOT NULL,
    stan        text,
    rrn         text,
    status      text NOT NULL DEFAULT 'Pending',
    updated_at  timestamp NOT NULL DEFAULT now()
);
