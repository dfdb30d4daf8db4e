/*
 * Drives the launcher's converter page for MC. This covers installing it, checking and repairing
 * the local tool, and importing FBX files into IncomingFbx. It also covers per-file root settings,
 * moving, deleting, converting into OutgoingFbx, saving results and mannequins, and limiting the
 * mc.* messages to their own page. Ouvrir gives a launcher with MC installed and the page open
 * after a successful repair, while Reparation and Liste wrap the message round trips. All folders
 * are built from Lanceur.Racine and Lanceur.Config.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelviNex.Tests
{
    // Job 13 : la page du convertisseur Mixamo, avec l'outil MixamoToUE (sa doublure).
    public class MixamoTests
    {
        const string Page = "https://galrotorstudio.fr/en/app/mixamo-converter";
        static string Dossier { get { return Path.Combine(Lanceur.Racine, "mixamo_converter"); } }
        static string Entree { get { return Path.Combine(Dossier, "IncomingFbx"); } }
        static string Sortie { get { return Path.Combine(Dossier, "OutgoingFbx"); } }
        static string Outil { get { return Path.Combine(Lanceur.Config, "local", "Galrotor Studio Launcher", "outils", "mixamo"); } }
        /// <summary>
        /// This is the folder of files the test site serves; one test alters the tool zip here to
        /// break its hash.
        /// </summary>
        static string Fichiers { get { return Path.Combine(Lanceur.Racine, "../../../../stubs/site/www/TsDocs/files"); } }

        static string Fbx(string nom, string contenu = "; FBX")
        {
            // All test FBX files share one temp folder, so a later call with the same name
            // overwrites the earlier file.
            string d = Path.Combine(Path.GetTempPath(), "selvinex-fbx");
            Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(d, nom), contenu);
            return Path.Combine(d, nom);
        }

        /// <summary>MC installé, la page Mixamo ouverte et saluée, l'outil réparé.</summary>
        static Lanceur Ouvrir()
        {
            var l = new Lanceur();
            l.Poster("{\"type\":\"install\",\"id\":\"MC\"}");
            l.Message("done");
            l.Jouer("go " + Page);
            l.Attendre(x => x == "@1 nav " + Page + " ok");
            // Marque is taken after the navigation, so Reparation only matches mc.tool lines that
            // come after this hello.
            Assert.Equal("repaired", Reparation(l, l.Marque()));
            return l;
        }

        /// <summary>Poste mc.hello et rend l'issue de la vérification de l'outil (sans ses étapes).</summary>
        static string Reparation(Lanceur l, int depuis)
        {
            l.Poster("{\"type\":\"mc.hello\"}");
            // Progress messages carry percent and the final mc.tool line does not, so only the
            // final one is waited for.
            string x = l.Attendre(m => m.StartsWith("@1 post {\"type\":\"mc.tool\"") && !m.Contains("\"percent\""), 15000, depuis);
            // Substring(8) drops the eight characters of "@1 post ", which leaves the posted JSON.
            return (string)JObject.Parse(x.Substring(8))["state"];
        }

        static JObject Liste(Lanceur l) { return (JObject)l.Reponse("{\"type\":\"mc.list\"}", "mc.list")["data"]; }

        /// <summary>La liste, redemandée jusqu'à ce qu'elle montre ce qu'un geste encore en cours fera.</summary>
        static JObject Liste(Lanceur l, System.Func<JObject, bool> condition)
        {
            JObject d = null;
            // d is assigned inside the lambda, so the list returned is the one that met the
            // condition.
            Lanceur.Attendre(() => condition(d = Liste(l)), "la liste attendue");
            return d;
        }

        [Fact]
        public void Bonjour_EtatListeEtOutilRepare()
        {
            using (var l = new Lanceur())
            {
                l.Poster("{\"type\":\"install\",\"id\":\"MC\"}");
                l.Message("done");
                l.Poster("{\"type\":\"play\",\"id\":\"MC\"}");
                l.Attendre(x => x == "@1 nav " + Page + " ok");
                // The mark is set after play, so the mc.state and mc.list checks below only look
                // at answers to this hello.
                int depuis = l.Marque();
                Assert.Equal("repaired", Reparation(l, depuis));
                Assert.True((bool)l.Message("mc.state", 15000, depuis)["installed"]);
                Assert.Empty((JArray)l.Message("mc.list", 15000, depuis)["data"]["incoming"]);
                Assert.True(File.Exists(Path.Combine(Outil, "MixamoToUE.exe")));
                // Intact : rien de plus.
                Assert.True(l.Ignore("mc.tool"));
                l.Poster("{\"type\":\"mc.hello\"}");
                Assert.True(l.Ignore("mc.tool"));

                // Un outil abîmé et un zip servi qui n'est plus celui du catalogue.
                File.WriteAllText(Path.Combine(Outil, "libfbxsdk.dll"), "abîmé");
                string zip = Path.Combine(Fichiers, "MixamoToUE-tool.zip");
                byte[] vrai = File.ReadAllBytes(zip);
                try
                {
                    // The damaged dll forces a repair, and the extra byte makes the served zip
                    // differ from the catalogue, so the repair reports failed.
                    File.WriteAllBytes(zip, vrai.Concat(new byte[] { 0 }).ToArray());
                    Assert.Equal("failed", Reparation(l, l.Marque()));
                }
                finally { File.WriteAllBytes(zip, vrai); }
            }
        }
    
        [Fact]
        public void Outil_SansAdresseDansLeCatalogue_Indisponible()
        {
            Lanceur.Vider();
            Directory.CreateDirectory(Entree);
            // The saved state sets migre and MC at 2.0.0, and the cached catalogue gives MC an
            // empty tool entry with no address.
            File.WriteAllText(Path.Combine(Lanceur.Donnees, "etat.json"), "{\"migre\":true,\"lang\":\"en\",\"produits\":{\"MC\":{\"version\":\"2.0.0\"}}}");
            File.WriteAllText(Path.Combine(Lanceur.Donnees, "catalogue.json"), "{\"format\":1,\"products\":[{\"id\":\"MC\",\"status\":\"available\",\"open\":\"mixamo\",\"folder\":\"mixamo_converter\",\"version\":\"2.0.0\",\"tool\":{}}]}");
            Site.Arreter();
            try
            {
                using (var l = new Lanceur(false))
                {
                    Site.Demarrer();
                    l.Jouer("go " + Page);
                    l.Attendre(x => x == "@1 nav " + Page + " ok");
                    // With no address to fetch the tool from, the tool is reported unavailable
                    // rather than failed.
                    Assert.Equal("unavailable", Reparation(l, l.Marque()));
                }
            }
            finally { Site.Demarrer(); }
        }

        [Fact]
        public void Depart_RangeAncienProgrammeEtOutilEgare()
        {
            Lanceur.Vider();
            Directory.CreateDirectory(Entree);
            // An old program sits in the product folder and tool files sit in IncomingFbx. At
            // start, the program must move to _ancien and the tool files to the tool folder.
            File.WriteAllText(Path.Combine(Dossier, "Mixamo_Converter.exe"), "ancien");
            File.Copy(Path.Combine(Lanceur.Racine, "../../../../stubs/MixamoToUE/bin/Debug/net48/MixamoToUE.exe"), Path.Combine(Entree, "MixamoToUE.exe"));
            File.Copy(Path.Combine(Lanceur.Racine, "../../../../stubs/site/produits/outil/libfbxsdk.dll"), Path.Combine(Entree, "libfbxsdk.dll"));
            using (var l = new Lanceur(false))
            {
                Lanceur.Attendre(() => File.Exists(Path.Combine(Dossier, "_ancien", "Mixamo_Converter.exe")), "l'ancien programme rangé");
                Lanceur.Attendre(() => File.Exists(Path.Combine(Outil, "libfbxsdk.dll")) && !File.Exists(Path.Combine(Entree, "libfbxsdk.dll")), "l'outil rangé");
                Assert.False(File.Exists(Path.Combine(Entree, "MixamoToUE.exe")));
                Assert.False(File.Exists(Path.Combine(Dossier, "Mixamo_Converter.exe")));
            }
        }

        [Fact]
        public void Importer_ParBoiteEtParDepot()
        {
            string walk = Fbx("walk.fbx"), run = Fbx("run.fbx"), texte = Fbx("notes.txt");
            using (var l = Ouvrir())
            {
                l.Poster("{\"type\":\"mc.import\"}");
                l.ChoisirFichiers("Open", walk, run);
                JObject importe = l.Message("mc.imported");
                Assert.Equal(2, (int)importe["ok"]);
                // The folder of the chosen files is kept in the saved state as mcImport.
                Assert.Equal(Path.GetDirectoryName(walk), (string)Lanceur.EtatEnregistre["mcImport"]);

                // The drop sends walk.fbx again along with a text file and a dll: only the FBX is
                // taken, and the other two are skipped.
                l.Jouer("drop [\"" + walk + "\",\"" + texte + "\",\"" + Fbx("libfbxsdk.dll") + "\"] {\"type\":\"mc.drop\"}");
                importe = l.Message("mc.imported");
                Assert.Equal(1, (int)importe["ok"]);
                Assert.Equal(2, (int)importe["skipped"]);
                // The second walk.fbx does not overwrite the first; it becomes walk (2).fbx, and
                // the list comes back in this name order.
                Assert.Equal(new[] { "run.fbx", "walk (2).fbx", "walk.fbx" }, Liste(l)["incoming"].Select(x => (string)x));
            }
        }

        [Fact]
        public void Fichiers_RacineDeplacerSupprimer()
        {
            using (var l = Ouvrir())
            {
                l.Jouer("drop [\"" + Fbx("a.fbx") + "\",\"" + Fbx("b.fbx") + "\"] {\"type\":\"mc.drop\"}");
                l.Message("mc.imported");
                // Each value gets its own file beside a.fbx, with r in a.rot and h in a.h.
                // mc.root.get returns the all value.
                l.Poster("{\"type\":\"mc.root.set\",\"name\":\"a.fbx\",\"h\":\"1.5\",\"r\":\"0 90 0\",\"all\":\"1.5 0 90 0\"}");
                // Liste polls because mc.root.set has no answer of its own.
                Liste(l, d => d["rootModified"].Any());
                Assert.Equal("0 90 0", File.ReadAllText(Path.Combine(Entree, "a.rot")));
                Assert.Equal("1.5 0 90 0", (string)l.Reponse("{\"type\":\"mc.root.get\",\"name\":\"a.fbx\"}", "mc.root")["content"]);
                // Autre chose que des nombres : refusé.
                l.Poster("{\"type\":\"mc.root.set\",\"name\":\"a.fbx\",\"all\":\"rm -rf\"}");
                // The refused value leaves the earlier content in place.
                Assert.Equal("1.5 0 90 0", (string)l.Reponse("{\"type\":\"mc.root.get\",\"name\":\"a.fbx\"}", "mc.root")["content"]);
                // Sans rien : les trois fichiers retirés.
                l.Poster("{\"type\":\"mc.root.set\",\"name\":\"a.fbx\"}");
                Liste(l, d => !d["rootModified"].Any());
                // Once the files are gone, content comes back as a JSON null.
                Assert.Equal(JTokenType.Null, l.Reponse("{\"type\":\"mc.root.get\",\"name\":\"a.fbx\"}", "mc.root")["content"].Type);
                Assert.False(File.Exists(Path.Combine(Entree, "a.h")));

                l.Poster("{\"type\":\"mc.move\",\"name\":\"b.fbx\"}");
                // Moving b.fbx leaves only a.fbx incoming and puts b.fbx's contents unchanged in
                // OutgoingFbx.
                Assert.Equal(new[] { "a.fbx" }, Liste(l, d => d["outgoing"].Any())["incoming"].Select(x => (string)x));
                Assert.Equal("; FBX", File.ReadAllText(Path.Combine(Sortie, "b.fbx")));
                l.Poster("{\"type\":\"mc.root.set\",\"name\":\"a.fbx\",\"h\":\"1\",\"all\":\"1\"}");
                Liste(l, d => d["rootModified"].Any());
                l.Poster("{\"type\":\"mc.delete\",\"name\":\"a.fbx\"}");
                l.Poster("{\"type\":\"mc.delete\",\"name\":\"b.fbx\",\"out\":true}");
                // Both deletes are posted back to back and the list is polled until both folders
                // are empty. IncomingFbx must then hold no file at all, so a.fbx's root files went
                // with it.
                Liste(l, d => !d["incoming"].Any() && !d["outgoing"].Any());
                Assert.Empty(Directory.GetFiles(Entree));

                // Explorateur returns the explorer command line the post produced; folder out
                // opens OutgoingFbx.
                Assert.Equal("explorer.exe " + Sortie, Lanceur.Explorateur(() => l.Poster("{\"type\":\"mc.open\",\"folder\":\"out\"}")));
            }
        }

        [Fact]
        public void Convertir_UnParUnAvecSuffixe()
        {
            using (var l = Ouvrir())
            {
                // Walk Fast.fbx converts to WalkFast, a name the second dropped file already
                // holds.
                l.Jouer("drop [\"" + Fbx("Walk Fast.fbx", "marche") + "\",\"" + Fbx("WalkFast.fbx") + "\",\"" + Fbx("Run Slow.fbx", "course") + "\"] {\"type\":\"mc.drop\"}");
                l.Message("mc.imported");
                l.Poster("{\"type\":\"mc.root.set\",\"name\":\"Run Slow.fbx\",\"h\":\"2\",\"all\":\"2\"}");
                Liste(l, d => d["rootModified"].Any());
                int depuis = l.Marque();
                // The suffix ../x is not used: Run Slow still ends up as RunSlow.UE.fbx.
                l.Poster("{\"type\":\"mc.convert\",\"files\":[\"Walk Fast.fbx\",\"Run Slow.fbx\"],\"suffix\":\"../x\"}");
                l.Poster("{\"type\":\"mc.convert\",\"files\":[\"WalkFast.fbx\"]}");
                // A second convert is posted while the first runs, and the state reports busy.
                Assert.True((bool)l.Message("mc.state", 15000, depuis)["busy"]);

                // "WalkFast.fbx" est déjà pris : le premier échoue avec son message, le suivant passe.
                JObject premier = l.Message("mc.file");
                Assert.False((bool)premier["ok"]);
                Assert.Contains("already named WalkFast.fbx", (string)premier["error"]);
                JObject second = l.Message("mc.file");
                Assert.True((bool)second["ok"]);
                // A file that succeeds can still carry a note in error, here naming the RunSlow.h
                // root file.
                Assert.Contains("RunSlow.h", (string)second["error"]);
                // The first job's two files give two results.
                Assert.Equal(2, ((JArray)l.Message("mc.done")["results"]).Count);
                Assert.Equal("course", File.ReadAllText(Path.Combine(Sortie, "RunSlow.UE.fbx")));
                Assert.True(File.Exists(Path.Combine(Entree, "RunSlow.h")));

                l.Poster("{\"type\":\"mc.convert\",\"files\":[\"WalkFast.fbx\"],\"suffix\":\"_ue5\"}");
                Assert.True((bool)l.Message("mc.done")["results"][0]["ok"]);
                // An explicit suffix takes the place of .UE.
                Assert.True(File.Exists(Path.Combine(Sortie, "WalkFast_ue5.fbx")));
            }
        }

        [Fact]
        public void Enregistrer_ConvertisEtMannequins()
        {
            string export = Path.Combine(Path.GetTempPath(), "selvinex-export");
            // The export folder is recreated empty so the counts below are exact.
            Installeur.SupprimerDossier(export);
            Directory.CreateDirectory(export);
            using (var l = Ouvrir())
            {
                l.Jouer("drop [\"" + Fbx("a.fbx") + "\",\"" + Fbx("b.fbx") + "\"] {\"type\":\"mc.drop\"}");
                l.Message("mc.imported");
                l.Poster("{\"type\":\"mc.convert\",\"files\":[\"a.fbx\",\"b.fbx\"]}");
                l.Message("mc.done");

                // names picks which converted files to save; without names both are saved, hence
                // the count of 2.
                l.Poster("{\"type\":\"mc.save\",\"names\":[\"a.UE.fbx\"]}");
                l.ChoisirDossier(export);
                JObject enregistre = l.Message("mc.saved");
                Assert.Equal(1, (int)enregistre["count"]);
                // folder reports only the last part of the chosen path.
                Assert.Equal("selvinex-export", (string)enregistre["folder"]);
                l.Poster("{\"type\":\"mc.save\"}");
                l.ChoisirDossier(export);
                Assert.Equal(2, (int)l.Message("mc.saved")["count"]);

                // An unknown mannequin key is answered with state missing.
                Assert.Equal("missing", (string)l.Reponse("{\"type\":\"mc.mannequin\",\"key\":\"inconnu\"}", "mc.mannequinSaved")["state"]);
                l.Poster("{\"type\":\"mc.mannequin\",\"key\":\"ue4\",\"simple\":true}");
                string cible = Path.Combine(export, "UE4_Mannequin_Simple.fbx");
                l.ChoisirFichiers("Save", cible);
                Assert.True((bool)l.Message("mc.mannequinSaved")["ok"]);
                Assert.Contains("UE4_Mannequin_Simple (doublure)", File.ReadAllText(cible));
                // mannequinShow opens Explorer with the saved file selected.
                Assert.Equal("explorer.exe /select," + cible, Lanceur.Explorateur(() => l.Poster("{\"type\":\"mc.mannequinShow\"}")));
            }
        }

        [Fact]
        public void MessagesMixamo_SeulementDeSaPage()
        {
            using (var l = Ouvrir())
            {
                l.Jouer("go https://galrotorstudio.fr/en/app/projects");
                l.Attendre(x => x.EndsWith("/en/app/projects ok"));
                // Once the page has left the converter, mc.* messages get no answer.
                l.Poster("{\"type\":\"mc.root.get\",\"name\":\"a.fbx\"}");
                Assert.True(l.Ignore("mc.root"));
            }
        }
    }
}
