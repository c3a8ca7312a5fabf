#!/usr/bin/env bash
# Builds the program and its tests, then runs every test under Mono and Xvfb, with stubs/ on PATH.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/MmmStudio.Tests.csproj -o out/tests -nologo -v q
# Deno (YouTube import's JavaScript runtime) comes from the npm registry when it is not installed.
command -v deno >/dev/null || [ -x out/tools/node_modules/.bin/deno ] || npm install --prefix out/tools deno@2.9.6 --silent
export PATH="$PWD/stubs:$PATH:$PWD/out/tools/node_modules/.bin" MONO_IOMAP=all
set +e
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/nunit.consolerunner/3.16.3/tools/nunit3-console.exe" \
  out/tests/MmmStudio.Tests.dll --noresult --workers=1 | tee out/test.log
status=${PIPESTATUS[0]}
set -e
sed -n 's/.*Test Count: [0-9]*, Passed: \([0-9]*\), Failed: \([0-9]*\).*/\1 passed, \2 failed/p' out/test.log
exit "$status"
