#!/usr/bin/env bash
# Builds everything, starts the SQL Server and OptiServer stand-ins on a fresh database, runs the
# tests under Xvfb and prints "N passed, N failed".
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build tests -nologo -v q || exit 1
db=$(mktemp -u /tmp/cobra-test-XXXXXX.db)
python3 stubs/SqlServer/tds.py 14330 "$db" & sql=$!
mono stubs/OptiServer/bin/Debug/net48/OptiServer.exe 8091 stubs/OptiServer/data.json & optiserver=$!
trap 'kill $sql $optiserver; rm -f "$db"' EXIT
for port in 14330 8091; do
  until (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.2; done
done
rm -rf tests/bin/Debug/net48/Users
xvfb-run -a dotnet test tests --no-build -nologo "$@" 2>&1 | tee /tmp/cobra-test.out
rc=${PIPESTATUS[0]}
summary=$(grep -E "(Passed|Failed)!" /tmp/cobra-test.out | tail -1)
passed=$(sed -nE 's/.*Passed: *([0-9]+).*/\1/p' <<< "$summary")
failed=$(sed -nE 's/.*Failed: *([0-9]+),.*/\1/p' <<< "$summary")
echo "${passed:-0} passed, ${failed:-0} failed"
exit $rc
