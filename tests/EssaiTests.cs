/*
 * Checks two kinds of page messages. Perf messages add one log line per visit and report the
 * graphics card only the first time. The trial.* settings only act when the launcher runs with
 * --dev. Settings are stored in essai_lenteurs.json: turning fx off reloads the page scripts,
 * turning sharp off restarts the whole process, and trial.cache empties the WebView2 cache folder
 * and answers with trial.cacheDone.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelviNex.Tests
{
    // Jobs 11 et 12 : le journal des pages et les réglages d'essai de --dev.
    public class EssaiTests
    {
        [Fact]
        public void Perf_UneLigneParVisite_CarteGraphiqueUneFois()
        {
            using (var l = new Lanceur())
            {
                l.Poster("{\"type\":\"perf\",\"click\":40,\"fcp\":900,\"gpu\":\"Carte A\"}");
                // With click 40 and fcp 900, the line reports 40 + 900 = 940 ms from the click.
                Lanceur.Attendre(() => Lanceur.Journal.Contains("Page site /en/ : du clic à l'affichage 940 ms."), "la ligne de la visite");
                Assert.Contains("Carte graphique vue par la page : Carte A.", Lanceur.Journal);
                l.Jouer("go https://galrotorstudio.fr/fr/");
                l.Attendre(x => x.EndsWith("/fr/ ok"));
                l.Poster("{\"type\":\"perf\",\"fcp\":300,\"gpu\":\"Carte B\"}");
                // Without a click value the line counts from the start, so it shows only the fcp
                // of 300 ms.
                Lanceur.Attendre(() => Lanceur.Journal.Contains("Page site /fr/ : du départ à l'affichage 300 ms."), "la seconde visite");
                // The card is logged once per run, so Carte B from the second visit never appears.
                Assert.DoesNotContain("Carte B", Lanceur.Journal);
            }
        }

        [Fact]
        public void Dev_EffetsEtCache()
        {
            using (var l = new Lanceur("--dev"))
            {
                Assert.Equal("@1 nav https://galrotorstudio.fr/envDev/en/ ok", l.Depart);
                Assert.True((bool)l.Etat()["trial"]["fx"]);

                l.Poster("{\"type\":\"trial.set\",\"key\":\"fx\",\"on\":false}");
                // Turning fx off reloads the page, which shows as the scripts 1 suffix on the
                // navigation line.
                l.Attendre(x => x == "@1 nav https://galrotorstudio.fr/envDev/en/ ok scripts 1");
                JObject essai = JObject.Parse(File.ReadAllText(Path.Combine(Lanceur.Donnees, "essai_lenteurs.json")));
                Assert.False((bool)essai["fx"]);
                // sharp was not posted, yet it is written as true alongside fx.
                Assert.True((bool)essai["sharp"]);

                string cache = Path.Combine(Lanceur.Donnees, "EBWebView", "Default", "Cache");
                Assert.NotEmpty(Directory.GetFiles(cache));
                l.Poster("{\"type\":\"trial.cache\"}");
                Assert.True((bool)l.Message("trial.cacheDone")["ok"]);
                Assert.Empty(Directory.GetFiles(cache));
            }
        }

        [Fact]
        public void Dev_AffichageNetRelanceLeLanceur()
        {
            using (var p = new Processus("--dev"))
            {
                p.Ecrire("post {\"type\":\"trial.set\",\"key\":\"sharp\",\"on\":false}");
                // The sharp setting is not applied live: the launcher posts trial.restart and its
                // process exits within 20 seconds.
                p.Attendre(x => x.StartsWith("@1 post {\"type\":\"trial.restart\""));
                Assert.True(p.Fini(20000));
                string donnees = Path.Combine(p.Config, "Galrotor Studio Launcher");
                Assert.False((bool)JObject.Parse(File.ReadAllText(Path.Combine(donnees, "essai_lenteurs.json")))["sharp"]);
                // Le nouveau processus lit le réglage : affichage net non.
                Lanceur.Attendre(() => File.ReadAllText(Path.Combine(donnees, "journal_launcher.txt")).Contains("Démarrage en mode --dev. WebView2 120.0.2210.91 (doublure). Affichage : inconnu. Réglages : affichage net non"), "la relance");
            }
        }

        [Fact]
        public void SansDev_ReglagesIgnores()
        {
            using (var l = new Lanceur())
            {
                l.Poster("{\"type\":\"trial.set\",\"key\":\"fx\",\"on\":false}");
                l.Poster("{\"type\":\"trial.cache\"}");
                Assert.True(l.Ignore("trial.cacheDone"));
                // Without --dev, neither the settings file nor the cache folder is touched.
                Assert.False(File.Exists(Path.Combine(Lanceur.Donnees, "essai_lenteurs.json")));
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(Lanceur.Donnees, "EBWebView", "Default", "Cache")));
            }
        }
    }
}
