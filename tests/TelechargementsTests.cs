/*
 * Checks the downloads the page starts. Each download asks for a folder in turn, and can be sent
 * elsewhere through a folder dialog, cancelled, or saved straight into a remembered folder.
 * Demarrer seeds a saved state holding a remembered folder, starts the launcher on it, and sends
 * hello with downloads turned on. Each test then plays downloads with Jouer and answers each
 * dl.ask with posted messages.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelviNex.Tests
{
    // Job 10 : les téléchargements de la page, avec la question du dossier.
    public class TelechargementsTests
    {
        const string Fichiers = "https://galrotorstudio.fr/TsDocs/files/";

        /// <summary>
        /// Returns an empty temp folder, removed and created again on every call.
        /// </summary>
        static string Dossier(string nom)
        {
            string d = Path.Combine(Path.GetTempPath(), "selvinex-dl", nom);
            Installeur.SupprimerDossier(d);
            Directory.CreateDirectory(d);
            return d;
        }

        static Lanceur Demarrer(string memorise)
        {
            Lanceur.Vider();
            File.WriteAllText(Path.Combine(Lanceur.Donnees, "etat.json"),
                new JObject { ["migre"] = true, ["lang"] = "en", ["dlDossier"] = memorise }.ToString());
            var l = new Lanceur(false);
            // Waits for the state reply to hello before handing the launcher to the test.
            l.Reponse("{\"type\":\"hello\",\"dl\":true}", "state");
            return l;
        }

        [Fact]
        public void File_QuestionParTelechargement()
        {
            string a = Dossier("a"), b = Dossier("b");
            // A file of the same name already in a makes the download land as "Vela-demo-0.9.0
            // (1).zip".
            File.WriteAllText(Path.Combine(a, "Vela-demo-0.9.0.zip"), "déjà là");
            using (var l = Demarrer(a))
            {
                l.Jouer("download " + Fichiers + "Vela-demo-0.9.0.zip");
                l.Jouer("download " + Fichiers + "Vela-patch-1.1.0.zip");
                // Two downloads are queued but only one is asked at a time: n 1 comes first, with
                // the remembered folder.
                JObject q = l.Message("dl.ask");
                Assert.Equal(1, (int)q["n"]);
                Assert.Equal("Vela-demo-0.9.0.zip", (string)q["name"]);
                Assert.Equal(a, (string)q["folder"]);

                l.Poster("{\"type\":\"dl.go\",\"n\":1}");
                l.Attendre(x => x == "@1 download " + Path.Combine(a, "Vela-demo-0.9.0 (1).zip"));
                // Once the first is saved, the second one is asked.
                Assert.Equal(2, (int)l.Message("dl.ask")["n"]);

                // Une réponse sur le premier, déjà fini, ne fait rien.
                l.Poster("{\"type\":\"dl.cancel\",\"n\":1}");
                l.Poster("{\"type\":\"dl.browse\",\"n\":2}");
                l.ChoisirDossier(b);
                Assert.Equal(b, (string)l.Message("dl.ask")["folder"]);
                // Cancelling the second reports cancelled, closes the panel and writes nothing to
                // b.
                l.Poster("{\"type\":\"dl.cancel\",\"n\":2}");
                l.Attendre(x => x == "@1 download cancelled");
                l.Message("dl.close");
                Assert.Empty(Directory.GetFiles(b));
            }
        }

        [Fact]
        public void Dossier_RetenuPuisSansQuestion()
        {
            string a = Dossier("a"), b = Dossier("b"), c = Dossier("c");
            using (var l = Demarrer(a))
            {
                l.Jouer("download " + Fichiers + "Vela-patch-1.1.0.zip");
                l.Message("dl.ask");
                l.Poster("{\"type\":\"dl.browse\",\"n\":1}");
                l.ChoisirDossier(b);
                l.Message("dl.ask");
                // go with remember answers a new state: b becomes the folder while every stays
                // off.
                JObject etat = l.Reponse("{\"type\":\"dl.go\",\"n\":1,\"remember\":true}", "state");
                l.Attendre(x => x == "@1 download " + Path.Combine(b, "Vela-patch-1.1.0.zip"));
                Assert.Equal(b, (string)etat["downloads"]["folder"]);
                Assert.False((bool)etat["downloads"]["every"]);

                // Retenu : le suivant va droit dans le dossier, sans question.
                l.Jouer("download " + Fichiers + "Vela-patch-1.2.0.zip");
                l.Attendre(x => x == "@1 download " + Path.Combine(b, "Vela-patch-1.2.0.zip"));

                // dl.folder then picks c through the dialog. The new folder is both sent back in
                // state and saved as dlDossier.
                Assert.True((bool)l.Reponse("{\"type\":\"dl.every\",\"on\":true}", "state")["downloads"]["every"]);
                int depuis = l.Marque();
                l.Poster("{\"type\":\"dl.folder\"}");
                l.ChoisirDossier(c);
                Assert.Equal(c, (string)l.Message("state", 15000, depuis)["downloads"]["folder"]);
                Assert.Equal(c, (string)Lanceur.EtatEnregistre["dlDossier"]);
                Assert.Equal("explorer.exe " + c, Lanceur.Explorateur(() => l.Poster("{\"type\":\"dl.open\"}")));
            }
        }
    }
}
