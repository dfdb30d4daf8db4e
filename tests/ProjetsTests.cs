/*
 * Exercises the projects page: adding a project file through the Open dialog, then allowing,
 * opening, showing and forgetting it. It also covers sending textures and sounds to a running stub
 * editor and the journal of those sends. Every test first navigates to the projects page with
 * Ouvrir and waits for the ok navigation line. Replies are read through Reponse, or, when a dialog
 * sits in between, by taking a Marque before posting and reading from that mark with Message. A
 * last test checks that ue and pj messages are answered only on the pages that own them.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelviNex.Tests
{
    // Job 15 : la page des projets, et le job 14 vu d'une autre page.
    public class ProjetsTests
    {
        const string PageProjets = "https://galrotorstudio.fr/en/app/projects";

        static Lanceur Ouvrir()
        {
            var l = new Lanceur();
            l.Jouer("go " + PageProjets);
            l.Attendre(x => x == "@1 nav " + PageProjets + " ok");
            return l;
        }

        /// <summary>
        /// Writes a file whose content is its own name into a shared temp folder and returns its
        /// full path. Calling it again with the same name overwrites the file.
        /// </summary>
        static string Fichier(string nom)
        {
            string d = Path.Combine(Path.GetTempPath(), "selvinex-assets");
            Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(d, nom), nom);
            return Path.Combine(d, nom);
        }

        /// <summary>
        /// Single throws when no project, or more than one, carries the name.
        /// </summary>
        static JObject Projet(JObject liste, string nom) { return (JObject)liste["projects"].Single(x => (string)x["name"] == nom); }

        [Fact]
        public void Projets_AjouterAutoriserOuvrirOublier()
        {
            string uproject = Editeur.Projet("Connu");
            using (var l = Ouvrir())
            {
                // The mark is taken before posting, so the pj.list is looked for from that point
                // and not found in earlier output.
                int depuis = l.Marque();
                l.Poster("{\"type\":\"pj.add\"}");
                l.ChoisirFichiers("Open", uproject);
                // A freshly added project exists on disk but is neither open in an editor nor
                // allowed.
                JObject p = Projet(l.Message("pj.list", 15000, depuis), "Connu");
                Assert.True((bool)p["exists"]);
                Assert.False((bool)p["open"]);
                Assert.False((bool)p["allowed"]);
                string id = (string)p["id"];

                // Fermé : préparé directement.
                depuis = l.Marque();
                // The project is closed, so allowing it is done straight away and reports ok.
                l.Poster("{\"type\":\"pj.allow\",\"id\":\"" + id + "\"}");
                Assert.Equal("ok", (string)l.Message("pj.allowed", 15000, depuis)["state"]);
                Assert.True((bool)Projet(l.Message("pj.list", 15000, depuis), "Connu")["allowed"]);

                // Mono n'a pas de quoi ouvrir un .uproject ici.
                Assert.Equal("openFailed", (string)l.Reponse("{\"type\":\"pj.open\",\"id\":\"" + id + "\"}", "pj.allowed")["state"]);
                // Showing the folder runs explorer.exe with /select and the project file's path,
                // as Explorateur captures it.
                Assert.Equal("explorer.exe /select," + uproject, Lanceur.Explorateur(() => l.Poster("{\"type\":\"pj.folder\",\"id\":\"" + id + "\"}")));

                JObject liste = l.Reponse("{\"type\":\"pj.forget\",\"id\":\"" + id + "\"}", "pj.list");
                Assert.DoesNotContain(liste["projects"], x => (string)x["id"] == id);
            }
        }

        [Fact]
        public void TexturesEtSons_EnvoyesEtNotes()
        {
            string png = Fichier("mur.png"), wav = Fichier("pas.wav"), txt = Fichier("lisez.txt");
            using (var ed = new Editeur("Sons"))
            using (var l = Ouvrir())
            {
                JObject liste = l.Reponse("{\"type\":\"pj.list\"}", "pj.list");
                JObject p = Projet(liste, "Sons");
                Assert.True((bool)p["open"]);
                ed.Id = (string)p["editor"];

                // folder is itself a JSON string inside the message, and its audio folder holds a
                // space.
                var depot = new JObject { ["type"] = "pj.drop", ["editor"] = ed.Id, ["folder"] = "{\"texture\":\"/Game/Murs\",\"audio\":\"/Game/pas bon\"}" };
                l.Jouer("drop [\"" + png + "\",\"" + wav + "\",\"" + txt + "\"] " + depot.ToString(Newtonsoft.Json.Formatting.None));
                JObject envoye = l.Message("pj.sent");
                // The first result carries code type and the other two are ok. The audio folder
                // with a space comes back as /Game/Audio. Assets are keyed folder/name.name
                // without the extension, so mur.png becomes /Game/Murs/mur.mur.
                Assert.Equal("type", (string)envoye["results"][0]["code"]);
                Assert.True((bool)envoye["results"][1]["ok"]);
                Assert.True((bool)envoye["results"][2]["ok"]);
                Assert.Equal("/Game/Audio", (string)envoye["folders"]["audio"]);
                Assert.Equal("Texture2D", (string)ed.Assets["/Game/Murs/mur.mur"]["class"]);
                Assert.Equal("SoundWave", (string)ed.Assets["/Game/Audio/pas.pas"]["class"]);

                // Un son choisi dans la boîte, du même nom de fichier : il remplace l'asset.
                string autre = Path.Combine(Path.GetTempPath(), "selvinex-assets", "autre");
                Directory.CreateDirectory(autre);
                File.WriteAllText(Path.Combine(autre, "pas.wav"), "x");
                int depuis = l.Marque();
                l.Poster("{\"type\":\"pj.pick\",\"kind\":\"audio\",\"editor\":\"" + ed.Id + "\"}");
                l.ChoisirFichiers("Open", Path.Combine(autre, "pas.wav"));
                Assert.True((bool)l.Message("pj.sent", 15000, depuis)["results"][0]["ok"]);
                Assert.Equal(Path.Combine(autre, "pas.wav"), (string)ed.Assets["/Game/Audio/pas.pas"]["source"]);

                // Une conversion gardée.
                string gardees = Path.Combine(Lanceur.Donnees, "conversions", "texture");
                Directory.CreateDirectory(gardees);
                File.WriteAllText(Path.Combine(gardees, "sol.png"), "x");
                // The name is given with ../ in front, yet the ok result and
                // /Game/Textures/sol.sol show that the asset was made from sol.png.
                JObject conv = l.Reponse("{\"type\":\"pj.sendconv\",\"kind\":\"texture\",\"editor\":\"" + ed.Id + "\",\"names\":[\"../sol.png\"]}", "pj.sent");
                Assert.True((bool)conv["results"][0]["ok"]);
                Assert.NotNull(ed.Assets["/Game/Textures/sol.sol"]);
                Assert.Contains("sol.png", (string)l.Reponse("{\"type\":\"pj.anims\"}", "pj.anims")["conv"]["texture"][0]);

                string id = (string)p["id"];
                JArray entrees = (JArray)l.Reponse("{\"type\":\"pj.journal\",\"id\":\"" + id + "\"}", "pj.journal")["entries"];
                // There is one entry per file sent: texture and audio from the drop (the refused
                // file adds none), audio from the pick and texture from the conversion. That makes
                // 4 sends, and clearing returns an empty journal.
                Assert.Equal(new[] { "texture", "audio", "audio", "texture" }, entrees.Select(x => (string)x["kind"]));
                Assert.Equal(4, (int)Projet(l.Reponse("{\"type\":\"pj.list\"}", "pj.list"), "Sons")["sends"]);
                Assert.Empty((JArray)l.Reponse("{\"type\":\"pj.clear\",\"id\":\"" + id + "\"}", "pj.journal")["entries"]);
            }
        }

        [Fact]
        public void MessagesUeEtPj_SeulementDeLeursPages()
        {
            using (var l = Ouvrir())
            {
                // On the projects page ue.check is answered, here with gone for an unknown editor.
                // On the home page it gets no reply, and pj.anims gets none on the converter page.
                Assert.Equal("gone", (string)l.Reponse("{\"type\":\"ue.check\",\"editor\":\"x\"}", "ue.project")["code"]);
                l.Jouer("go https://galrotorstudio.fr/en/");
                l.Attendre(x => x == "@1 nav https://galrotorstudio.fr/en/ ok");
                l.Poster("{\"type\":\"ue.check\",\"editor\":\"x\"}");
                Assert.True(l.Ignore("ue.project"));
                l.Jouer("go https://galrotorstudio.fr/en/app/mixamo-converter");
                l.Attendre(x => x.EndsWith("/mixamo-converter ok"));
                l.Poster("{\"type\":\"pj.anims\"}");
                Assert.True(l.Ignore("pj.anims"));
            }
        }
    }
}
