#!/usr/bin/env bash
# Installs what is missing, builds, and runs the tests (under xvfb-run when there is no display).
# Tests with a trait At=HH:mm:ss run a pass at that time of day: they run under faketime, today
# at that time.
set -euo pipefail
cd "$(dirname "$0")"
./install.sh
dotnet build tests/CompanyServer.Tests -nologo -v q
times=$(grep -ho 'Trait("At", "[0-9:]*")' tests/CompanyServer.Tests/*.cs | grep -o '[0-9:]\{8\}' | sort -u)
cd tests/CompanyServer.Tests/bin/Debug/net48
export MONO_IOMAP=all
# The runs are judged by their results files: under faketime Mono may abort while it exits.
run() {
  local results=$1 fake=$2
  shift 2
  local command=(mono xunit.console.exe CompanyServer.Tests.dll -noshadow -noappdomain -xml "$results" "$@")
  if [ -n "$fake" ]; then command=(env DONT_FAKE_MONOTONIC=1 faketime "$fake" "${command[@]}"); fi
  if [ -z "${DISPLAY:-}" ]; then command=(xvfb-run -a "${command[@]}"); fi
  "${command[@]}" || true
}
rm -f results*.xml
run results.xml "" $(for t in $times; do echo -notrait "At=$t"; done)
expected=results.xml
for t in $times; do
  run "results-${t//:/}.xml" "$(date +%F) $t" -trait "At=$t"
  expected="$expected results-${t//:/}.xml"
done
python3 - $expected <<'PY'
import sys, xml.etree.ElementTree as t
passed = failed = skipped = 0
for f in sys.argv[1:]:
    try:
        a = t.parse(f).getroot().find("assembly")
    except (OSError, t.ParseError):
        print("no results in", f)
        failed += 1
        continue
    passed += int(a.get("passed"))
    failed += int(a.get("failed")) + int(a.get("errors", 0))
    skipped += int(a.get("skipped"))
print(passed, "passed,", failed, "failed,", skipped, "skipped")
sys.exit(1 if failed else 0)
PY
