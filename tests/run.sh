#!/usr/bin/env bash
# Builds the solution and runs every test under Mono and Xvfb. The last line it prints is
# "N passed, N failed"; the exit code is non-zero when the build or any test fails.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build WelveVo.slnx -c Release -nologo -v q -clp:ErrorsOnly || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
cd tests/WelveVo.Tests/bin/Release
export MONO_IOMAP=all
xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" WelveVo.Tests.dll -noshadow -parallel none -xml results.xml
rc=$?
summary=$(grep -o '<assembly [^>]*>' results.xml 2>/dev/null | head -1)
passed=$(sed -n 's/.* passed="\([0-9]*\)".*/\1/p' <<<"$summary")
failed=$(sed -n 's/.* failed="\([0-9]*\)".*/\1/p' <<<"$summary")
echo "${passed:-0} passed, ${failed:-0} failed"
[ "$rc" -eq 0 ] && [ -n "$passed" ] && [ "$passed" -gt 0 ]
