#!/usr/bin/env bash
# Builds IonoWatch.exe and the stand-ins of this folder into bin/ (runs here under Mono).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build IonoWatch.csproj -nologo -v q -clp:ErrorsOnly
gcc -shared -fPIC -O2 -o bin/libwinapi.so stubs/winapi/winapi.c
cp stubs/winapi/IonoWatch.exe.config bin/IonoWatch.exe.config
# the data stand-in (internet sources and spot feeds): bin/stubs/DataServer.exe
dotnet build stubs/DataServer/DataServer.csproj -nologo -v q -clp:ErrorsOnly
# ITU-R engine stand-in (stubs/iturhfprop) and what the data stand-in serves in place of GitHub:
# the engine as ITURHFProp_x64.exe, placeholder DLLs and data files (EnsureEngine/EnsureMonthData)
dotnet build stubs/iturhfprop/ITURHFProp.csproj -nologo -v q -clp:ErrorsOnly
rel=bin/stubs/www/github.com/ITU-R-Study-Group-3/ITU-R-HF/releases/download/v14.3
dat=bin/stubs/www/raw.githubusercontent.com/ITU-R-Study-Group-3/ITU-R-HF/master/ITURHFProp/Data
mkdir -p "$rel" "$dat"
cp bin/stubs/iturhfprop/ITURHFProp.exe "$rel/ITURHFProp_x64.exe"
for f in P533_x64.dll P372_x64.dll; do
  { echo "IonoWatch stand-in placeholder for $f (ITU-R-HF v14.3), not the real library"; head -c 12000 /dev/zero | tr '\0' '.'; echo; } > "$rel/$f"
done
echo "IonoWatch stand-in placeholder for ITU-R-HF Data/P1239-3 Decile Factors.txt, not the real data" > "$dat/P1239-3 Decile Factors.txt"
for m in 01 02 03 04 05 06 07 08 09 10 11 12; do
  for f in ionos$m.bin COEFF${m}W.BIN COEFF${m}W.txt; do
    echo "IonoWatch stand-in placeholder for ITU-R-HF Data/$f, not the real data" > "$dat/$f"
  done
done
dotnet build stubs/commander/Commander.csproj -nologo -v q -clp:ErrorsOnly
