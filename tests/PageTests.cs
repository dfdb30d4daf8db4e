/*
 * Checks how the launcher serves its page. It answers hello with the state, obeys window commands
 * from the page and shows an offline page when the site cannot be reached. It also decides which
 * addresses each web view may open, opens separate windows for the second view's pages with their
 * permission rules, and ignores messages sent from the wrong page. Jouer sends events to a view,
 * where @1 is the site view and higher numbers are later views. Results come back as lines read
 * with Attendre, Ignore and Compter.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelviNex.Tests
{
    // Jobs 2, 7, 8 et 9 : l'état pour la page, la fenêtre, les adresses et AUREO.
    public class PageTests
    {
        [Fact]
        public void Hello_RepondParState()
        {
            using (var l = new Lanceur())
            {
                JObject etat = l.Reponse("{\"type\":\"hello\",\"dl\":true}", "state");
                Assert.Equal("5.2.0", (string)etat["version"]);
                // busy is null with nothing running, and trial is null because this launcher runs
                // without --dev.
                Assert.Equal(JTokenType.Null, etat["busy"].Type);
                Assert.Equal("5.3.0", (string)etat["launcherUpdate"]);
                Assert.Equal("1.2.0", (string)etat["products"]["VELA"]["latest"]);
                Assert.Equal("soon", (string)etat["products"]["ORBE"]["status"]);
                Assert.True((bool)etat["downloads"]["every"]);
                Assert.Equal(JTokenType.Null, etat["trial"].Type);
            }
        }

        [Fact]
        public void Win_ReduitAgranditFerme()
        {
            using (var l = new Lanceur())
            {
                l.Poster("{\"type\":\"win\",\"action\":\"max\"}");
                Lanceur.Attendre(() => l.Agrandie, "agrandie");
                l.Poster("{\"type\":\"win\",\"action\":\"min\"}");
                // WindowState is read through SurFil rather than straight from the test thread.
                Lanceur.Attendre(() => l.SurFil(() => l.Fenetre.WindowState) == FormWindowState.Minimized, "réduite");
                l.Poster("{\"type\":\"win\",\"action\":\"close\"}");
                Assert.True(l.Fermee());
            }
        }

        [Fact]
        public void SiteInjoignable_PageHorsLigne_SeulementDeplacerEtAgrandir()
        {
            Site.Arreter();
            try
            {
                using (var l = new Lanceur())
                {
                    // The first navigation fails with CannotConnect, and a data: page takes its
                    // place.
                    Assert.Equal("@1 nav https://galrotorstudio.fr/en/ CannotConnect", l.Depart);
                    Assert.StartsWith("@1 nav data:text/html", l.Attendre(x => x.StartsWith("@1 nav data:")));
                    // There is exactly one post, the start-up state; the page commands below must
                    // not add another.
                    Lanceur.Attendre(() => l.Compter(x => x.StartsWith("@1 post ")) == 1, "l'état du départ");
                    l.Poster("{\"type\":\"win\",\"action\":\"min\"}");
                    l.Poster("{\"type\":\"win\",\"action\":\"close\"}");
                    l.Poster("{\"type\":\"hello\"}");
                    l.Poster("{\"type\":\"win\",\"action\":\"max\"}");
                    Lanceur.Attendre(() => l.Agrandie, "agrandie");
                    // Only max works here: min leaves the window Normal, close leaves it open and
                    // hello gets no state.
                    Assert.Equal(FormWindowState.Normal, l.SurFil(() => l.Fenetre.WindowState));
                    Assert.False(l.Fermee(0));
                    Assert.Equal(1, l.Compter(x => x.StartsWith("@1 post ")));
                }
            }
            finally { Site.Demarrer(); }
        }

        [Fact]
        public void Adresses_SiteAureoEtNavigateur()
        {
            using (var l = new Lanceur())
            {
                // Une page du site dans une autre langue : la vue la suit, le lanceur prend sa langue.
                l.Jouer("go https://galrotorstudio.fr/es/app/projects");
                l.Attendre(x => x == "@1 nav https://galrotorstudio.fr/es/app/projects ok");
                // The saved language follows the es in the page address.
                Lanceur.Attendre(() => (string)Lanceur.EtatEnregistre["lang"] == "es", "la langue de la page");

                // AUREO : la vue du site n'y va pas, le panneau s'ouvre avec sa propre vue.
                l.Jouer("go https://galrotorstudio.fr/aureo.php");
                // The site view cancels this navigation and view 2 loads it instead, which leaves
                // the site view hidden.
                l.Attendre(x => x == "@1 nav https://galrotorstudio.fr/aureo.php cancelled");
                l.Attendre(x => x == "@2 nav https://galrotorstudio.fr/aureo.php ok");
                Assert.False(l.SurFil(() => l.Fenetre.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single().Visible));

                // Une autre adresse n'est ouverte par aucune vue.
                l.Jouer("go https://example.com/");
                // Addresses off the site are cancelled in both views, and nothing reaches the
                // page.
                l.Attendre(x => x == "@1 nav https://example.com/ cancelled");
                l.Jouer("@2 go https://example.com/x");
                l.Attendre(x => x == "@2 nav https://example.com/x cancelled");
                Assert.True(l.Ignore("nothing"));
                Assert.Equal(3, Directory.GetFiles(Path.Combine(Lanceur.Donnees, "EBWebView", "Default", "Cache")).Length);
            }
        }

        [Fact]
        public void Aureo_NouvelleFenetreEtPermissions()
        {
            using (var l = new Lanceur())
            {
                // Deux liens AUREO coup sur coup : le second attend la vue que le premier prépare.
                l.SurFil(() => { l.Jouer("go https://galrotorstudio.fr/aureo.php"); l.Jouer("go https://galrotorstudio.fr/aureo/news"); return 0; });
                l.Attendre(x => x == "@2 nav https://galrotorstudio.fr/aureo/news ok");
                l.Jouer("@2 open https://galrotorstudio.fr/aureo/news");
                // An open from view 2 for one of its own pages makes a new window, reported as
                // view 3.
                l.Attendre(x => x == "@2 window 3");
                l.Attendre(x => x == "@3 nav https://galrotorstudio.fr/aureo/news ok");
                Lanceur.Attendre(() => l.SurFil(() => Application.OpenForms.OfType<FenetreAureo>().Any(f => f.Text == "AUREO news")), "la fenêtre AUREO");

                // Les pages du studio ont le micro ; d'autres genres et d'autres pages, non.
                l.Jouer("@3 permission Microphone");
                // The new window's page from the site gets the microphone.
                l.Attendre(x => x == "@3 permission Microphone Allow");
                l.Jouer("@2 permission OtherSensors");
                l.Attendre(x => x == "@2 permission OtherSensors Deny");
                l.Jouer("@2 go data:text/html,x");
                l.Attendre(x => x == "@2 nav data:text/html,x ok");
                l.Jouer("@2 permission Camera");
                // Once view 2 shows a data: page, the camera is denied as well.
                l.Attendre(x => x == "@2 permission Camera Deny");
                // La vue du site refuse tout.
                l.Jouer("permission Microphone");
                l.Attendre(x => x == "@1 permission Microphone Deny");
                // Une adresse hors AUREO ouverte depuis AUREO ne fait pas de fenêtre.
                l.Jouer("@2 open https://example.com/");
                // handled means the request is consumed without opening any window.
                l.Attendre(x => x == "@2 window handled");

                l.Jouer("@3 close");
                // close on view 3 ends with no FenetreAureo left open.
                Lanceur.Attendre(() => !l.SurFil(() => Application.OpenForms.OfType<FenetreAureo>().Any()), "la fenêtre AUREO fermée");
            }
        }

        [Fact]
        public void MessagesDUnGroupe_SeulementDeLeurPage()
        {
            using (var l = new Lanceur())
            {
                string png = System.Convert.ToBase64String(new byte[] { 1, 2, 3 });
                // The same cv.keep message is posted twice: first on the start page, where cv.kept
                // never comes, then on the texture converter page, where it does.
                string garder = "{\"type\":\"cv.keep\",\"id\":\"a\",\"name\":\"t.png\",\"data\":\"" + png + "\"}";
                l.Poster(garder);
                Assert.True(l.Ignore("cv.kept"));
                l.Poster("{\"type\":\"pj.journal\",\"id\":\"x\"}");
                // pj.journal is likewise ignored away from its own page.
                Assert.True(l.Ignore("pj.journal"));
                l.Jouer("go https://galrotorstudio.fr/en/app/texture-converter");
                l.Attendre(x => x.EndsWith("/en/app/texture-converter ok"));
                l.Poster(garder);
                Assert.True((bool)l.Message("cv.kept")["ok"]);
            }
        }
    }
}
