#!/bin/bash
# Starts what the service and its tests need on this machine, when it is not running:
# MariaDB on 127.0.0.1:3306 (fresh data folder under $RUN_DIR) with db/WebAdmin.sql loaded
# afresh, and RabbitMQ on 127.0.0.1:5672 (the message queues).
set -e
cd "$(dirname "$0")/.."
RUN_DIR=${RUN_DIR:-/tmp/pwdmailer}
mkdir -p "$RUN_DIR"
SOCK="$RUN_DIR/mariadb.sock"
if ! mariadb-admin --socket="$SOCK" ping >/dev/null 2>&1; then
    rm -rf "$RUN_DIR/mariadb"
    mariadb-install-db --user=root --datadir="$RUN_DIR/mariadb" >/dev/null
    mariadbd --user=root --datadir="$RUN_DIR/mariadb" --socket="$SOCK" --port=3306 \
        --bind-address=127.0.0.1 >"$RUN_DIR/mariadb.log" 2>&1 &
    for i in $(seq 60); do mariadb-admin --socket="$SOCK" ping >/dev/null 2>&1 && break; sleep 0.5; done
fi
mariadb --socket="$SOCK" < db/WebAdmin.sql
if ! (echo > /dev/tcp/127.0.0.1/5672) 2>/dev/null; then
    rabbitmq-server -detached
    for i in $(seq 120); do (echo > /dev/tcp/127.0.0.1/5672) 2>/dev/null && break; sleep 1; done
fi
