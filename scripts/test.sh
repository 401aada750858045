#!/bin/bash
# Builds everything and runs all tests, starting MariaDB and RabbitMQ first when they are not running.
set -eo pipefail
cd "$(dirname "$0")/.."
scripts/services.sh
dotnet build tests/PwdMailerService.Tests -nologo -v q
cd tests/PwdMailerService.Tests/bin/Debug/net48
rm -rf eventlog spool ErrorLog_*.log
MONO_IOMAP=all MONO_EVENTLOG_TYPE=local:$PWD/eventlog MONO_MESSAGING_PROVIDER=rabbitmq mono PwdMailerService.Tests.exe "$@" 2>&1 | grep -v "^Insert: Mono.Messaging"
