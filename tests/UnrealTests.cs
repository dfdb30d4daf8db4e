/*
 * Tests sending converted animations to stub editors from the converter page. It covers finding
 * editors, checking a project's skeletons and meshes, sending with and without retargeting, the
 * refusals, and preparing or unpreparing a project file. Ouvrir puts fake FBX files in the
 * converter's output folder and opens the page. Chercher must run before the other helpers,
 * because it fills each Editeur's Id from ue.find, and a Verifier check must come before a send,
 * as Envoyer_Refus shows. The stub editor's Assets are read back to see what a send created.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelviNex.Tests
{
    // Job 14 : Unreal depuis la page Mixamo, avec la doublure de l'éditeur.
    public class UnrealTests
    {
        const string PageMixamo = "https://galrotorstudio.fr/en/app/mixamo-converter";
        /// <summary>
        /// Output folder of the converter; the names a send refers to are looked for here.
        /// </summary>
        static string Sortie { get { return Path.Combine(Lanceur.Racine, "mixamo_converter", "OutgoingFbx"); } }

        static Lanceur Ouvrir(params string[] convertis)
        {
            var l = new Lanceur();
            Directory.CreateDirectory(Sortie);
            // Each file holds only a short marker line with its own name.
            foreach (string c in convertis) File.WriteAllText(Path.Combine(Sortie, c), "; FBX " + c);
            l.Jouer("go " + PageMixamo);
            l.Attendre(x => x == "@1 nav " + PageMixamo + " ok");
            return l;
        }

        /// <summary>ue.find, et l'identifiant de chaque éditeur donné.</summary>
        static JArray Chercher(Lanceur l, params Editeur[] eds)
        {
            var liste = (JArray)l.Reponse("{\"type\":\"ue.find\"}", "ue.editors")["list"];
            foreach (Editeur e in eds)
                e.Id = (string)liste.Single(x => (string)x["project"] == Path.GetFileNameWithoutExtension(e.Uproject))["id"];
            return liste;
        }

        static JObject Verifier(Lanceur l, string id)
        {
            return l.Reponse("{\"type\":\"ue.check\",\"editor\":\"" + id + "\"}", "ue.project");
        }

        /// <summary>Le message ue.send, avec la racine en mouvement.</summary>
        static string Envoi(Editeur e, string squelette, string dossier, string cible, params string[] noms)
        {
            // root is always true here. target is added only when a retarget target is given, and
            // null means none.
            var m = new JObject
            {
                ["type"] = "ue.send", ["editor"] = e.Id, ["skeleton"] = squelette, ["folder"] = dossier,
                ["root"] = true, ["names"] = new JArray(noms),
            };
            if (cible != null) m["target"] = cible;
            return m.ToString(Newtonsoft.Json.Formatting.None);
        }

        static JObject Envoyer(Lanceur l, Editeur e, string squelette, string dossier, string cible, params string[] noms)
        {
            return l.Reponse(Envoi(e, squelette, dossier, cible, noms), "ue.done");
        }

        [Fact]
        public void Editeurs_TrouvesEtVerifies()
        {
            using (var a = new Editeur("Demo"))
            using (var vieux = new Editeur("Vieux", "4.25.4-0+++UE4+Release-4.25"))
            using (var l = Ouvrir())
            {
                JArray liste = Chercher(l, a, vieux);
                Assert.True((bool)liste.Single(x => (string)x["id"] == a.Id)["retarget"]);
                // Nothing has been sent yet, so no editor is marked last and the saved skeleton
                // choice is empty.
                Assert.False((bool)liste.Single(x => (string)x["id"] == a.Id)["last"]);

                JObject p = Verifier(l, a.Id);
                Assert.True((bool)p["ok"]);
                // The skeleton without a mesh is listed first in skeletons, and meshes[0] pairs
                // the Manny mesh with its skeleton.
                Assert.Equal(new[] { Editeur.SansMaillage, Editeur.Squelette }, p["skeletons"].Select(x => (string)x));
                Assert.Equal(new[] { Editeur.Manny, Editeur.Squelette }, p["meshes"][0].Select(x => (string)x));
                Assert.Equal("", (string)p["prefs"]["skeleton"]);

                Assert.Equal("old", (string)Verifier(l, vieux.Id)["code"]);
                Assert.Equal("gone", (string)Verifier(l, "inconnu")["code"]);
            }
        }

        [Fact]
        public void Envoyer_AnimationsAvecReciblage()
        {
            using (var a = new Editeur("Demo"))
            using (var l = Ouvrir("Walk.UE.fbx", "Run.UE.fbx"))
            {
                Chercher(l, a);
                Verifier(l, a.Id);
                int depuis = l.Marque();
                l.Poster(Envoi(a, Editeur.Squelette, "/Game/Anims", Editeur.Quinn, "Walk.UE.fbx", "Absent.UE.fbx", "Run.UE.fbx"));
                // This check is posted while the send is running, so it is answered with ue.busy.
                l.Poster("{\"type\":\"ue.check\",\"editor\":\"" + a.Id + "\"}");
                l.Message("ue.busy", 15000, depuis);
                Assert.Equal(1, (int)l.Message("ue.file", 15000, depuis)["retargeted"]);
                JObject fin = l.Message("ue.done", 15000, depuis);
                Assert.True((bool)fin["ok"]);
                // The missing file is reported first, then the others in the order sent.
                Assert.Equal(new[] { "Absent.UE.fbx", "Walk.UE.fbx", "Run.UE.fbx" }, fin["results"].Select(x => (string)x["name"]));
                Assert.Equal("missing", (string)fin["results"][0]["code"]);
                Assert.True((bool)fin["results"][1]["ok"]);
                Assert.Equal("", (string)fin["results"][2]["rtError"]);

                JObject assets = a.Assets;
                // Dots in the file name become underscores in the asset name. The retargeted copy
                // adds _SKM_Quinn, and the retargeter asset sits in Unreal.DossierReciblage.
                Assert.True((bool)assets["/Game/Anims/Walk_UE.Walk_UE"]["root"]);
                Assert.Equal(Path.Combine(Sortie, "Walk.UE.fbx"), (string)assets["/Game/Anims/Walk_UE.Walk_UE"]["source"]);
                Assert.NotNull(assets["/Game/Anims/Run_UE_SKM_Quinn.Run_UE_SKM_Quinn"]);
                Assert.Equal("IKRetargeter", (string)assets[Unreal.DossierReciblage + "/RTG_SKM_Manny_SKM_Quinn.RTG_SKM_Manny_SKM_Quinn"]["class"]);

                // Les choix reviennent au prochain ue.check, et l'éditeur est le dernier servi.
                JObject prefs = (JObject)Verifier(l, a.Id)["prefs"];
                Assert.Equal("/Game/Anims", (string)prefs["folder"]);
                Assert.Equal(Editeur.Quinn, (string)prefs["target"]);
                Assert.True((bool)Chercher(l, a)[0]["last"]);
                Assert.Equal(3, ((JArray)Lanceur.EtatEnregistre["ueJournal"][0]["files"]).Count);
            }
        }

        [Fact]
        public void Envoyer_Refus()
        {
            using (var a = new Editeur("Demo"))
            using (var ancien = new Editeur("Cinq", "5.3.2-0+++UE5+Release-5.3"))
            using (var l = Ouvrir("Walk.UE.fbx"))
            {
                // Plants an existing Walk_UE animation imported from another source, so that the
                // final plain send hits exists.
                File.WriteAllText(Path.Combine(a.Dossier, "assets.json"), a.Assets.Also("/Game/Anims/Walk_UE.Walk_UE",
                    new JObject { ["class"] = "AnimSequence", ["source"] = "/ailleurs/Walk.fbx" }).ToString());
                Chercher(l, a, ancien);
                // A send made before any ue.check on this editor is refused as invalid.
                Assert.Equal("invalid", (string)Envoyer(l, a, Editeur.Squelette, "/Game/Anims", null, "Walk.UE.fbx")["code"]);
                Verifier(l, a.Id);
                // An unknown skeleton, and then a folder name with a space, are refused as invalid
                // too.
                Assert.Equal("invalid", (string)Envoyer(l, a, "/Game/Pas/La.La", "/Game/Anims", null, "Walk.UE.fbx")["code"]);
                Assert.Equal("invalid", (string)Envoyer(l, a, Editeur.Squelette, "/Game/My Anims", null, "Walk.UE.fbx")["code"]);
                // The skeleton without a mesh cannot be the source of a retarget, so the send
                // fails with nosource.
                Assert.Equal("nosource", (string)Envoyer(l, a, Editeur.SansMaillage, "/Game/Anims", Editeur.Quinn, "Walk.UE.fbx")["code"]);
                Assert.Equal("exists", (string)Envoyer(l, a, Editeur.Squelette, "/Game/Anims", null, "Walk.UE.fbx")["results"][0]["code"]);

                // Sous 5.4, la cible est laissée et l'envoi se fait sans reciblage.
                Verifier(l, ancien.Id);
                // On the 5.3 editor the Quinn target is dropped: the send succeeds and no
                // retargeted asset appears.
                JObject fin = Envoyer(l, ancien, Editeur.Squelette, "/Game/Anims", Editeur.Quinn, "Walk.UE.fbx");
                Assert.True((bool)fin["results"][0]["ok"]);
                Assert.Null(ancien.Assets["/Game/Anims/Walk_UE_SKM_Quinn.Walk_UE_SKM_Quinn"]);
            }
        }

        [Fact]
        public void Preparer_PuisAnnuler()
        {
            string uproject = Editeur.Projet("Prepare");
            string ini = Path.Combine(Path.GetDirectoryName(uproject), "Config", "DefaultEngine.ini");
            using (var l = Ouvrir())
            {
                int depuis = l.Marque();
                l.Poster("{\"type\":\"ue.prepare\"}");
                l.ChoisirFichiers("Open", uproject);
                // Preparing adds the Python plugin to the project file, turns on remote execution
                // in DefaultEngine.ini, keeps exactly one backup and marks the project allowed.
                Assert.Equal("ok", (string)l.Message("ue.prepared", 15000, depuis)["state"]);
                Assert.Contains("PythonScriptPlugin", File.ReadAllText(uproject));
                Assert.Contains("bRemoteExecution=True", File.ReadAllText(ini));
                Assert.Single(Directory.GetFiles(Path.GetDirectoryName(uproject), "Prepare.uproject.*.bak"));
                Assert.True(Unreal.Autorise(uproject));

                depuis = l.Marque();
                l.Poster("{\"type\":\"ue.prepare\"}");
                l.ChoisirFichiers("Open", uproject);
                // A second prepare finds the work done and reports already. Unprepare then removes
                // the plugin and deletes the ini, and a second unprepare reports none.
                Assert.Equal("already", (string)l.Message("ue.prepared", 15000, depuis)["state"]);

                depuis = l.Marque();
                l.Poster("{\"type\":\"ue.unprepare\"}");
                l.ChoisirFichiers("Open", uproject);
                Assert.Equal("ok", (string)l.Message("ue.unprepared", 15000, depuis)["state"]);
                Assert.DoesNotContain("PythonScriptPlugin", File.ReadAllText(uproject));
                Assert.False(File.Exists(ini));

                depuis = l.Marque();
                l.Poster("{\"type\":\"ue.unprepare\"}");
                l.ChoisirFichiers("Open", uproject);
                Assert.Equal("none", (string)l.Message("ue.unprepared", 15000, depuis)["state"]);

                // A project file that is not JSON makes prepare report unreadable.
                File.WriteAllText(uproject, "{ pas du json");
                depuis = l.Marque();
                l.Poster("{\"type\":\"ue.prepare\"}");
                l.ChoisirFichiers("Open", uproject);
                Assert.Equal("unreadable", (string)l.Message("ue.prepared", 15000, depuis)["state"]);

                // This ue.allow with index 3 gets no ue.allowing reply.
                l.Poster("{\"type\":\"ue.allow\",\"index\":3}");
                Assert.True(l.Ignore("ue.allowing"));
            }
        }
    }

    /// <summary>
    /// Lets a JObject be changed and passed on in one expression.
    /// </summary>
    static class JObjectEtendu
    {
        /// <summary>
        /// Sets the key on the same object and returns it without a copy, so the caller's object is
        /// changed.
        /// </summary>
        public static JObject Also(this JObject o, string cle, JToken valeur) { o[cle] = valeur; return o; }
    }
}
