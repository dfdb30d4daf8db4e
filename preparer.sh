#!/usr/bin/env bash
# Setup step, idempotent: Mono with Windows Forms, Xvfb with a window manager (openbox: without
# one, Mono can't minimize or maximize a window), the Windows Forms section that Mono's
# machine.config lacks, and the site stand-in's certificate and host name (stubs/site).
set -euo pipefail

paquets=(mono-devel libmono-system-windows-forms4.0-cil libmono-system-management4.0-cil xvfb xauth openbox ca-certificates-mono)
manquants=()
for p in "${paquets[@]}"; do
  dpkg -s "$p" >/dev/null 2>&1 || manquants+=("$p")
done
if [ ${#manquants[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${manquants[@]}" >/dev/null
fi

# .NET Framework 4.8 declares this section in its machine.config; Mono's doesn't, and every
# configuration read of SelviNex.exe.config then throws.
machine=/etc/mono/4.5/machine.config
if ! grep -q 'System.Windows.Forms.ApplicationConfigurationSection' "$machine"; then
  sed -i 's#</configSections>#\t<section name="System.Windows.Forms.ApplicationConfigurationSection" type="System.Configuration.NameValueSectionHandler, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" />\n\t</configSections>#' "$machine"
fi

# The site stand-in: a self-signed certificate for galrotorstudio.fr, trusted by the system and Mono.
dossier=/etc/ssl/galrotorstudio
if [ ! -f "$dossier/galrotorstudio.fr.crt" ]; then
  mkdir -p "$dossier"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=galrotorstudio.fr" \
    -addext "subjectAltName=DNS:galrotorstudio.fr" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$dossier/galrotorstudio.fr.key" -out "$dossier/galrotorstudio.fr.crt" 2>/dev/null
fi
if ! cmp -s "$dossier/galrotorstudio.fr.crt" /usr/local/share/ca-certificates/galrotorstudio.fr.crt; then
  cp "$dossier/galrotorstudio.fr.crt" /usr/local/share/ca-certificates/galrotorstudio.fr.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
fi
grep -q 'galrotorstudio\.fr' /etc/hosts || echo '127.0.0.1 galrotorstudio.fr' >> /etc/hosts

# The site stand-in's catalogue and product zips.
"$(dirname "$0")/stubs/site/construire.sh"
