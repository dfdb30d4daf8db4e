# Sourced by lancer.sh and tester.sh: setup, the site stand-in, a display, and Mono's path mapping.
# What it starts itself is listed in $demarres (site, xvfb), for a caller that stops it afterwards.
racine=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
demarres=""
"$racine/preparer.sh" >&2
(exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null || demarres="site"
"$racine/stubs/site/demarrer.sh"
if [ -z "${DISPLAY:-}" ]; then
  if [ ! -e /tmp/.X11-unix/X99 ]; then
    Xvfb :99 -screen 0 1600x1000x24 -nolisten tcp >/tmp/xvfb-99.log 2>&1 &
    for _ in $(seq 50); do [ -e /tmp/.X11-unix/X99 ] && break; sleep 0.1; done
    DISPLAY=:99 openbox >/tmp/openbox-99.log 2>&1 &
    demarres="$demarres xvfb"
  fi
  export DISPLAY=:99
fi
# The Explorer stand-in comes first.
export PATH="$racine/stubs/bin:$PATH"
# Backslashes in the launcher's paths are taken as separators.
export MONO_IOMAP=all
