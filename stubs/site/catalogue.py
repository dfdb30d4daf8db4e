#!/usr/bin/env python3
"""Build step of the site stand-in: makes the product zips under www/TsDocs/files from the sources in
produits/ (and the Game stand-in's exe), then writes the catalogues www/TsDocs/BDD/launcher.json and
www/envDev/TsDocs/BDD/launcher_dev.json with their sha256. Its outputs are ignored by git."""
import hashlib
import json
import os
import shutil
import sys
import time
import zipfile

ICI = os.path.dirname(os.path.abspath(__file__))
RACINE = os.path.dirname(os.path.dirname(ICI))
FICHIERS = os.path.join(ICI, "www", "TsDocs", "files")
URL = "https://galrotorstudio.fr/TsDocs/files/"
JEU = os.path.join(RACINE, "stubs", "Game", "bin", "Debug", "net48", "Game.exe")
OUTIL = os.path.join(RACINE, "stubs", "MixamoToUE", "bin", "Debug", "net48", "MixamoToUE.exe")


def somme(fichier):
    with open(fichier, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()


def zipper(nom, entrees, dossiers=()):
    """entrees: (name in the zip, path on disk), each dated as its file; dossiers: empty folders."""
    chemin = os.path.join(FICHIERS, nom)
    with zipfile.ZipFile(chemin, "w", zipfile.ZIP_DEFLATED) as z:
        for dossier in dossiers:
            z.writestr(zipfile.ZipInfo(dossier, (2026, 1, 1, 0, 0, 0)), b"")
        for dedans, fichier in entrees:
            info = zipfile.ZipInfo(dedans, time.localtime(os.path.getmtime(fichier))[:6])
            info.compress_type = zipfile.ZIP_DEFLATED
            with open(fichier, "rb") as f:
                z.writestr(info, f.read())
    return {"url": URL + nom, "sha256": somme(chemin)}


def arbre(source, prefixe):
    """Every file under produits/source, named prefixe + its path below source."""
    base = os.path.join(ICI, "produits", source)
    for dossier, _, noms in sorted(os.walk(base)):
        for n in sorted(noms):
            f = os.path.join(dossier, n)
            yield prefixe + os.path.relpath(f, base).replace(os.sep, "/"), f


def main():
    for programme in (JEU, OUTIL):
        if not os.path.isfile(programme):
            sys.exit("catalogue.py: build the stand-ins first (" + programme + " is missing)")
    shutil.rmtree(FICHIERS, ignore_errors=True)
    os.makedirs(FICHIERS)
    complet = zipper("Vela-1.2.0.zip", [("Vela/Vela.exe", JEU)] + list(arbre("Vela", "Vela/")))
    demo = zipper("Vela-demo-0.9.0.zip", [("Vela_Demo/VelaDemo.exe", JEU)] + list(arbre("Vela_Demo", "Vela_Demo/")))
    correctifs = []
    for version in ("1.1.0", "1.2.0"):
        z = zipper("Vela-patch-%s.zip" % version, list(arbre("correctifs/" + version, "")))
        correctifs.append(dict(version=version, path="Vela", file="Vela_Patch.dll", **z))
    lanceur = zipper("SelviNex-5.3.0.zip", list(arbre("launcher", ""))
                     + [("SelviNex.exe.config", os.path.join(RACINE, "src", "App.config"))])
    mixamo = zipper("MixamoConverter-2.0.0.zip", list(arbre("mixamo_converter", "mixamo_converter/")),
                    ["mixamo_converter/IncomingFbx/", "mixamo_converter/OutgoingFbx/"])
    sdk = os.path.join(ICI, "produits", "outil", "libfbxsdk.dll")
    outil = zipper("MixamoToUE-tool.zip", [("MixamoToUE.exe", OUTIL), ("libfbxsdk.dll", sdk)])
    outil["files"] = {"MixamoToUE.exe": somme(OUTIL), "libfbxsdk.dll": somme(sdk)}
    catalogue = {
        "format": 1,
        "launcher": dict(version="5.3.0", **lanceur),
        "products": [
            {"id": "VELA", "title": "Vela", "status": "available", "folder": "Vela", "exe": "Vela.exe",
             "version": "1.2.0", "zip": complet, "clean": True, "keep": ["saves", "options.ini"],
             "patches": correctifs,
             "demo": {"folder": "Vela_Demo", "exe": "VelaDemo.exe", "version": "0.9.0", "zip": demo}},
            {"id": "MC", "title": "Mixamo Converter", "status": "available", "open": "mixamo",
             "folder": "mixamo_converter", "version": "2.0.0", "zip": mixamo, "clean": True,
             "keep": ["IncomingFbx", "OutgoingFbx"], "tool": outil},
            {"id": "ORBE", "title": "Orbe", "status": "soon", "folder": "Orbe", "exe": "Orbe.exe",
             "version": "0.1.0"},
        ],
    }
    for chemin in (os.path.join(ICI, "www", "TsDocs", "BDD", "launcher.json"),
                   os.path.join(ICI, "www", "envDev", "TsDocs", "BDD", "launcher_dev.json")):
        os.makedirs(os.path.dirname(chemin), exist_ok=True)
        with open(chemin, "w") as f:
            json.dump(catalogue, f, indent=2)


if __name__ == "__main__":
    main()
