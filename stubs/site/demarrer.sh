#!/usr/bin/env bash
# Starts the site stand-in (serveur.py) in the background when nothing answers on 127.0.0.1:443.
ici=$(cd "$(dirname "$0")" && pwd)
repond() { (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; }
repond && exit 0
nohup python3 "$ici/serveur.py" >>/tmp/galrotorstudio-site.log 2>&1 &
for _ in $(seq 50); do repond && exit 0; sleep 0.1; done
echo "site stand-in did not start: see /tmp/galrotorstudio-site.log" >&2
exit 1
