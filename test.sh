#!/usr/bin/env bash
# Sets up this machine for a run, starts the stand-ins in the background, runs the tests (or the
# command given as arguments) with the library pointed at them, stops what it started and exits
# with the tests' (or the command's) status.
set -u
cd "$(dirname "$0")"
ROOT=$(pwd)
RUN="$ROOT/.run"

PACKAGES="mono-devel libgdiplus xvfb libx11-dev gcc openssl python3-aiosmtpd curl"
missing=""
for p in $PACKAGES; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $missing || exit 1
fi

PIDS=""
stop() { for pid in $PIDS; do kill "$pid" 2>/dev/null; done; wait 2>/dev/null; }
trap stop EXIT

wait_port() { # $1 port: waits up to 60 s for something to listen on it
  for _ in $(seq 120); do (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null && return 0; sleep 0.5; done
  echo "nothing listens on port $1" >&2; return 1
}

rm -rf "$RUN" && mkdir -p "$RUN"

# SMTP stand-in: each message it accepts is a file in $RUN/mail/new.
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$RUN/mail" &
PIDS="$PIDS $!"
export BACKEND_MAILBOX="$RUN/mail"
wait_port 2525 || exit 1

if [ $# -gt 0 ]; then
  "$@"
else
  dotnet test tests/BackEnd.Tests
fi
