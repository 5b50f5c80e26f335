#!/bin/sh
# Builds VelvaVio and runs its own --self-test under a virtual display. Fails when the build
# fails, the self-test exits non-zero, or its report holds a FAIL line.
set -e
cd "$(dirname "$0")"
dotnet build -nologo VelvaVio.csproj
cd bin
rm -f report.txt
xvfb-run -a mono VelvaVio.exe --self-test report.txt
if grep -q FAIL report.txt; then exit 1; fi
echo "self-test: $(grep -c '^PASS' report.txt) passed, 0 failed"
