#!/usr/bin/env bash
# Starts the server and camera stand-ins in the background, builds the service and runs it in the
# foreground with the card terminal stand-in. Ctrl-C stops all three.
set -e
cd "$(dirname "$0")/.."
python3 stubs/server/server.py --port 5080 &
python3 stubs/camera/camera.py --port 5081 --interval "${CAMERA_INTERVAL:-8}" &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet build src -v q -nologo
cd src/bin/Debug/net48
mono PaymentService.exe
