#!/usr/bin/env bash
# Builds IonoWatch.exe and the stand-ins of this folder into bin/ (runs here under Mono).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build IonoWatch.csproj -nologo -v q -clp:ErrorsOnly
gcc -shared -fPIC -O2 -o bin/libwinapi.so stubs/winapi/winapi.c
cp stubs/winapi/IonoWatch.exe.config bin/IonoWatch.exe.config
# the data stand-in (internet sources and spot feeds): bin/stubs/DataServer.exe
dotnet build stubs/DataServer/DataServer.csproj -nologo -v q -clp:ErrorsOnly
