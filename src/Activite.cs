/*
 * Keeps a shared note of what the launcher is doing, writes a rotating text log, watches the
 * window thread for freezes and reads the product catalogue. Code marks a task with Activite.Debut
 * and disposes the result when the task ends. Veilleur runs a background thread that posts probes
 * to the window thread and logs any probe left unanswered for Seuil ms, quoting that note and the
 * page's last message. Catalogue.Charger downloads launcher.json, keeps a copy on disk, and falls
 * back on that copy and then on an empty catalogue.
 */
using System;
using System.IO;
using System.Linq;

namespace SelviNex
{
    // Ce que fait le lanceur, noté pour que le veilleur d'attente puisse le raconter.
    // DernierMessage garde la dernière phrase de la page.
    internal static class Activite
    {
        /// <summary>
        /// Volatile because the watcher thread reads it while the window thread changes it; null
        /// means nothing is reported.
        /// </summary>
        static volatile string actuelle;
        static volatile string dernierMessage = "";
        static readonly object verrouJournal = new object();
        public static string Actuelle { get { return actuelle; } }
        /// <summary>
        /// The setter turns null into an empty string, so the freeze log never prints a null.
        /// </summary>
        public static string DernierMessage{ get { return dernierMessage; } set { dernierMessage = value ?? ""; } }

