#!/usr/bin/env bash
# Build step of the site stand-in, run by preparer.sh: the Game and MixamoToUE stand-ins, then the
# zips and catalogues.
set -euo pipefail
ici=$(cd "$(dirname "$0")" && pwd)
dotnet build "$ici/../Game/Game.csproj" -nologo -v q >&2
dotnet build "$ici/../MixamoToUE/MixamoToUE.csproj" -nologo -v q >&2
python3 "$ici/catalogue.py"
