#!/usr/bin/env bash
# Builds and starts FT MMM Studio under Mono in a virtual X display, with stubs/ on PATH.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/MmmStudio.csproj -o out/app -nologo -v q
export PATH="$PWD/stubs:$PATH" MONO_IOMAP=all
exec xvfb-run -a mono out/app/MmmStudio.exe "$@"
