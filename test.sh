#!/usr/bin/env bash
# Installs what is missing, builds, and runs the tests (under xvfb-run when there is no display).
set -euo pipefail
cd "$(dirname "$0")"
./install.sh
dotnet build tests/CompanyServer.Tests -nologo -v q
cd tests/CompanyServer.Tests/bin/Debug/net48
export MONO_IOMAP=all
run=(mono xunit.console.exe CompanyServer.Tests.dll -noshadow -xml results.xml)
status=0
if [ -z "${DISPLAY:-}" ]; then xvfb-run -a "${run[@]}" || status=$?; else "${run[@]}" || status=$?; fi
python3 -c 'import sys, xml.etree.ElementTree as t; a = t.parse("results.xml").getroot().find("assembly"); print(a.get("passed"), "passed,", a.get("failed"), "failed,", a.get("skipped"), "skipped")'
exit $status
