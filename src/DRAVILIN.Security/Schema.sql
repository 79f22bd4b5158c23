-- The tables of DRAVILIN's B2B web service. Safe to load again: it creates only what is missing.
CREATE TABLE IF NOT EXISTS settings (name text PRIMARY KEY, value text);
CREATE TABLE IF NOT EXISTS system_users (username text PRIMARY KEY, email text NOT NULL);
CREATE TABLE IF NOT EXISTS practices (
    id serial PRIMARY KEY, email text NOT NULL, use_practice_smtp boolean NOT NULL DEFAULT false,
    smtp_host text, smtp_port int, smtp_username text, smtp_password text);
-- type_of_treatment: 0 chemotherapy, 1 radiotherapy, 2 managed. A motivation may be removed while its authorisations stay.
CREATE TABLE IF NOT EXISTS motivations (
    id serial PRIMARY KEY, practice_id int NOT NULL REFERENCES practices, type_of_treatment int NOT NULL,
    patient_initials text, patient_surname text, patient_id text);
CREATE TABLE IF NOT EXISTS chemo_parts (
    id serial PRIMARY KEY, motivation_id int NOT NULL REFERENCES motivations,
    approved boolean, status_reason text, start_date timestamp, end_date timestamp);
CREATE TABLE IF NOT EXISTS radiotherapy_treatments (
    id serial PRIMARY KEY, motivation_id int NOT NULL UNIQUE REFERENCES motivations,
    approved boolean, status_reason text, start_date timestamp, end_date timestamp);
CREATE TABLE IF NOT EXISTS new_authorizations (
    id serial PRIMARY KEY, motivation_id int NOT NULL, chemo_part_id int,
    create_user text, authorization_number text);
CREATE TABLE IF NOT EXISTS auth_messages (
    id serial PRIMARY KEY, new_auth_id int NOT NULL, content_in text, create_user text, last_changed_user text);
CREATE TABLE IF NOT EXISTS message_logs (
    id serial PRIMARY KEY, message_id int NOT NULL, message text NOT NULL, inbound boolean NOT NULL, created timestamp NOT NULL DEFAULT now());
CREATE TABLE IF NOT EXISTS audit_trails (id serial PRIMARY KEY, message text NOT NULL, created timestamp NOT NULL DEFAULT now());
CREATE TABLE IF NOT EXISTS system_messages (
    id serial PRIMARY KEY, username text NOT NULL, message_type int NOT NULL, reference text NOT NULL,
    description text, message_read boolean NOT NULL DEFAULT false, UNIQUE (username, message_type, reference));
