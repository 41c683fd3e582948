#!/usr/bin/env bash
# Builds the setup program, its stand-ins and the tests, then runs the tests under Mono in Xvfb.
# HOME (Mono's registry) and XDG_DATA_HOME (LocalApplicationData) point at a temporary folder,
# so the tests never install into the user's own folders or registry.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Setup.Tests
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
HOME="$home" XDG_DATA_HOME="$home/data" xvfb-run -a mono "$runner" tests/Setup.Tests/bin/Debug/net48/Setup.Tests.dll -noshadow -parallel none
