/*
 * Tests launcher.update. When the served archive matches, the launcher's files are replaced in
 * place, the process exits with code 0 and a new process starts with the same --dev flag. When the
 * archive's hash does not match, the page gets launcher.error with code hash. While an install is
 * running, the page gets code busy instead.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SelviNex.Tests
{
    // Job 6 : la mise à jour du lanceur.
    public class MiseAJourTests
    {
        [Fact]
        public void MiseAJour_RemplaceLesFichiersEtRelance()
        {
            using (var p = new Processus("--dev"))
            {
                string config = Path.Combine(p.Dossier, "SelviNex.exe.config");
                // The file is overwritten so the test can tell that the update rewrote it.
                File.WriteAllText(config, "ancien");
                p.Ecrire("post {\"type\":\"launcher.update\"}");
                Assert.True(p.Fini(20000));
                Assert.Equal(0, p.Code);
                Assert.Contains("PerMonitorV2", File.ReadAllText(config));
                Assert.True(File.Exists(Path.Combine(p.Dossier, "LISEZMOI-5.3.0.txt")));
                // Le nouveau processus écrit son départ, en --dev comme l'ancien.
                string journal = Path.Combine(p.Config, "Galrotor Studio Launcher", "journal_launcher.txt");
                // Two start-up lines in one log show that both the old process and the new one ran
                // with --dev.
                Lanceur.Attendre(() => File.ReadAllLines(journal).Count(x => x.Contains("Démarrage en mode --dev")) == 2, "la relance");
            }
        }

        [Fact]
        public void MiseAJour_SommeFausse()
        {
            string zip = Path.Combine(Lanceur.Racine, "../../../../stubs/site/www/TsDocs/files/SelviNex-5.3.0.zip");
            byte[] vrai = File.ReadAllBytes(zip);
            try
            {
                // One extra zero byte changes the archive's hash, and the finally block restores
                // the real bytes for other tests.
                File.WriteAllBytes(zip, vrai.Concat(new byte[] { 0 }).ToArray());
                using (var l = new Lanceur())
                {
                    Assert.Equal("hash", (string)l.Reponse("{\"type\":\"launcher.update\"}", "launcher.error")["code"]);
                    l.Poster("{\"type\":\"install\",\"id\":\"VELA\",\"demo\":true}");
                    Assert.Equal("busy", (string)l.Reponse("{\"type\":\"launcher.update\"}", "launcher.error")["code"]);
                    // Waits for the install to finish before the launcher is disposed.
                    l.Message("done");
                }
            }
            finally { File.WriteAllBytes(zip, vrai); }
        }
    }
}
