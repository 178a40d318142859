#!/bin/bash
# Builds, starts the site with its stand-ins (./run.sh), runs the tests in tests/ and stops.
cd "$(dirname "$0")"
./build.sh || exit 1
./run.sh > .run.out 2>&1 &
RUNPID=$!
for i in $(seq 1 240); do
  grep -q "site on" .run.out 2>/dev/null && break
  kill -0 $RUNPID 2>/dev/null || break
  sleep 0.5
done
if ! grep -q "site on" .run.out; then cat .run.out; kill $RUNPID 2>/dev/null; exit 1; fi
curl -s -o /dev/null --max-time 120 http://127.0.0.1:8080/Home/bindyear10
dotnet test tests --no-build -nologo 2>&1 | tee .run.test
rc=${PIPESTATUS[0]}
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\),.*/\2 passed, \1 failed/p' .run.test | tail -1
kill $RUNPID; wait $RUNPID 2>/dev/null
exit $rc
