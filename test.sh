#!/usr/bin/env bash
# Builds, starts the stand-in and the site (start.sh), runs every test, stops what it started.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p .run
./start.sh > .run/start.log 2>&1 &
start=$!
trap 'kill $start 2>/dev/null; wait $start 2>/dev/null || true' EXIT
until grep -q "^Site:" .run/start.log; do
  kill -0 $start 2>/dev/null || { cat .run/start.log; exit 1; }
  sleep 1
done
dotnet build -nologo -v q tests/WVDStarter.Tests
# The in-process tests reach the stand-in the way the site does.
export http_proxy=http://127.0.0.1:5081 https_proxy=http://127.0.0.1:5081 no_proxy=localhost,127.0.0.1
dotnet test tests/WVDStarter.Tests --nologo --no-build "$@"
