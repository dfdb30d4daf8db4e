#!/usr/bin/env python3
"""Stand-in for the studio's web server, https://galrotorstudio.fr: a static HTTPS server on
127.0.0.1:443 serving www/ beside this file, with the certificate that preparer.sh made and
trusted. Extensionless pages (/fr/app/projects, /aureo/...) are served as HTML."""
import functools
import http.server
import os
import ssl
import sys

CERTIFICAT = "/etc/ssl/galrotorstudio/galrotorstudio.fr.crt"
CLE = "/etc/ssl/galrotorstudio/galrotorstudio.fr.key"


class Pages(http.server.SimpleHTTPRequestHandler):
    extensions_map = dict(http.server.SimpleHTTPRequestHandler.extensions_map, **{"": "text/html", ".php": "text/html"})


def main():
    racine = os.path.join(os.path.dirname(os.path.abspath(__file__)), "www")
    serveur = http.server.ThreadingHTTPServer(("127.0.0.1", 443), functools.partial(Pages, directory=racine))
    contexte = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    contexte.load_cert_chain(CERTIFICAT, CLE)
    serveur.socket = contexte.wrap_socket(serveur.socket, server_side=True)
    print("site stand-in on https://galrotorstudio.fr (127.0.0.1:443), serving " + racine, file=sys.stderr, flush=True)
    serveur.serve_forever()


if __name__ == "__main__":
    main()
