#!/bin/sh
# Builds VelvaVio, starts the stand-in site (stubs/site.py) on 127.0.0.1 and the program
# pointed at it through VELVAVIO_SITE_ORIGIN; under xvfb-run when there is no display.
# Sign in with demo / demo-pass. PORT picks the stand-in's port (default 8765).
set -e
cd "$(dirname "$0")"
PORT=${PORT:-8765}
dotnet build -nologo -v q VelvaVio.csproj
python3 stubs/site.py bin --port "$PORT" &
SITE=$!
trap 'kill $SITE 2>/dev/null' EXIT
sleep 1
export VELVAVIO_SITE_ORIGIN=http://127.0.0.1:$PORT
# Without a sound card Mono's SoundPlayer never returns: stubs/alsa.conf gives ALSA a default
# device that takes the sound and discards it.
export ALSA_CONFIG_PATH=/usr/share/alsa/alsa.conf:$(pwd)/stubs/alsa.conf
if [ -n "$DISPLAY" ]; then mono bin/VelvaVio.exe; else xvfb-run -a -s "-screen 0 1280x1024x24" mono bin/VelvaVio.exe; fi
