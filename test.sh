#!/usr/bin/env bash
# Sets up this machine for a run, starts the stand-ins in the background, runs the tests (or, with
# the argument "example", the example) with the library pointed at them, stops what it started and
# exits with the tests' (or the example's) status.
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

# Mono runs of the library: the code joins paths with backslashes, reads the screen from an X
# display, asks gdi32.dll's GetDeviceCaps (stubs/gdi32.c, mapped in the callers' BackEnd.dll.config)
# and opens the sign-in page with the stand-in browser stubs/IExplore.exe.
export MONO_IOMAP=all
export PATH="$ROOT/stubs:$PATH"
export LD_LIBRARY_PATH="$RUN/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export BACKEND_BROWSER="$RUN/browser"

PIDS=""
stop() { for pid in $PIDS; do kill "$pid" 2>/dev/null; done; wait 2>/dev/null; }
trap stop EXIT

wait_port() { # $1 port: waits up to 60 s for something to listen on it
  for _ in $(seq 120); do (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null && return 0; sleep 0.5; done
  echo "nothing listens on port $1" >&2; return 1
}

rm -rf "$RUN" && mkdir -p "$RUN"

mkdir -p "$RUN/lib" && gcc -shared -fPIC -o "$RUN/lib/libgdi32.so" stubs/gdi32.c -lX11 || exit 1
Xvfb -displayfd 3 -screen 0 1280x1024x24 -dpi 96 -nolisten tcp 3>"$RUN/display" 2>/dev/null &
PIDS="$PIDS $!"
for _ in $(seq 100); do [ -s "$RUN/display" ] && break; sleep 0.1; done
export DISPLAY=":$(cat "$RUN/display")"

# SMTP stand-in: each message it accepts is a file in $RUN/mail/new.
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$RUN/mail" &
PIDS="$PIDS $!"
export BACKEND_MAILBOX="$RUN/mail"
wait_port 2525 || exit 1

# TLS for the web stand-ins: a self-signed certificate for localhost and 127.0.0.1, made once per
# checkout, which Mono is told to trust. Mono's store names a certificate by its subject, so each
# has a subject of its own.
CERT="$ROOT/.cert"
if [ ! -f "$CERT/cert.pem" ]; then
  mkdir -p "$CERT"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost/OU=Back end stand-ins $(date +%s%N)" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$CERT/key.pem" -out "$CERT/cert.pem" 2>/dev/null || exit 1
fi
cert-sync --user "$CERT/cert.pem" >/dev/null || exit 1

# Web stand-ins: the postcode web service, the card-terminal cloud and HMRC's VAT API, on https://127.0.0.1:5443.
dotnet build stubs/Services -v q -nologo -o "$RUN/services" >/dev/null || { echo "stand-in build failed" >&2; exit 1; }
Kestrel__Certificates__Default__Path="$CERT/cert.pem" Kestrel__Certificates__Default__KeyPath="$CERT/key.pem" \
  dotnet "$RUN/services/Services.dll" --urls https://127.0.0.1:5443 &
PIDS="$PIDS $!"
wait_port 5443 || exit 1

if [ "${1:-}" = example ]; then
  dotnet build example -nologo -v q -clp:NoSummary && mono example/bin/Debug/net48/Example.exe
else
  dotnet test tests/BackEnd.Tests
fi
