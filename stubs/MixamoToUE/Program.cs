// Doublure de l'outil du studio MixamoToUE.exe (et de l'Autodesk FBX SDK, libfbxsdk.dll, qui ne
// peuvent pas être eus ici). Démarrée comme la vraie par MixamoOutil.ConvertirUn, avec le chemin
// d'un FBX : elle lit les réglages .h, .rot et .root de même base à côté d'elle (où le lanceur les
// copie) ou à côté du FBX, écrit <base>.UE.fbx à côté du FBX avec ses octets (elle ne convertit
// rien), dit quels réglages elle a lus et rend 0. Sans FBX, ou sans libfbxsdk.dll à côté d'elle,
// elle écrit la raison sur l'erreur standard, n'écrit aucun fichier et rend 1.
using System;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        string ici = AppDomain.CurrentDomain.BaseDirectory;
        string fbx = args.Length > 0 ? args[0] : null;
        if (fbx == null || !File.Exists(fbx)) return Echec("input file not found: " + fbx);
        if (!fbx.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase)) return Echec("not an FBX file: " + fbx);
        if (!File.Exists(Path.Combine(ici, "libfbxsdk.dll"))) return Echec("libfbxsdk.dll not found beside MixamoToUE.exe");

        string dossier = Path.GetDirectoryName(Path.GetFullPath(fbx));
        string nom = Path.GetFileNameWithoutExtension(fbx);
        foreach (string ext in new[] { ".h", ".rot", ".root" })
        {
            string lu = null;
            foreach (string d in new[] { ici, dossier })
                if (lu == null && File.Exists(Path.Combine(d, nom + ext))) lu = Path.Combine(d, nom + ext);
            Console.WriteLine(ext + ": " + (lu == null ? "none" : lu + " (" + File.ReadAllText(lu).Trim() + ")"));
        }
        string sortie = Path.Combine(dossier, nom + ".UE.fbx");
        File.WriteAllBytes(sortie, File.ReadAllBytes(fbx));
        Console.WriteLine("written " + sortie);
        return 0;
    }

    static int Echec(string raison)
    {
        Console.Error.WriteLine(raison);
        return 1;
    }
}
