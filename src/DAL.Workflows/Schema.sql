-- The workflow tables; loading it again leaves what is stored.
CREATE TABLE IF NOT EXISTS workflow_design (
    workflow_id uuid PRIMARY KEY,
    workflow_name text NOT NULL,
    design_xml text NOT NULL
);

CREATE TABLE IF NOT EXISTS component (
    component_id uuid PRIMARY KEY,
    workflow_id uuid NOT NULL REFERENCES workflow_design ON DELETE CASCADE,
    assembly_file_name text NOT NULL,
    component_type_name text NOT NULL
);

CREATE TABLE IF NOT EXISTS workflow_trigger (
    component_id uuid PRIMARY KEY,
    workflow_id uuid NOT NULL REFERENCES workflow_design ON DELETE CASCADE,
    trigger_type text,
    activated_on timestamp NOT NULL,
    is_active boolean NOT NULL,
    last_run_time timestamp,
    next_run_time timestamp,
    span interval NOT NULL,
    submit_time timestamp
);

CREATE TABLE IF NOT EXISTS run (
    run_id uuid PRIMARY KEY,
    workflow_id uuid NOT NULL,
    receive_time timestamp
);

CREATE TABLE IF NOT EXISTS job (
    job_id uuid PRIMARY KEY,
    run_id uuid NOT NULL REFERENCES run,
    component_id uuid NOT NULL,
    is_first_job boolean NOT NULL,
    receive_time timestamp,
    receive_machine text,
    receive_user text,
    submit_time timestamp,
    submit_machine text,
    submit_user text,
    is_disabled boolean NOT NULL DEFAULT false,
    instruction_xml text,
    output_xml text
);
