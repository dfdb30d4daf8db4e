#!/usr/bin/env bash
# Starts the launcher under Mono: builds it when needed; standard input and output are the page
# side of the WebView2 stand-in (see README). Arguments go to the launcher (--dev).
set -euo pipefail
source "$(dirname "$0")/environnement.sh"
exe="$racine/src/bin/Debug/net48/SelviNex.exe"
if [ ! -f "$exe" ] || [ -n "$(find "$racine/src" "$racine/stubs" -newer "$exe" -type f -not -path '*/bin/*' -not -path '*/obj/*' | head -n 1)" ]; then
  dotnet build "$racine/src/SelviNex.csproj" -nologo -v q >&2
fi
exec mono "$exe" "$@"
