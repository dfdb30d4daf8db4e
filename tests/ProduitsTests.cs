/*
 * Drives the install, play and uninstall messages for the VELA product against the stub site. Each
 * test checks the files left on disk, the state the launcher reports and the state it saves. Every
 * test starts with both product folders removed and posts JSON messages through Lanceur. For each
 * install it reads the first done or error post that Fin finds. Installer and Fin carry every
 * install request, and Etat reads the VELA entry from the launcher's current state.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelviNex.Tests
{
    // Jobs 3, 4 et 5 : installer, jouer, désinstaller les produits du catalogue du site.
    public class ProduitsTests
    {
        static string Vela { get { return Path.Combine(Lanceur.Racine, "Vela"); } }
        static string VelaDemo { get { return Path.Combine(Lanceur.Racine, "Vela_Demo"); } }

        /// <summary>
        /// xUnit builds a new instance per test, so every test starts with no Vela and no Vela_Demo
        /// folder.
        /// </summary>
        public ProduitsTests()
        {
            Installeur.SupprimerDossier(Vela);
            Installeur.SupprimerDossier(VelaDemo);
        }

        static JObject Installer(Lanceur l, string id, bool demo = false)
        {
            // The id is pasted in without escaping, and the demo flag is always sent as a JSON
            // boolean.
            l.Poster("{\"type\":\"install\",\"id\":\"" + id + "\",\"demo\":" + (demo ? "true" : "false") + "}");
            return Fin(l);
        }

        static JObject Fin(Lanceur l)
        {
            // Substring(8) drops the eight characters of "@1 post ", which leaves only the JSON
            // payload to parse.
            return JObject.Parse(l.Attendre(x => x.StartsWith("@1 post {\"type\":\"done\"") || x.StartsWith("@1 post {\"type\":\"error\"")).Substring(8));
        }

        static JObject Etat(Lanceur l) { return (JObject)l.Etat()["products"]["VELA"]; }

        [Fact]
        public void Installer_CompletEtDemo()
        {
            using (var l = new Lanceur())
            {
                Assert.Equal("done", (string)Installer(l, "VELA")["type"]);
                // Exactly one progress line reports the full game's download at 100 percent.
                Assert.Equal(1, l.Compter(x => x.Contains("\"type\":\"progress\",\"id\":\"VELA\",\"demo\":false,\"step\":\"download\",\"percent\":100")));
                Assert.Equal("done", (string)Installer(l, "VELA", true)["type"]);
                Assert.True(File.Exists(Path.Combine(Vela, "data", "niveau1.txt")));
                Assert.True(File.Exists(Path.Combine(VelaDemo, "VelaDemo.exe")));
                JObject p = Etat(l);
                Assert.Equal("1.2.0", (string)p["version"]);
                Assert.False((bool)p["update"]);
                Assert.Equal("0.9.0", (string)p["demo"]["version"]);
                Assert.Equal("1.2.0", (string)Lanceur.EtatEnregistre["produits"]["VELA"]["version"]);
            }
        }

        [Fact]
        public void Installer_CorrectifsDansLOrdre_PuisCleanGardeKeep()
        {
            // Seeds an old install by hand: version 1.0.0 in etat.json, plus a data file whose
            // text must survive the patches.
            Lanceur.Vider();
            Directory.CreateDirectory(Path.Combine(Vela, "data"));
            File.WriteAllText(Path.Combine(Vela, "data", "niveau1.txt"), "ancien");
            File.WriteAllText(Path.Combine(Lanceur.Donnees, "etat.json"), "{\"migre\":true,\"lang\":\"en\",\"produits\":{\"VELA\":{\"version\":\"1.0.0\"}}}");
            using (var l = new Lanceur(false))
            {
                // Right after start the state still says 1.0.0 with an update pending, so the
                // seeded files are what the launcher works from.
                JObject avant = Etat(l);
                Assert.Equal("1.0.0", (string)avant["version"]);
                Assert.True((bool)avant["update"]);

                // 1.1.0 puis 1.2.0, sans toucher au reste du dossier.
                Assert.Equal("done", (string)Installer(l, "VELA")["type"]);
                // The patch file holds the 1.2.0 text, so 1.2.0 was the last patch applied after
                // 1.1.0.
                Assert.Equal("correctif 1.2.0", File.ReadAllText(Path.Combine(Vela, "Vela_Patch.dll")).Trim());
                Assert.True(File.Exists(Path.Combine(Vela, "data", "niveau2.txt")));
                Assert.Equal("ancien", File.ReadAllText(Path.Combine(Vela, "data", "niveau1.txt")));
                Assert.Equal("1.2.0", (string)Etat(l)["version"]);

                // À jour : le jeu complet est reposé, le dossier vidé sauf keep.
                Directory.CreateDirectory(Path.Combine(Vela, "saves"));
                File.WriteAllText(Path.Combine(Vela, "options.ini"), "x");
                // When it is already at 1.2.0, install lays the full game down again. The patch
                // file goes and niveau1.txt gets its packaged text back, while saves and
                // options.ini, created just before, stay.
                Assert.Equal("done", (string)Installer(l, "VELA")["type"]);
                Assert.False(File.Exists(Path.Combine(Vela, "Vela_Patch.dll")));
                Assert.Equal("Niveau 1", File.ReadAllText(Path.Combine(Vela, "data", "niveau1.txt")).Trim());
                Assert.True(Directory.Exists(Path.Combine(Vela, "saves")));
                Assert.True(File.Exists(Path.Combine(Vela, "options.ini")));
            }
        }

        [Fact]
        public void Installer_Erreurs()
        {
            string zip = Path.Combine(Lanceur.Racine, "../../../../stubs/site/www/TsDocs/files/Vela-demo-0.9.0.zip");
            using (var l = new Lanceur())
            {
                // An unknown id ends with code unavailable, and so does ORBE.
                Assert.Equal("unavailable", (string)Installer(l, "INCONNU")["code"]);
                Assert.Equal("unavailable", (string)Installer(l, "ORBE")["code"]);

                l.Poster("{\"type\":\"install\",\"id\":\"VELA\"}");
                // stop is posted before the install can finish, so the result is cancelled and not
                // done.
                l.Poster("{\"type\":\"stop\"}");
                Assert.Equal("cancelled", (string)Fin(l)["code"]);

                l.Poster("{\"type\":\"install\",\"id\":\"VELA\"}");
                // The second request arrives while the first is running. It is refused with busy
                // and echoes its own demo flag, and the first one still ends done.
                l.Poster("{\"type\":\"install\",\"id\":\"VELA\",\"demo\":true}");
                JObject occupe = Fin(l);
                Assert.Equal("busy", (string)occupe["code"]);
                Assert.True((bool)occupe["demo"]);
                Assert.Equal("done", (string)Fin(l)["type"]);

                // Un zip servi qui n'est plus celui du catalogue.
                byte[] vrai = File.ReadAllBytes(zip);
                try
                {
                    // One extra zero byte makes the served file differ from its catalogue hash.
                    // finally restores the original bytes even when the assert fails.
                    File.WriteAllBytes(zip, vrai.Concat(new byte[] { 0 }).ToArray());
                    Assert.Equal("hash", (string)Installer(l, "VELA", true)["code"]);
                }
                finally { File.WriteAllBytes(zip, vrai); }
                // A failed hash check leaves no demo folder, and the demo is still not installed.
                Assert.False(Directory.Exists(VelaDemo));
                Assert.False((bool)Etat(l)["demo"]["installed"]);
            }
        }

        [Fact]
        public void Decompresser_EntreeHorsDuDossierRefusee()
        {
            // Builds a zip whose second entry points one level above the target folder.
            string dossier = Path.Combine(Path.GetTempPath(), "selvinex-zip");
            Installeur.SupprimerDossier(dossier);
            Directory.CreateDirectory(dossier);
            string zip = Path.Combine(dossier, "a.zip");
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                z.CreateEntry("dedans.txt");
                z.CreateEntry("../dehors.txt");
            }
            // The archive is refused with code hash, and nothing is written beside the zip.
            var e = Assert.Throws<ErreurInstallation>(() => Installeur.DecompresserSansDanger(zip, Path.Combine(dossier, "x")));
            Assert.Equal("hash", e.Code);
            Assert.False(File.Exists(Path.Combine(dossier, "dehors.txt")));
        }

        [Fact]
        public void Jouer_CompletDemoEtProgrammeAbsent()
        {
            using (var l = new Lanceur())
            {
                Installer(l, "VELA");
                Installer(l, "VELA", true);
                l.Poster("{\"type\":\"play\",\"id\":\"VELA\"}");
                l.Poster("{\"type\":\"play\",\"id\":\"VELA\",\"demo\":true}");
                // Waits until both product folders hold a lancements.txt. The full game's file
                // holds its own folder path.
                Lanceur.Attendre(() => File.Exists(Path.Combine(Vela, "lancements.txt")) && File.Exists(Path.Combine(VelaDemo, "lancements.txt")), "les deux programmes lancés");
                Assert.Equal(Vela, File.ReadAllText(Path.Combine(Vela, "lancements.txt")).Trim());

                // Once the program file is gone, the next play answers an error with code missing.
                File.Delete(Path.Combine(Vela, "Vela.exe"));
                l.Poster("{\"type\":\"play\",\"id\":\"VELA\"}");
                Assert.Equal("missing", (string)l.Message("error")["code"]);
            }
        }

        [Fact]
        public void Desinstaller_ConfirmeGardeKeepEtDemoSeule()
        {
            using (var l = new Lanceur())
            {
                Installer(l, "VELA");
                Installer(l, "VELA", true);
                Directory.CreateDirectory(Path.Combine(Vela, "saves"));
                l.Poster("{\"type\":\"uninstall\",\"id\":\"VELA\"}");
                // Answering No to the confirmation changes nothing: no done message follows and
                // the program is still there.
                l.Cliquer("No");
                Assert.True(l.Ignore("done"));
                Assert.True(File.Exists(Path.Combine(Vela, "Vela.exe")));

                l.Poster("{\"type\":\"uninstall\",\"id\":\"VELA\"}");
                l.Cliquer("Yes");
                Assert.Equal("uninstall", (string)l.Message("done")["action"]);
                // After Yes only the saves folder remains in Vela and the saved version is
                // emptied. The demo is left alone.
                Assert.Equal(new[] { "saves" }, Directory.GetFileSystemEntries(Vela).Select(Path.GetFileName));
                Assert.Equal("", (string)Lanceur.EtatEnregistre["produits"]["VELA"]["version"]);
                Assert.True(Directory.Exists(VelaDemo));

                // The demo is removed on its own, and its saved entry is emptied as well.
                l.Poster("{\"type\":\"uninstall\",\"id\":\"VELA\",\"demo\":true}");
                l.Cliquer("Yes");
                Assert.True((bool)l.Message("done")["demo"]);
                Assert.False(Directory.Exists(VelaDemo));
                Assert.Equal("", (string)Lanceur.EtatEnregistre["produits"]["VELA"]["demo"]);
            }
        }
    }
}
