#!/usr/bin/env bash
# Builds IonoWatch, its stand-ins and its tests, then runs the tests with Mono on a virtual display.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/build.sh
dotnet build tests/IonoWatch.Tests/IonoWatch.Tests.csproj -nologo -v q -clp:ErrorsOnly
cp bin/libwinapi.so bin/tests/
cp stubs/winapi/IonoWatch.exe.config bin/tests/IonoWatch.exe.config
runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48 | head -1)
cfg=bin/tests/xunit.console.exe.config
cp "$runner"/* bin/tests/
# the runner process maps the Windows DLLs to the stand-in too
sed -i 's#</configuration>#  <dllmap dll="user32.dll" target="libwinapi.so" />\n  <dllmap dll="kernel32.dll" target="libwinapi.so" />\n  <dllmap dll="dwmapi.dll" target="libwinapi.so" />\n</configuration>#' "$cfg"
cd bin/tests
xvfb-run -a -s "-screen 0 1600x1000x24" mono xunit.console.exe IonoWatch.Tests.dll -noshadow -parallel none "$@"
