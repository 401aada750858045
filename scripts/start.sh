#!/bin/bash
# Builds and starts the service under mono-service (the Windows service manager's stand-in),
# starting MariaDB and RabbitMQ first when they are not running. Stop it with scripts/stop.sh.
set -e
cd "$(dirname "$0")/.."
scripts/services.sh
dotnet build src -nologo -v q
OUT=$PWD/src/bin/Debug/net48
# mono-service run through a link in the output folder makes that folder the StartupPath.
ln -sf /usr/lib/mono/4.5/mono-service.exe "$OUT/"
cd "$OUT"
# A stale lock file makes mono-service exit silently.
[ -f mailer.lock ] && ! kill -0 "$(cat mailer.lock)" 2>/dev/null && rm -f mailer.lock
MONO_IOMAP=all MONO_EVENTLOG_TYPE=local:$OUT/eventlog MONO_MESSAGING_PROVIDER=rabbitmq \
    mono mono-service.exe -l:$OUT/mailer.lock -d:$OUT PwdMailerService.exe &
