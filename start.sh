#!/usr/bin/env bash
# Builds and starts FT MMM Studio under Mono in a virtual X display, with stubs/ on PATH.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/MmmStudio.csproj -o out/app -nologo -v q
# Deno (YouTube import's JavaScript runtime) comes from the npm registry when it is not installed.
command -v deno >/dev/null || [ -x out/tools/node_modules/.bin/deno ] || npm install --prefix out/tools deno@2.9.6 --silent
export PATH="$PWD/stubs:$PATH:$PWD/out/tools/node_modules/.bin" MONO_IOMAP=all
exec xvfb-run -a mono out/app/MmmStudio.exe "$@"
