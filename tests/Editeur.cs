/*
 * Builds a throwaway .uproject project in the temp folder, with an assets.json that describes two
 * skeletons and two skeletal meshes. It then runs an editor program on that project under mono and
 * waits for its first output line. Projet alone gives the project with no process. Assets rereads
 * assets.json from disk on every access, and Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;

namespace SelviNex.Tests
{
    /// <summary>Un projet Unreal fait pour un test, et la doublure de l'éditeur ouverte dessus.</summary>
    public sealed class Editeur : IDisposable
    {
        public readonly string Uproject;
        public string Dossier { get { return Path.GetDirectoryName(Uproject); } }
        public string Id;
        readonly Process p;

        public const string Squelette = "/Game/Mannequin/SK_Mannequin.SK_Mannequin";
        public const string Manny = "/Game/Mannequin/SKM_Manny.SKM_Manny";
        public const string Quinn = "/Game/Mannequin/SKM_Quinn.SKM_Quinn";
        public const string SansMaillage = "/Game/Autre/SK_Autre.SK_Autre";

        /// <summary>Le projet seul, sans éditeur ouvert.</summary>
        public static string Projet(string nom)
        {
            string dossier = Path.Combine(Path.GetTempPath(), "selvinex-ue", nom);
            // Any previous project of the same name is deleted first, so every test starts from
            // the same files.
            Installeur.SupprimerDossier(dossier);
            Directory.CreateDirectory(dossier);
            string uproject = Path.Combine(dossier, nom + ".uproject");
            File.WriteAllText(uproject, "{\n\t\"FileVersion\": 3,\n\t\"Plugins\": []\n}");
            // Manny and Quinn both point to Squelette, while SansMaillage is a skeleton that no
            // mesh uses.
            File.WriteAllText(Path.Combine(dossier, "assets.json"), new JObject
            {
                [Squelette] = new JObject { ["class"] = "Skeleton" },
                [SansMaillage] = new JObject { ["class"] = "Skeleton" },
                [Manny] = new JObject { ["class"] = "SkeletalMesh", ["skeleton"] = Squelette },
                [Quinn] = new JObject { ["class"] = "SkeletalMesh", ["skeleton"] = Squelette },
            }.ToString());
            return uproject;
        }

        public Editeur(string nom, string version = null)
        {
            Uproject = Projet(nom);
            string exe = Path.GetFullPath(Path.Combine(Lanceur.Racine, "../../../../stubs/UnrealEditor/bin/Debug/net48/UnrealEditor.exe"));
            // The optional version goes as a third argument, after the quoted program path and
            // project path.
            p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + Uproject + "\"" + (version != null ? " " + version : ""))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Prête quand elle a écrit sa première ligne, une fois sur le groupe.
            var prete = new System.Threading.ManualResetEvent(false);
            p.OutputDataReceived += delegate { prete.Set(); };
            p.BeginOutputReadLine();
            // The wait gives up after 15 seconds without throwing, so the constructor returns even
            // if the process prints nothing.
            prete.WaitOne(15000);
        }

        public JObject Assets { get { return JObject.Parse(File.ReadAllText(Path.Combine(Dossier, "assets.json"))); } }

        public void Dispose()
        {
            // Errors, such as those from a process that has already exited, are swallowed so
            // Dispose never throws.
            try { p.Kill(); p.WaitForExit(5000); } catch { }
        }
    }
}
