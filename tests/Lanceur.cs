using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Doublure;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelviNex.Tests
{
    /// <summary>Le lanceur tel que Main le démarre, sur le fil de fenêtre des tests, avec un dossier de
    /// données vide ; la page est jouée par la doublure de WebView2 (Page.Executer) et ses sorties lues.</summary>
    public sealed class Lanceur : IDisposable
    {
        // Un seul XDG_CONFIG_HOME pour tout le processus, vidé à chaque départ : le programme garde
        // des chemins de données dans des champs statiques (Catalogue.Cache).
        public static readonly string Config = Path.Combine(Path.GetTempPath(), "selvinex-tests-" + Process.GetCurrentProcess().Id);
        public static string Donnees { get { return Path.Combine(Config, "Galrotor Studio Launcher"); } }
        public static string Racine { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'); } }

        readonly List<string> lignes = new List<string>();
        readonly ManualResetEvent fin = new ManualResetEvent(false);

        // Un seul fil de fenêtre pour tout le processus, comme dans le programme : sous Mono, le
        // contexte de synchronisation de Windows Forms reste lié au premier fil qui l'a créé.
        static readonly BlockingCollection<Action> Travaux = DemarrerFil();
        static BlockingCollection<Action> DemarrerFil()
        {
            var travaux = new BlockingCollection<Action>();
            var fil = new Thread(() => { foreach (Action a in travaux.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            fil.SetApartmentState(ApartmentState.STA);
            fil.Start();
            return travaux;
        }
        readonly List<int> nonLues = new List<int>();
        public Form1 Fenetre { get; private set; }

        /// <summary>Vide le dossier de données sans démarrer, pour qu'un test y pose ses fichiers d'abord.</summary>
        public static void Vider()
        {
            if (Directory.Exists(Config)) Directory.Delete(Config, true);
            Directory.CreateDirectory(Donnees);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Config, "local"));
            Installeur.SupprimerDossier(Path.Combine(Racine, "mixamo_converter"));
        }

        public Lanceur(params string[] args) : this(true, args) { }

        public Lanceur(bool vider, params string[] args)
        {
            if (vider) Vider();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
            // Comme un nouveau processus : les réglages d'essai reviennent à leur valeur de départ.
            SelviNex.Essai.AffichageNet = SelviNex.Essai.Effets = true;
            Page.Sortie += Recevoir;
            Travaux.Add(() =>
            {
                try { typeof(Form1).Assembly.EntryPoint.Invoke(null, new object[] { args }); }
                finally { fin.Set(); }
            });
            Attendre(() => (Fenetre = Application.OpenForms.OfType<Form1>().FirstOrDefault()) != null, "la fenêtre");
            Depart = Attendre(l => l.StartsWith("@1 nav "));
        }

        /// <summary>La fin de la première navigation de la vue du site.</summary>
        public readonly string Depart;

        void Recevoir(string ligne) { lock (lignes) { nonLues.Add(lignes.Count); lignes.Add(ligne); Monitor.PulseAll(lignes); } }

        /// <summary>Une ligne du protocole de la page, jouée sur la vue visée.</summary>
        public void Jouer(string ligne) { Page.Executer(ligne); }

        public void Poster(string json) { Page.Executer("post " + json); }

        /// <summary>La première ligne de sortie qui convient parmi celles qu'aucune attente n'a encore prises
        /// (et, avec depuis, parmi celles sorties après la ligne numéro depuis).</summary>
        public string Attendre(Func<string, bool> filtre, int ms = 15000, int depuis = 0)
        {
            DateTime fin = DateTime.UtcNow.AddMilliseconds(ms);
            lock (lignes)
            {
                while (true)
                {
                    int i = nonLues.FindIndex(x => x >= depuis && filtre(lignes[x]));
                    if (i >= 0)
                    {
                        string l = lignes[nonLues[i]];
                        nonLues.RemoveAt(i);
                        return l;
                    }
                    TimeSpan reste = fin - DateTime.UtcNow;
                    if (reste <= TimeSpan.Zero) throw new TimeoutException("rien d'attendu dans :\n" + string.Join("\n", lignes));
                    Monitor.Wait(lignes, reste);
                }
            }
        }

        /// <summary>Le premier message non pris, posté à la page sur la vue 1, dont le type est donné.</summary>
        public JObject Message(string type, int ms = 15000, int depuis = 0)
        {
            string l = Attendre(x => x.StartsWith("@1 post ") && (string)JObject.Parse(x.Substring(8))["type"] == type, ms, depuis);
            return JObject.Parse(l.Substring(8));
        }

        /// <summary>Le nombre de lignes sorties jusqu'ici, pour n'attendre que les suivantes.</summary>
        public int Marque() { lock (lignes) return lignes.Count; }

        /// <summary>Poste un message et attend la réponse de ce type qui le suit.</summary>
        public JObject Reponse(string json, string type)
        {
            int depuis = Marque();
            Poster(json);
            return Message(type, 15000, depuis);
        }

        /// <summary>L'état que la page reçoit en réponse à hello.</summary>
        public JObject Etat() { return Reponse("{\"type\":\"hello\"}", "state"); }

        /// <summary>Le nombre de lignes déjà sorties qui conviennent.</summary>
        public int Compter(Func<string, bool> filtre) { lock (lignes) return lignes.Count(filtre); }

        /// <summary>Vrai si aucun message de ce type n'arrive avant la réponse à un hello envoyé
        /// derrière : la page et la fenêtre traitent les messages dans l'ordre.</summary>
        public bool Ignore(string type)
        {
            int depuis = Marque();
            Poster("{\"type\":\"hello\"}");
            string l = Attendre(x => x.StartsWith("@1 post ") && ((string)JObject.Parse(x.Substring(8))["type"] == type
                                                              || (string)JObject.Parse(x.Substring(8))["type"] == "state"), 15000, depuis);
            return (string)JObject.Parse(l.Substring(8))["type"] == "state";
        }

        /// <summary>La fenêtre couvre l'écran : sous Mono, WindowState ne relit pas l'agrandissement
        /// que le gestionnaire de fenêtres a fait.</summary>
        public bool Agrandie { get { return SurFil(() => Fenetre.Bounds == Screen.FromControl(Fenetre).WorkingArea); } }

        public T SurFil<T>(Func<T> f) { return (T)Fenetre.Invoke(f); }

        /// <summary>Répond, sur le fil de la fenêtre, à la prochaine boîte de dialogue qui s'ouvre.</summary>
        public void Repondre(Action<Form> reponse)
        {
            Form boite = null;
            Attendre(() => (boite = SurFil(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible))) != null, "la boîte de dialogue");
            Fenetre.Invoke(new Action(() => reponse(boite)));
        }

        /// <summary>Clique le bouton de la prochaine boîte qui porte ce texte (« Yes », « No »).</summary>
        public void Cliquer(string texte)
        {
            Repondre(f => Tous(f).OfType<Button>().First(b => b.Text.Replace("&", "") == texte).PerformClick());
        }

        /// <summary>Choisit ce dossier dans la prochaine boîte « dossier » (FolderBrowserDialog) et
        /// la valide : sous Mono, la boîte est une Form dont le champ owner porte le dialogue.</summary>
        public void ChoisirDossier(string dossier)
        {
            Repondre(f =>
            {
                var boite = (FolderBrowserDialog)ChampOwner(f);
                boite.SelectedPath = dossier;
                f.DialogResult = DialogResult.OK;
            });
        }

        /// <summary>Dans la prochaine boîte de fichiers, tape ces chemins et clique ce bouton (« Open »,
        /// « Save »).</summary>
        public void ChoisirFichiers(string bouton, params string[] chemins)
        {
            Repondre(f =>
            {
                Tous(f).First(c => c.GetType() == typeof(ComboBox) && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown).Text =
                    chemins.Length == 1 ? chemins[0] : string.Join(" ", chemins.Select(c => "\"" + c + "\""));
                Tous(f).OfType<Button>().First(b => b.Text.Replace("&", "") == bouton).PerformClick();
            });
        }

        /// <summary>Ce que la doublure de l'Explorateur, démarrée par le geste, écrit : sa sortie est celle
        /// du processus, dirigée un moment vers un fichier.</summary>
        public static string Explorateur(Action geste)
        {
            string fichier = Path.GetTempFileName();
            Console.Out.Flush();
            int sauve = dup(1);
            using (var f = new FileStream(fichier, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                dup2((int)f.SafeFileHandle.DangerousGetHandle(), 1);
                try
                {
                    geste();
                    Attendre(() => File.ReadAllText(fichier).Contains("explorer.exe "), "l'Explorateur");
                }
                finally
                {
                    Console.Out.Flush();
                    dup2(sauve, 1);
                    close(sauve);
                }
            }
            return File.ReadAllLines(fichier).First(x => x.StartsWith("explorer.exe "));
        }

        [System.Runtime.InteropServices.DllImport("libc")] static extern int dup(int fd);
        [System.Runtime.InteropServices.DllImport("libc")] static extern int dup2(int fd, int cible);
        [System.Runtime.InteropServices.DllImport("libc")] static extern int close(int fd);

        static object ChampOwner(Form f)
        {
            for (Type t = f.GetType(); t != null; t = t.BaseType)
            {
                var champ = t.GetField("owner", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (champ != null) return champ.GetValue(f);
            }
            return null;
        }

        static IEnumerable<Control> Tous(Control c)
        {
            foreach (Control e in c.Controls) { yield return e; foreach (Control d in Tous(e)) yield return d; }
        }

        public static void Attendre(Func<bool> condition, string quoi, int ms = 15000)
        {
            DateTime fin = DateTime.UtcNow.AddMilliseconds(ms);
            while (!condition())
            {
                if (DateTime.UtcNow > fin) throw new TimeoutException(quoi);
                Thread.Sleep(50);
            }
        }

        public static string Journal { get { return File.ReadAllText(Path.Combine(Donnees, "journal_launcher.txt")); } }
        public static JObject EtatEnregistre { get { return JObject.Parse(File.ReadAllText(Path.Combine(Donnees, "etat.json"))); } }

        /// <summary>Le processus de la fenêtre s'est arrêté (Close).</summary>
        public bool Fermee(int ms = 10000) { return fin.WaitOne(ms); }

        public void Dispose()
        {
            Page.Sortie -= Recevoir;
            try { if (!Fenetre.IsDisposed) Fenetre.Invoke(new Action(Fenetre.Close)); } catch { }
            fin.WaitOne(10000);
        }
    }

    /// <summary>La doublure du site (stubs/site), arrêtée le temps d'un test puis rendue.</summary>
    public static class Site
    {
        static bool Repond()
        {
            try { using (new TcpClient("127.0.0.1", 443)) return true; }
            catch { return false; }
        }

        public static void Arreter()
        {
            Process.Start("pkill", "-f stubs/site/serveur.py").WaitForExit();
            Lanceur.Attendre(() => !Repond(), "l'arrêt du site");
        }

        public static void Demarrer()
        {
            string script = Path.GetFullPath(Path.Combine(Lanceur.Racine, "../../../../stubs/site/demarrer.sh"));
            Process.Start("bash", "\"" + script + "\"").WaitForExit();
        }
    }
}
