#!/usr/bin/env bash
# Builds everything and runs every test under Mono (xunit's console runner), with Xvfb for
# Windows Forms and the site stand-in running. Exits non-zero on any failure. Arguments go to the
# runner (-class, -method).
set -euo pipefail
source "$(dirname "$0")/environnement.sh"
arreter() {
  case "$demarres" in *site*) pkill -f stubs/site/serveur.py || true ;; esac
  case "$demarres" in *xvfb*) pkill -x openbox || true; pkill -f "Xvfb :99" || true ;; esac
}
trap arreter EXIT
dotnet build "$racine/SelviNex.sln" -nologo -v q >&2
cd "$racine/tests/bin/Debug/net48"
rc=0
mono xunit.console.exe SelviNex.Tests.dll -noshadow -noappdomain -parallel none "$@" | tee /tmp/selvinex-tests.log || rc=$?
# The runner's counts, also as one plain line.
grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' /tmp/selvinex-tests.log | tail -n 1 |
  awk -F'[:,] *' '{ printf "%d passed, %d failed, %d skipped\n", $2 - $4 - $6 - $8, $4 + $6, $8 }'
exit $rc
