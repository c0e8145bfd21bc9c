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
status=0
run() {
  local results=$1 fake=$2
  shift 2
  local command=(mono xunit.console.exe CompanyServer.Tests.dll -noshadow -noappdomain -xml "$results" "$@")
  if [ -n "$fake" ]; then command=(env DONT_FAKE_MONOTONIC=1 faketime "$fake" "${command[@]}"); fi
  if [ -z "${DISPLAY:-}" ]; then command=(xvfb-run -a "${command[@]}"); fi
  "${command[@]}" || status=$?
}
rm -f results*.xml
run results.xml "" $(for t in $times; do echo -notrait "At=$t"; done)
for t in $times; do
  run "results-${t//:/}.xml" "$(date +%F) $t" -trait "At=$t"
done
python3 -c '
import glob, xml.etree.ElementTree as t
a = [t.parse(f).getroot().find("assembly") for f in glob.glob("results*.xml")]
print(sum(int(x.get("passed")) for x in a), "passed,", sum(int(x.get("failed")) + int(x.get("errors", 0)) for x in a), "failed,", sum(int(x.get("skipped")) for x in a), "skipped")'
exit $status
