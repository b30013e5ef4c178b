#!/usr/bin/env bash
# Starts the servers if they are not up, builds every project and runs all the tests; the last
# line counts them. A test that hangs is stopped after two minutes.
cd "$(dirname "$0")"
bash servers.sh >/dev/null || exit 1
rm -rf tests/results
dotnet build Norvalin.slnx -nologo -v q || exit 1
dotnet test tests/Norvalin.Tests --no-build -nologo --logger "trx;LogFileName=results.trx" --results-directory tests/results --blame-hang-timeout 120s
status=$?
python3 - <<'PY'
import glob, re
text = "".join(open(f).read() for f in glob.glob("tests/results/*.trx"))
m = re.search(r'<Counters [^>]*passed="(\d+)" failed="(\d+)"', text)
print(f"{m.group(1)} passed, {m.group(2)} failed" if m else "0 passed, 1 failed")
PY
exit $status
