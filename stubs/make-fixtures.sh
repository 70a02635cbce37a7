#!/usr/bin/env bash
# Stand-in for a Steam install of Project Zomboid (jre64/bin/java = stubs/FakePzJava, the game's
# Java runtime with its launcher-join agent) plus the launcher's Java bundle, for tests and tries.
# Usage: stubs/make-fixtures.sh <dataHome> <bundleDir>   (prints the game folder)
# Then run the launcher with XDG_DATA_HOME=<dataHome> WL_Launcher__JavaBundleDirectory=<bundleDir>.
set -euo pipefail
[ $# -eq 2 ] || { echo "usage: $0 <dataHome> <bundleDir>" >&2; exit 2; }
project="$(dirname "$0")/FakePzJava"
dotnet build "$project" -nologo -v q >&2
dotnet run --no-build --project "$project" -- --lay-out "$1" "$2"
