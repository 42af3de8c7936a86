#!/usr/bin/env bash
# What a new machine needs before anything runs: Debian's mono-devel, postgresql and
# python3-aiosmtpd; the PostgreSQL cluster with the role and the databases that the App.config
# files name (workflows for the example, workflows_tests for the tests), each with the schema;
# aiosmtpd on 127.0.0.1:2525 with its Maildir in .run/mail. Runs again safely.
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-devel postgresql python3-aiosmtpd"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi

# The server is asked itself whether it answers: a machine can start with a server that is still going
# down, or with the pid file and socket of one that was killed, and pg_ctl status may take either for up.
for _ in $(seq 50); do
    pg_isready -q && break
    pg_ctlcluster 15 main start || sleep 0.2
done
pg_isready
su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname = 'workflows'\"" | grep -q 1 \
    || su postgres -c "psql -c \"CREATE ROLE workflows LOGIN PASSWORD 'workflows'\""
for database in workflows workflows_tests; do
    su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = '$database'\"" | grep -q 1 \
        || su postgres -c "createdb -O workflows $database"
    PGOPTIONS=--client-min-messages=warning PGPASSWORD=workflows psql -q -h 127.0.0.1 -U workflows -d $database -f src/DAL.Workflows/Schema.sql
done

mkdir -p .run/eventlog
if ! (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null; then
    setsid /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$PWD/.run/mail" \
        >.run/aiosmtpd.log 2>&1 < /dev/null &
    for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null && break; sleep 0.2; done
fi