        /// <summary>
        /// Saves the previous activity and puts it back on Dispose, so nested tasks unwind in
        /// order: Debut("a"), then Debut("b"), shows "b" and returns to "a" when "b" is disposed.
        /// Scopes must end in reverse order, or an older text comes back.
        /// </summary>
        public static IDisposable Debut(string texte)
        {
            string avant = actuelle;
            actuelle = texte;
            return new Fin(delegate { actuelle = avant; });
        }
        public static void Journal(string ligne)
        {
            // Every failure, whether disk, permission or a missing folder, is swallowed so that
            // logging can never break the caller. The lock only orders writers inside this
            // process.
            try
            {
                lock (verrouJournal)
                {
                    string chemin = Path.Combine(Config.Donnees, "journal_launcher.txt");
                    // Au-delà de 200 Ko, le journal passe en journal_launcher.1.txt.
                    if (File.Exists(chemin) && new FileInfo(chemin).Length > 204800)
                    {
                        // The older copy is deleted first because File.Move fails when the target
                        // exists, so at most two log files remain.
                        string ancien = Path.Combine(Config.Donnees, "journal_launcher.1.txt");
                        if (File.Exists(ancien)) File.Delete(ancien);
                        File.Move(chemin, ancien);
                    }
                    // Each line holds the local time, the launcher version and the text.
                    File.AppendAllText(chemin, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + Config.Version + "  " + ligne + Environment.NewLine, System.Text.Encoding.UTF8);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs its action at most once: Dispose clears the field before calling it, so a second
        /// Dispose does nothing.
        /// </summary>
        class Fin : IDisposable
        {
            Action action;
            public Fin(Action action) { this.action = action; }
            public void Dispose()
            {
                Action a = action;
                action = null;
                if (a != null) a();
            }
        }
    }
    /// <summary>Surveille que le fil de la fenêtre répond, et note dans le journal
    /// chaque attente de plus de Seuil ms.</summary>
    internal class Veilleur
    {
        /// <summary>
        /// Runs on the window thread through BeginInvoke from Boucle. The delay is the time between
        /// posting and running. It clears enAttente so the next probe can go out, keeps the worst
        /// delay, and counts a freeze only when Boucle logged one. Example: posted at 10000 ms, run
        /// at 12300 ms, gives "Réponse après 2300 ms" and Gels + 1.
        /// </summary>
        void Reponse()
        {
            long delai = montre.ElapsedMilliseconds - System.Threading.Interlocked.Read(ref envoyeA);
            enAttente = false;
            if (delai > AttenteMax) AttenteMax = delai;
            if (note) {
                note = false;
                Gels++;
                Activite.Journal("Réponse après " + delai + " ms");
            }
        }
        /// <summary>
        /// Set by Boucle once it has logged the current probe as late, and cleared by Reponse. This
        /// gives a single log line per freeze, however long it lasts.
        /// </summary>
        volatile bool note = false;
        const int Seuil = 1500, Pas = 250;

        readonly System.Windows.Forms.Form fenetre;
        readonly IntPtr poignee;
        readonly System.Diagnostics.Stopwatch montre = System.Diagnostics.Stopwatch.StartNew();
        System.Windows.Forms.Timer battement;

        /// <summary>
        /// Both are read and written through Interlocked because two threads use them.
        /// </summary>
        long envoyeA, dernierBattement;
        volatile bool enAttente = false;

        public long AttenteMax { get; private set; }
        public int Gels { get; private set; }
        public void DebutMesure() { AttenteMax = 0; Gels = 0; }

        /// <summary>
        /// The last watcher built; each constructor replaces it.
        /// </summary>
        public static Veilleur Actuel;

        // Un battement sur le fil de la fenêtre : compter les tours d'un fil normal, qui
        // continue pendant une Thread.Sleep, mentirait.
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr h);

        /// <summary>
        /// Must run on the window thread: it reads the handle, and the WinForms timer ticks on the
        /// thread that owns the message loop. The timer records its last tick time in
        /// dernierBattement, which shows whether that loop kept turning during a freeze.
        /// </summary>
        public Veilleur(System.Windows.Forms.Form f)
        {
            fenetre = f; poignee = f.Handle; Actuel = this;
            battement = new System.Windows.Forms.Timer();
            battement.Interval = Pas;
            battement.Tick += delegate { System.Threading.Interlocked.Exchange(ref dernierBattement, montre.ElapsedMilliseconds); };
            battement.Start();
        }

        public void Demarrer()
        {
            var fil = new System.Threading.Thread(Boucle);
            fil.IsBackground = true;
            fil.Name = "Veilleur anti-gel";
            fil.Priority = System.Threading.ThreadPriority.BelowNormal;
            fil.Start();
        }

        /// <summary>
        /// Every Pas ms, either posts a new probe when none is pending, or checks the pending one.
        /// At 1500 ms or more without an answer it logs the state once. The thread ends when the
        /// form is disposed or when BeginInvoke throws, which happens for example once the handle
        /// is gone.
        /// </summary>
        void Boucle()
        {
            while (true) {
                System.Threading.Thread.Sleep(Pas);
                if (fenetre.IsDisposed) return;

                if (!enAttente) {
                    enAttente = true;
                    System.Threading.Interlocked.Exchange(ref envoyeA, montre.ElapsedMilliseconds);
                    try { fenetre.BeginInvoke(new Action(Reponse)); } catch { break; }
                    continue;
                }

                long maintenant = montre.ElapsedMilliseconds;
                if (!note && maintenant - System.Threading.Interlocked.Read(ref envoyeA) >= Seuil) {
                    note = true;
                    long derniereImpulsion = maintenant - System.Threading.Interlocked.Read(ref dernierBattement);
                    // A last tick younger than Seuil means the window's timer ran while the probe
                    // waited, so the note flags the measurement as doubtful.
                    Activite.Journal("Sans réponse depuis plus de " + Seuil + " ms. Minuterie de la fenêtre : dernier battement il y a " +
                        derniereImpulsion + " ms" + (derniereImpulsion < Seuil ? " (la fenêtre tournait : mesure à revoir)" : "") +
                        ". Au premier plan : " + (EstAuPremierPlan() ? "oui" : "non") + ". Réduite : " + (IsIconic(poignee) ? "oui" : "non") +
                        ". En cours : " + (Activite.Actuelle ?? "rien de signalé") + ". Dernier message de la page : " + Activite.DernierMessage + ".");
                }
            }
        }

        // GetAncestor et non la seule comparaison de poignées : l'autre fenêtre du processus,
        // le WebView2 et ses frères, n'est pas la Form.
        bool EstAuPremierPlan()
        {
            IntPtr premier = GetForegroundWindow();
            // Flag 2 asks for the root window of the one in the foreground.
            return premier == poignee || GetAncestor(premier, 2) == poignee;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern IntPtr GetAncestor(IntPtr h, uint flags);
    }

    /// <summary>Ce que le lanceur lit dans le catalogue launcher.json.</summary>
    public class Fichier          { public string url; public string sha256; }
    public class Correctif        { public string version; public string path; public string file; public string url; public string sha256; }
    public class OutilCatalogue   { public string url; public string sha256;
        public System.Collections.Generic.Dictionary<string, string> files; }
    public class Demo             { public string folder; public string exe; public string version; public Fichier zip; }
    public class Produit
    {
        public string id; public string title; public string status;
        public string folder; public string exe; public string open; public string version;
        public Fichier zip; public bool clean;
        public System.Collections.Generic.List<string> keep;   // ce que le déballage ne touche pas
        public System.Collections.Generic.List<Correctif> patches;
        public Demo demo; public OutilCatalogue tool;

        /// <summary>
        /// Only the exact, case-sensitive status "available" counts.
        /// </summary>
        public bool Disponible { get { return status == "available"; } }
        /// <summary>
        /// A full game needs a zip with a URL and a target folder.
        /// </summary>
        public bool AUnJeuComplet { get { return zip != null && !string.IsNullOrEmpty(zip.url) && !string.IsNullOrEmpty(folder); } }
    }
    public class InfoLauncher     { public string version; public string url; public string sha256; }
    public class Catalogue
    {
        static readonly string Cache = System.IO.Path.Combine(Config.Donnees, "catalogue.json");

        public int format;
        public InfoLauncher launcher;
        public System.Collections.Generic.List<Produit> products = new System.Collections.Generic.List<Produit>();

        /// <summary>
        /// Case-insensitive match on id. Null entries in the list are skipped. It returns null when
        /// the id is empty or nothing matches.
        /// </summary>
        public Produit Trouver(string id)
        {
            if (string.IsNullOrEmpty(id) || products == null) return null;
            return products.FirstOrDefault(delegate(Produit p) {
                return p != null && string.Equals(p.id, id, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// A download counts only if it parses and has a products list. Only then is the raw text
        /// saved as the cache. Any network or JSON error moves on to the cached copy under the same
        /// rule.
        /// </summary>
        public static async System.Threading.Tasks.Task<Catalogue> Charger(System.Net.Http.HttpClient http)
        {
            try
            {
                string texte = await http.GetStringAsync(Config.UrlCatalogue);
                var c = Newtonsoft.Json.JsonConvert.DeserializeObject<Catalogue>(texte);
                if (c != null && c.products != null)
                {
                    try { System.IO.File.WriteAllText(Cache, texte, System.Text.Encoding.UTF8); } catch { }
                    return c;
                }
            }
            catch { }

            // Hors ligne : le dernier catalogue vu, puis rien.
            try
            {
                if (System.IO.File.Exists(Cache))
                {
                    var c = Newtonsoft.Json.JsonConvert.DeserializeObject<Catalogue>(
                        System.IO.File.ReadAllText(Cache, System.Text.Encoding.UTF8));
                    if (c != null && c.products != null) return c;
                }
            }
            catch { }
            // The fallback has an empty products list and a null launcher, so callers can iterate
            // over it without a null check.
            return new Catalogue();
        }
    }
}
