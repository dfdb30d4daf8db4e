/*
 * Covers what the launcher does at start. It makes its first navigation in the system language or
 * the saved one, writes start-up lines to the log, caches catalogue.json and removes *.old files
 * beside the program. It also imports an older ts_data.xml only once, rotates the log past a size
 * limit and starts offline from the cached catalogue. Each test reads its results through the
 * shared Lanceur members Depart, Journal and EtatEnregistre, and some first call Lanceur.Vider.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SelviNex.Tests
{
    // Job 1 : le départ.
    public class DemarrageTests
    {
        [Fact]
        public void PremierDepart_LangueDuSysteme_JournalEtCatalogue()
        {
            // This is created before the launch so the start-up cleanup has a leftover to remove,
            // which the last wait checks.
            File.WriteAllText(Path.Combine(Lanceur.Racine, "vieux.exe.old"), "x");
            using (var l = new Lanceur())
            {
                Assert.Equal("@1 nav https://galrotorstudio.fr/" + Config.LangueSysteme() + "/ ok", l.Depart);
                Lanceur.Attendre(() => Lanceur.Journal.Contains("Profil du navigateur"), "le journal");
                Assert.Equal(Config.LangueSysteme(), (string)Lanceur.EtatEnregistre["lang"]);
                Assert.Contains("Démarrage. WebView2 ", Lanceur.Journal);
                Assert.Contains("Programme : ", Lanceur.Journal);
                Lanceur.Attendre(() => File.Exists(Path.Combine(Lanceur.Donnees, "catalogue.json")), "le catalogue gardé");
                Lanceur.Attendre(() => !File.Exists(Path.Combine(Lanceur.Racine, "vieux.exe.old")), "*.old retiré");
            }
        }

        [Fact]
        public void AncienFichier_RepriseUneSeuleFois()
        {
            string xml = Path.Combine(Lanceur.Racine, "ts_data.xml");
            // The entry with id 0 holds the language. The other entry holds a product's installed
            // version, and its demo value of 0 ends up as an empty string.
            File.WriteAllText(xml, "<games><game><id>0</id><language>1</language></game>"
                + "<game><id>AUREO</id><VersionInstalled>1.4.0</VersionInstalled><demoVersionInstalled>0</demoVersionInstalled></game></games>");
            try
            {
                using (var l = new Lanceur())
                    Assert.Equal("@1 nav https://galrotorstudio.fr/fr/ ok", l.Depart);
                Assert.Equal("fr", (string)Lanceur.EtatEnregistre["lang"]);
                Assert.Equal("1.4.0", (string)Lanceur.EtatEnregistre["produits"]["AUREO"]["version"]);
                Assert.Equal("", (string)Lanceur.EtatEnregistre["produits"]["AUREO"]["demo"]);

                // Déjà repris : un ts_data.xml changé n'est plus lu.
                File.WriteAllText(xml, "<games><game><id>AUREO</id><VersionInstalled>9.9.9</VersionInstalled></game></games>");
                // A second start with the file changed must keep 1.4.0, which shows the import is
                // recorded as done and not repeated.
                using (var l = new Lanceur(false)) { }
                Assert.Equal("1.4.0", (string)Lanceur.EtatEnregistre["produits"]["AUREO"]["version"]);
            }
            finally { File.Delete(xml); }
        }

        [Fact]
        public void Journal_PasseAuSecondFichierAuDelaDe200Ko()
        {
            Lanceur.Vider();
            string journal = Path.Combine(Lanceur.Donnees, "journal_launcher.txt");
            // 204801 bytes is one past 200 × 1024 = 204800, enough for the next start to move the
            // log aside to journal_launcher.1.txt.
            File.WriteAllText(journal, new string('x', 204801));
            using (var l = new Lanceur(false))
                Lanceur.Attendre(() => File.Exists(journal) && Lanceur.Journal.Contains("Démarrage"), "le nouveau journal");
            Assert.Equal(204801, new FileInfo(Path.Combine(Lanceur.Donnees, "journal_launcher.1.txt")).Length);
            // The fresh log holds only the start-up lines, so it stays well under 2000 bytes.
            Assert.True(new FileInfo(journal).Length < 2000);
        }

        [Fact]
        public void HorsLigne_CatalogueGarde()
        {
            Lanceur.Vider();
            File.WriteAllText(Path.Combine(Lanceur.Donnees, "catalogue.json"),
                "{\"format\":1,\"products\":[{\"id\":\"aureo\",\"title\":\"AUREO\",\"status\":\"available\",\"version\":\"1.0.0\"}]}");
            // With the site stopped, the launcher starts from the catalogue.json written above.
            Site.Arreter();
            try
            {
                using (var l = new Lanceur(false))
                {
                    // Le site revient : le lien de la page hors ligne y ramène.
                    Site.Demarrer();
                    l.Jouer("go https://galrotorstudio.fr/en/");
                    l.Attendre(x => x == "@1 nav https://galrotorstudio.fr/en/ ok");
                    // The 1.0.0 from the cached file is still in the page state after the site
                    // comes back.
                    Assert.Equal("1.0.0", (string)l.Etat()["products"]["AUREO"]["latest"]);
                }
            }
            finally { Site.Demarrer(); }
        }
    }
}
