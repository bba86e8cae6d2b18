#!/usr/bin/env bash
# Starts the online setup on this machine: packs the stand-in installer, builds the setup, serves
# the stand-in on 127.0.0.1 with python3's http.server and runs the setup with mono, passing on
# any argument (/verify-only). Exits with the setup's exit code.
set -e
cd "$(dirname "$0")"
export OBVAREL_PORT=${OBVAREL_PORT:-8760}
stubs/pack.sh
dotnet build src -nologo -v q
python3 -m http.server "$OBVAREL_PORT" --bind 127.0.0.1 --directory stubs/out &
trap "kill $!" EXIT
until (: > /dev/tcp/127.0.0.1/$OBVAREL_PORT) 2>/dev/null; do sleep 0.2; done
exe=src/bin/Debug/net48/Obvarel_0.3.60_online_setup.exe
if [ -n "$DISPLAY" ]; then mono $exe "$@"; else xvfb-run -a mono $exe "$@"; fi
