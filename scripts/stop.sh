#!/bin/bash
# Stops the service started by scripts/start.sh.
LOCK="$(dirname "$0")/../src/bin/Debug/net48/mailer.lock"
kill -TERM "$(cat "$LOCK")" && rm -f "$LOCK"
