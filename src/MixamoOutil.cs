/*
 * Manages a working area under Config.Racine where FBX animations are imported into IncomingFbx,
 * given per-file settings (.h, .rot, .root), converted one at a time by an external
 * MixamoToUE.exe, and collected in OutgoingFbx under a chosen suffix. The converter and its
 * libfbxsdk.dll live in a per-user folder; Reparer checks them against expected hashes, installs
 * copies left in IncomingFbx, or downloads and unzips a zip. Two FileSystemWatchers raise Change
 * when either folder changes. Most failures are caught and turned into return values such as null,
 * counters or status strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace SelviNex
{
    public class MixamoOutil
    {
        /// <summary>
        /// One-slot lock held for the whole of ReparerSansFenetre, so two repairs never download,
        /// extract or copy tool files at the same time.
        /// </summary>
        private readonly SemaphoreSlim verrouOutil = new SemaphoreSlim(1, 1);
        // État de l'outil de conversion (mixamo_converter/) et de ses dossiers :
        // IncomingFbx (entrée des FBX bruts), OutgoingFbx (sortie des FBX
        // convertis) et Mannequins.
        public bool Occupe;
        /// <summary>
        /// Raised on watcher threads without arguments; subscribers re-read the state, for example
        /// through Lister.
        /// </summary>
        public event Action Change;

        /// <summary>
        /// Surveiller creates both watchers together, and it treats a non-null surveilleEntree as
        /// meaning that watching is already active.
        /// </summary>
        private FileSystemWatcher surveilleEntree, surveilleSortie;

        /// <summary>
        /// 1024 × 1024 × 1024 = 1,073,741,824 bytes; Importer counts a larger source file as an
        /// error.
        /// </summary>
        private const long TailleMax = 1024L * 1024 * 1024; // 1 Go

        // Dossier de travail (mixamo_converter/). L'outil lui-même est stocké
        // séparément, dans DossierOutil ; s'il traîne encore dans IncomingFbx,
        // RangerOutil le déplace.
        public string Dossier { get { return Path.Combine(Config.Racine, "mixamo_converter"); } }
        /// <summary>
        /// Like Dossier, these paths are rebuilt from Config.Racine on every read.
        /// </summary>
        public string Entree  { get { return Path.Combine(Dossier, "IncomingFbx"); } }
        public string Sortie  { get { return Path.Combine(Dossier, "OutgoingFbx"); } }
        public string Mannequins { get { return Path.Combine(Dossier, "Mannequins"); } }
        // Les mannequins : un dossier de FBX par clé ; la variante "_Simple" est
        // prise si elle est demandée, sinon le FBX complet.
        private static readonly Dictionary<string, string> DossiersMannequins = new Dictionary<string, string> {
            {"ue4", "official man Unreal Engine 4"}, {"ue4women", "official women Unreal Engine 4"},
            {"military", "women Military Style Mannequins"}, {"manny", "Manny unreal engin 5"},
            {"quinn", "Quinn unreal engine 5"} };
        /// <summary>
        /// Returns null for an unknown key, a missing folder, a folder with no FBX or any IO error.
        /// Files are sorted by full path length, so the shortest match wins. With "Manny.fbx" and
        /// "Manny_Simple.fbx", simple=true gives the _Simple file and simple=false gives Manny.fbx.
        /// If every file is _Simple, fbx[0] is returned even when simple is false.
        /// </summary>
        public string FichierMannequin(string cle, bool simple)
        {
            if (cle == null || !DossiersMannequins.ContainsKey(cle)) return null;
            try
            {
                string d = Path.Combine(Mannequins, DossiersMannequins[cle]);
                if (!Directory.Exists(d)) return null;
                var fbx = Directory.GetFiles(d, "*.fbx").OrderBy(f => f.Length).ToList();
                if (fbx.Count == 0) return null;
                string simpleF = fbx.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).EndsWith("_Simple", StringComparison.OrdinalIgnoreCase));
                string lourd = fbx.FirstOrDefault(f => !Path.GetFileNameWithoutExtension(f).EndsWith("_Simple", StringComparison.OrdinalIgnoreCase));
                return simple && simpleF != null ? simpleF : (lourd ?? fbx[0]);
            }
            catch { return null; }
        }
        // S'il reste un Mixamo_Converter.exe directement dans mixamo_converter/,
        // il est rangé dans _ancien/ à côté — on ne le supprime pas.
        public void RangerAncienProgramme()
        {
            // The .config file is moved only alongside an existing exe. An older copy in _ancien
            // is deleted first because File.Move will not overwrite. An error stops the loop
            // silently, leaving any file already moved in place.
            try
            {
                string ancien = Path.Combine(Dossier, "Mixamo_Converter.exe");
                if (!File.Exists(ancien)) return;
                string dossier = Path.Combine(Dossier, "_ancien");
                Directory.CreateDirectory(dossier);
                foreach (string nom in new[] {"Mixamo_Converter.exe", "Mixamo_Converter.exe.config"})
                {
                    string src = Path.Combine(Dossier, nom), dst = Path.Combine(dossier, nom);
                    if (!File.Exists(src)) continue;
                    if (File.Exists(dst)) File.Delete(dst);
                    File.Move(src, dst);
                }
            }
            catch { }
        }
        /// <summary>
        /// CreateDirectory also creates mixamo_converter/ and does nothing for folders that already
        /// exist, so every caller can run this before touching files.
        /// </summary>
        private void Preparer() { Directory.CreateDirectory(Entree); Directory.CreateDirectory(Sortie); }
        /// <summary>
        /// Caches hashes by "path|length|write ticks" so an unchanged file is not hashed again. A
        /// file rewritten with the same size and timestamp reuses the cached hash.
        /// </summary>
        private readonly Dictionary<string, string> empreintesVues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string EmpreinteDe(string f)
        {
            FileInfo fi = new FileInfo(f);
            string cle = f + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            string h;
            if (empreintesVues.TryGetValue(cle, out h)) return h;
            h = Installeur.Empreinte(f);
            empreintesVues[cle] = h;
            return h;
        }
        /// <summary>
        /// A missing file fails. With no expected map, no entry for this name or a blank hash, any
        /// existing file passes. Otherwise the hash must equal the trimmed expected value, ignoring
        /// case. A hashing error counts as a failure.
        /// </summary>
        private bool Conforme(string f, Dictionary<string, string> attendu, string nom)
        {
            if (!File.Exists(f)) return false;
            string h; if (attendu == null || !attendu.TryGetValue(nom, out h) || String.IsNullOrWhiteSpace(h)) return true;
            try { return EmpreinteDe(f).Equals(h.Trim(), StringComparison.OrdinalIgnoreCase); } catch { return false; }
        }
        // L'exécutable et sa bibliothèque FBX SDK ensemble : l'outil n'est intact
        // que si les deux sont présents et conformes.
        public static readonly string[] FichiersOutil = { "MixamoToUE.exe", "libfbxsdk.dll" };
        /// <summary>
        /// Both tool files must pass Conforme inside DossierOutil; with attendu null this is only a
        /// presence check.
        /// </summary>
        public bool OutilIntact(Dictionary<string, string> attendu)
        {
            return FichiersOutil.All(n => Conforme(Path.Combine(DossierOutil, n), attendu, n));
        }
        /// <summary>
        /// A tool file found in IncomingFbx is copied over the installed one only when the
        /// installed copy fails the check and the incoming copy passes. Read-only is cleared so the
        /// overwrite can succeed. The incoming copy is deleted once the installed one conforms,
        /// even if it was never copied. An exception skips the remaining files.
        /// </summary>
        public void RangerOutil(Dictionary<string, string> attendu)
        {
            try
            {
                foreach (string nom in FichiersOutil)
                {
                    string src = Path.Combine(Entree, nom);
                    if (!File.Exists(src)) continue;
                    string dst = Path.Combine(DossierOutil, nom);
                    Directory.CreateDirectory(DossierOutil);
                    if (!Conforme(dst, attendu, nom) && Conforme(src, attendu, nom))
                    {
                        if (File.Exists(dst)) File.SetAttributes(dst, FileAttributes.Normal);
                        File.Copy(src, dst, true);
                    }
                    if (Conforme(dst, attendu, nom)) Effacer(src);
                }
            }
            catch { }
        }
        /// <summary>
        /// A per-user location under LocalApplicationData, separate from the mixamo_converter/
        /// working area.
        /// </summary>
        public string DossierOutil
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Config.NomDonnees, "outils", "mixamo"); }
        }
        public string Outil { get { return Path.Combine(DossierOutil, "MixamoToUE.exe"); } }
        /// <summary>
        /// Checks existence only, with no hash; ConvertirUn relies on this to pick its working
        /// folder.
        /// </summary>
        public bool OutilPresent { get { return FichiersOutil.All(f => File.Exists(Path.Combine(DossierOutil, f))); } }
        public bool Installe { get { return Directory.Exists(Entree) || OutilPresent; } }
        /// <summary>
        /// Runs on the thread pool and yields "ok", "unavailable", "offline", "failed" or
        /// "repaired".
        /// </summary>
        public Task<string> Reparer(HttpClient http, OutilCatalogue t, Action<string, int> progres = null)
        {
            return Task.Run(() => ReparerSansFenetre(http, t, progres));
        }

        async Task<string> ReparerSansFenetre(HttpClient http, OutilCatalogue t, Action<string, int> progres)
        {
            var attendu = t != null ? t.files : null;
            await verrouOutil.WaitAsync();
            try {
                // Stops early when the tool is already intact or becomes intact after RangerOutil.
                // Without a catalogue entry, a URL, or permission from
                // Config.TelechargementPermis, the result is "unavailable".
                if (OutilIntact(attendu)) return "ok"; RangerOutil(attendu); if (OutilIntact(attendu)) return "ok"; if (t == null || String.IsNullOrEmpty(t.url) || !Config.TelechargementPermis(t.url)) return "unavailable";
                // Any exception while downloading, including a bad status, a refused redirect or a
                // short body, is reported as "offline".
                string temp = Path.Combine(Config.Donnees, "telechargements", "mixamo_outil"); string zip = temp + ".zip"; try { Directory.CreateDirectory(Path.GetDirectoryName(zip)); await TelechargerOutil(http, t.url, zip, progres); } catch (Exception) { return "offline"; }
                try {
                    // If the catalogue gives a sha256, the whole archive must match it. The
                    // extraction folder is emptied before unzipping so stale files cannot be
                    // picked up.
                    if (progres != null) progres("unzip", 100); if (!String.IsNullOrWhiteSpace(t.sha256) && !String.Equals(Installeur.Empreinte(zip), t.sha256.Trim(), StringComparison.OrdinalIgnoreCase)) return "failed"; Installeur.SupprimerDossier(temp); await Task.Run(() => Installeur.DecompresserSansDanger(zip, temp)); Directory.CreateDirectory(DossierOutil);
                    // Each tool file is taken from the first match anywhere in the extracted tree
                    // and must pass its own hash. A file copied before a later one fails stays
                    // installed. The finally block removes the extraction folder and zip on every
                    // path.
                    foreach (string n in FichiersOutil) { string src = Directory.GetFiles(temp, n, SearchOption.AllDirectories).FirstOrDefault(); if (src == null || !Conforme(src, attendu, n)) return "failed"; string dst = Path.Combine(DossierOutil, n); if (File.Exists(dst)) File.SetAttributes(dst, FileAttributes.Normal); File.Copy(src, dst, true); }
                } catch (Exception) { return "failed"; } finally { Installeur.SupprimerDossier(temp); try { if (File.Exists(zip)) File.Delete(zip); } catch { } }
                // After a one-second pause, "repaired" requires the final intact check to pass.
                await Task.Delay(1000); return OutilIntact(attendu) ? "repaired" : "failed";
            }
            finally { verrouOutil.Release(); }
        }
        /// <summary>
        /// Streams the body to disk once headers arrive instead of buffering the whole response.
        /// </summary>
        static async Task TelechargerOutil(HttpClient http, string url, string fichier, Action<string, int> progres)
        {
            if (progres != null) progres("download", 0);
            using (HttpResponseMessage rep = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
                // After any redirects, the final request URI must satisfy Config.EstChezNous. A
                // missing Content-Length leaves total at 0.
                rep.EnsureSuccessStatusCode(); if (rep.RequestMessage != null && !Config.EstChezNous(rep.RequestMessage.RequestUri)) throw new IOException("redirection refusée"); long total = rep.Content.Headers.ContentLength ?? 0;
                using (Stream src = await rep.Content.ReadAsStreamAsync()) using (FileStream dst = new FileStream(fichier, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true)) {
                    byte[] buf = new byte[81920]; long recu = 0; int dernier = 0; DateTime dernierEnvoi = DateTime.Now; int lu;
                    // Percent is recu × 100 / total, for example 500,000 of 2,000,000 gives 25. It
                    // is reported only when it changes and more than 250 ms have passed. With an
                    // unknown length it stays 0 and nothing follows the initial report.
                    while ((lu = await src.ReadAsync(buf, 0, buf.Length)) > 0) { await dst.WriteAsync(buf, 0, lu); recu += lu; int pct = total > 0 ? (int)(recu * 100 / total) : 0; if (progres != null && pct != dernier && (DateTime.Now - dernierEnvoi).TotalMilliseconds > 250) { dernier = pct; dernierEnvoi = DateTime.Now; progres("download", pct); } }
                    // Completeness can be checked only when the length was announced.
                    if (total > 0 && recu != total) throw new IOException("téléchargement incomplet");
                }
            }
        }

        // Copie des FBX choisis dans IncomingFbx (avec compteurs de réussites et d'erreurs).
        public int[] Importer(IEnumerable<string> chemins)
        {
            int ok = 0, erreurs = 0;
            // Returns [successes, errors]; if the folders cannot be created, the result is [0, 0].
            try { Preparer(); } catch { return new int[2]; }
            // A null sequence is treated as empty, and at most 2000 paths are processed.
            foreach (string src in (chemins ?? Enumerable.Empty<string>()).Take(2000))
            {
                try
                {
                    FileInfo fi = new FileInfo(src);
                    // Rejected sources are missing, not .fbx, over 1 GiB, or named like a tool
                    // file.
                    if (!fi.Exists || !EstFbx(fi.Name) || fi.Length > TailleMax || FichiersOutil.Contains(fi.Name, StringComparer.OrdinalIgnoreCase)) { erreurs++; continue; }
                    // A file already inside IncomingFbx counts as a success without copying. Full
                    // paths are compared ignoring case and trailing backslashes.
                    if (String.Equals(Path.GetFullPath(fi.DirectoryName).TrimEnd('\\'), Path.GetFullPath(Entree).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) { ok++; continue; }
                    string nom = fi.Name, baseName = Path.GetFileNameWithoutExtension(fi.Name), ext = fi.Extension;
                    // On a name clash, "Run.fbx" becomes "Run (2).fbx", then "Run (3).fbx", up to
                    // 999. If still taken, the non-overwriting copy throws and is counted as an
                    // error.
                    for (int n = 2; File.Exists(Path.Combine(Entree, nom)) && n < 1000; n++) nom = baseName + " (" + n + ")" + ext;
                    // The final name must still pass NomValide because it is combined into a path.
                    if (!NomValide(nom)) { erreurs++; continue; }
                    File.Copy(fi.FullName, Path.Combine(Entree, nom), false);
                    ok++;
                }
                catch { erreurs++; }
            }
            return new[] { ok, erreurs };
        }

        // Copie des FBX convertis choisis vers le dossier d'export.
        public int Exporter(IEnumerable<string> noms, string dossier)
        {
            // Returns how many files were copied. The target folder must already exist, and at
            // most 5000 names are read. Only plain names that pass NomValide are taken from
            // OutgoingFbx. Existing targets lose read-only and are overwritten, and individual
            // failures are skipped.
            int ok = 0;
            if (String.IsNullOrEmpty(dossier) || !Directory.Exists(dossier)) return 0;
            foreach (string n in (noms ?? Enumerable.Empty<string>()).Take(5000))
            {
                if (!NomValide(n)) continue;
                string src = Path.Combine(Sortie, n);
                if (!File.Exists(src)) continue;
                try { string dst = Path.Combine(dossier, n); if (File.Exists(dst)) File.SetAttributes(dst, FileAttributes.Normal); File.Copy(src, dst, true); ok++; } catch { }
            }
            return ok;
        }

        // Noms des FBX convertis présents dans OutgoingFbx.
        public List<string> NomsConvertis()
        {
            // Unsorted .fbx names; empty when the folder is missing or cannot be read.
            try { return Directory.Exists(Sortie) ? Directory.GetFiles(Sortie).Select(Path.GetFileName).Where(EstFbx).ToList() : new List<string>(); }
            catch { return new List<string>(); }
        }

        public void Surveiller(bool actif)
        {
            // Pas encore de dossier d'outil : rien à surveiller (il est créé à
            // l'import de FBX).
            if (!actif || !Directory.Exists(Dossier))
            {
                if (surveilleEntree != null) { surveilleEntree.Dispose(); surveilleEntree = null; }
                if (surveilleSortie != null) { surveilleSortie.Dispose(); surveilleSortie = null; }
                return;
            }
            // A second activation keeps the existing watchers. Calling with false is the only way
            // to dispose them.
            if (surveilleEntree != null) return;
            // The folders are created first because a FileSystemWatcher cannot be built on a
            // missing directory.
            try { Preparer(); surveilleEntree = Observateur(Entree); surveilleSortie = Observateur(Sortie); } catch { }
        }
        private FileSystemWatcher Observateur(string dossier)
        {
            // Top level only, reacting to name changes and writes.
            FileSystemWatcher w = new FileSystemWatcher(dossier) { IncludeSubdirectories = false, NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite };
            // Change is copied to a local so an unsubscription between the null test and the call
            // cannot leave a null delegate. Renamed needs its own handler because its delegate
            // type differs.
            FileSystemEventHandler h = delegate { Action c = Change; if (c != null) c(); };
            w.Created += h; w.Deleted += h; w.Changed += h;
            w.Renamed += delegate { Action c = Change; if (c != null) c(); };
            w.EnableRaisingEvents = true;
            return w;
        }

        // État complet pour l'affichage : FBX entrants, ceux qui ont un .root,
        // et FBX convertis.
        public object Lister()
        {
            // rootModified is the subset of incoming names that have a .root beside them. Both
            // lists are sorted ignoring case. An error leaves the lists as filled so far.
            List<string> entree = new List<string>(), complets = new List<string>(), convertis = new List<string>();
            try
            {
                if (Directory.Exists(Entree))
                    foreach (string f in Directory.GetFiles(Entree).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    {
                        string n = Path.GetFileName(f);
                        if (!EstFbx(n)) continue;
                        entree.Add(n);
                        if (File.Exists(Path.Combine(Entree, Path.ChangeExtension(n, ".root")))) complets.Add(n);
                    }
                if (Directory.Exists(Sortie))
                    foreach (string f in Directory.GetFiles(Sortie).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    {
                        string n = Path.GetFileName(f);
                        if (EstFbx(n)) convertis.Add(n);
                    }
            }
            catch { }
            return new { incoming = entree, rootModified = complets, outgoing = convertis };
        }

        // Un nom de fichier FBX sûr : pas de séparateur, pas de .., pas de
        // caractère interdit (il sert à construire des chemins).
        private static bool EstFbx(string n) { return n != null && n.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Accepts 1 to 240 characters with no invalid file-name character, no "..", no leading dot
        /// and no directory part, ending in .fbx. "a\b.fbx" and "my..fbx" are both rejected.
        /// </summary>
        public static bool NomValide(string nom)
        {
            if (String.IsNullOrEmpty(nom) || nom.Length > 240) return false;
            if (nom.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || nom.Contains("..") || nom.StartsWith(".")) return false;
            return Path.GetFileName(nom) == nom && EstFbx(nom);
        }
        /// <summary>
        /// Allows 0 to 30 letters, digits, dots, underscores or hyphens without "..". An empty
        /// suffix gives "base.fbx".
        /// </summary>
        public static bool SuffixeValide(string s) { return s != null && s.Length <= 30 && Regex.IsMatch(s, @"^[A-Za-z0-9._-]*$") && !s.Contains(".."); }

        // Suppression : un converti seul (Sortie) ou un entrant avec sa racine.
        public void Supprimer(string nom, bool convertie)
        {
            // An incoming FBX is deleted after its .rot, .h and .root; Effacer ignores files that
            // are absent.
            if (!NomValide(nom)) return;
            if (convertie) { Effacer(Path.Combine(Sortie, nom)); return; }
            foreach (string ext in new[] { ".rot", ".h", ".root" }) Effacer(Path.Combine(Entree, Path.ChangeExtension(nom, ext)));
            Effacer(Path.Combine(Entree, nom));
        }

        // FBX entrant déplacé tel quel dans OutgoingFbx.
        public void Deplacer(string nom)
        {
            // Never overwrites a file in OutgoingFbx, and the settings files stay in IncomingFbx.
            if (!NomValide(nom)) return;
            try { Preparer(); string src = Path.Combine(Entree, nom), dst = Path.Combine(Sortie, nom); if (File.Exists(src) && !File.Exists(dst)) File.Move(src, dst); } catch { }
        }

        // Le .root (réglages) d'un FBX entrant — null si absent.
        public string LireRacine(string nom)
        {
            // Invalid names, a missing file and read errors all give null.
            if (!NomValide(nom)) return null;
            string f = Path.Combine(Entree, Path.ChangeExtension(nom, ".root"));
            try { return File.Exists(f) ? File.ReadAllText(f) : null; } catch { return null; }
        }
        // On n'écrit que des nombres et des espaces dans ces fichiers.
        private static bool ContenuRacineValide(string s) { return s == null || (s.Length <= 20000 && Regex.IsMatch(s, @"^[0-9\s.,\-]*$")); }
        // Sauvegarde des réglages : hauteur → .h, rotation → .rot, le tout → .root.
        public void EcrireRacine(string nom, string hauteur, string rotation, string tout)
        {
            // One invalid argument cancels the whole save. Null values pass validation because
            // they mean "remove".
            if (!NomValide(nom) || !ContenuRacineValide(hauteur) || !ContenuRacineValide(rotation) || !ContenuRacineValide(tout)) return;
            string fh = Path.Combine(Entree, Path.ChangeExtension(nom, ".h"));
            string fr = Path.Combine(Entree, Path.ChangeExtension(nom, ".rot"));
            string fk = Path.Combine(Entree, Path.ChangeExtension(nom, ".root"));
            try
            {
                // A null tout clears all three settings files.
                if (tout == null) { Effacer(fh); Effacer(fr); Effacer(fk); return; }
                // Each optional part is written or removed, and .root is always rewritten last.
                if (hauteur != null) File.WriteAllText(fh, hauteur); else Effacer(fh);
                if (rotation != null) File.WriteAllText(fr, rotation); else Effacer(fr);
                File.WriteAllText(fk, tout);
            }
            catch { }
        }

        /// <summary>
        /// Accepts "in", "out" or a mannequin key. The folder is created if needed and passed
        /// quoted to Explorer so spaces survive.
        /// </summary>
        public void OuvrirDossier(string cle)
        {
            string dossier = null;
            if (cle == "in") dossier = Entree;
            else if (cle == "out") dossier = Sortie;
            else if (cle != null && DossiersMannequins.ContainsKey(cle)) dossier = Path.Combine(Mannequins, DossiersMannequins[cle]);
            if (dossier == null) return;
            try { Directory.CreateDirectory(dossier); Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dossier + "\"") { UseShellExecute = true }); }
            catch { }
        }
        /// <summary>
        /// Read-only is cleared first so Delete can succeed; missing files and errors are ignored.
        /// </summary>
        private static void Effacer(string f) { try { if (File.Exists(f)) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } } catch { } }

        // Conversion des FBX désignés (noms de fichiers dans IncomingFbx) un à
        // un : un échec est signalé dans son résultat et on passe au suivant
        // au lieu de plomber tout le lot.
        public async Task<List<ResultatAnim>> Convertir(List<string> noms, string suffixe, Action<ResultatAnim> parFichier)
        {
            List<ResultatAnim> res = new List<ResultatAnim>();
            // A call made while Occupe is set gets an empty list. The finally block resets the
            // flag even when an exception escapes, for example when noms is null.
            if (Occupe) return res;
            Occupe = true;
            try
            {
                Preparer();
                // An invalid suffix becomes ".UE", so "Run.fbx" ends up as "Run.UE.fbx".
                if (!SuffixeValide(suffixe)) suffixe = ".UE";
                foreach (string nom in noms)
                {
                    if (!NomValide(nom)) continue;
                    // Files run one after another, each on the thread pool, and parFichier
                    // receives each result as soon as it is ready.
                    ResultatAnim r = await Task.Run(() => ConvertirUn(nom, suffixe));
                    res.Add(r);
                    if (parFichier != null) parFichier(r);
                }
            }
            finally { Occupe = false; }
            return res;
        }

        private ResultatAnim ConvertirUn(string nom, string suffixe)
        {
            ResultatAnim r = new ResultatAnim { name = nom };
            StringBuilder sb = new StringBuilder();
            // The converter runs from IncomingFbx only when the installed copy is incomplete and
            // both tool files sit in IncomingFbx; otherwise it runs from DossierOutil. Only
            // presence is checked here.
            string travail = OutilPresent || !FichiersOutil.All(f => File.Exists(Path.Combine(Entree, f))) ? DossierOutil : Entree;
            try
            {
                // These messages are kept unprefixed by the catch below.
                if (!File.Exists(Path.Combine(travail, "MixamoToUE.exe"))) throw new FileNotFoundException("MixamoToUE.exe not found (often quarantined by the antivirus)");
                if (!File.Exists(Path.Combine(travail, "libfbxsdk.dll"))) throw new FileNotFoundException("libfbxsdk.dll not found (often quarantined by the antivirus)");
                // Spaces are removed from the name, so "Run Fast.fbx" becomes "RunFast.fbx". An
                // existing target raises IOException before anything moves. Renamed files stay
                // renamed even if the conversion later fails.
                string n = nom.Replace(" ", "");
                string src = Path.Combine(Entree, nom);
                if (!File.Exists(src)) throw new FileNotFoundException("file not found: " + nom);
                // Espaces retirés du nom, avec le .h/.rot/.root renommés dans le
                // même mouvement.
                if (n != nom)
                {
                    string ndst = Path.Combine(Entree, n);
                    if (File.Exists(ndst)) throw new IOException("a file is already named " + n);
                    File.Move(src, ndst);
                    foreach (string ext in new[] { ".rot", ".h", ".root" })
                    {
                        string a = Path.Combine(Entree, Path.ChangeExtension(nom, ext));
                        string b = Path.Combine(Entree, Path.ChangeExtension(n, ext));
                        // A settings file is moved only when none already has the new name.
                        if (File.Exists(a) && !File.Exists(b)) File.Move(a, b);
                    }
                }
                // Le .exe sort "base.UE.fbx", en exigeant le .h/.rot/.root de
                // même base à côté de lui. En mode autonome, ces réglages
                // d'IncomingFbx sont copiés juste le temps de la conversion,
                // puis retirés du dossier de l'outil.
                string basename = n.Substring(0, n.Length - 4);
                // Records the settings copies placed in the tool folder so they can be removed
                // afterwards. A setting absent from IncomingFbx is deleted there so a stale one is
                // not used.
                List<string> temporaires = new List<string>();
                if (travail != Entree)
                    foreach (string ext in new[] { ".rot", ".h", ".root" })
                    {
                        string a = Path.Combine(Entree, basename + ext), b = Path.Combine(travail, basename + ext);
                        try { if (File.Exists(a)) { File.Copy(a, b, true); temporaires.Add(b); } else Effacer(b); } catch { }
                    }
                // The argument is the quoted full path of the FBX with spaces removed, and the
                // working directory is mixamo_converter/.
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(travail, "MixamoToUE.exe"), "\"" + Path.Combine(Entree, n) + "\"")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    WorkingDirectory = Dossier
                };
                int code;
                using (Process p = new Process()) {
                p.StartInfo = psi;
                StringBuilder sortie = new StringBuilder(), erreur = new StringBuilder();
                // Both streams are read asynchronously so neither pipe fills and stalls the
                // converter. Handlers run on pool threads, so each builder is locked.
                p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (sortie) sortie.AppendLine(e.Data); };
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (erreur) erreur.AppendLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // 600,000 ms is ten minutes; the process is killed and the file is reported as
                // timed out.
                if (!p.WaitForExit(600000)) { try { p.Kill(); } catch { } throw new TimeoutException("the conversion took longer than 10 minutes"); }
                // The parameterless wait also waits until the redirected output has been fully
                // delivered.
                p.WaitForExit();   // pour être sûr de recevoir toute la sortie
                code = p.ExitCode;
                // NUL characters are stripped, and standard error is appended after standard
                // output on a new line.
                sb.Append(sortie.ToString().Replace("\0", "").Trim());
                string err = erreur.ToString().Replace("\0", "").Trim();
                if (err != "") sb.Append(sb.Length > 0 ? "\n" : "").Append(err);
                }
                foreach (string f in temporaires) Effacer(f);
                // Le fichier généré "base.UE.fbx" se trouve soit dans IncomingFbx,
                // soit dans le dossier de l'outil.
                string genere = Path.Combine(Entree, basename + ".UE.fbx");
                // The output is looked for in IncomingFbx first, then in the working folder.
                if (!File.Exists(genere) && File.Exists(Path.Combine(travail, basename + ".UE.fbx"))) genere = Path.Combine(travail, basename + ".UE.fbx");
                // A plain Exception carries the converter's log and exit code, and the catch
                // leaves its message unprefixed.
                if (!File.Exists(genere)) throw new Exception((sb.Length > 0 ? sb.ToString() : "no output file") + "\n(exit code " + code + ")");
                // "RunFast.fbx" with suffix ".UE" becomes "RunFast.UE.fbx" in OutgoingFbx,
                // replacing any older file of that name.
                string final = Path.Combine(Sortie, basename + suffixe + ".fbx");
                Effacer(final);
                File.Move(genere, final);
                SupprimerTexturesExtraites();
                // On success the converter's log is still returned in error for display.
                r.ok = true; r.error = sb.ToString();
            }
            catch (Exception ex) { r.ok = false; string msg = ex.Message; if (!(ex is FileNotFoundException) && !(ex is TimeoutException) && ex.GetType() != typeof(Exception)) msg = ex.GetType().Name + " : " + msg; r.error = msg; }
            // Other exception types get their type name prefixed, for example "IOException : a
            // file is already named RunFast.fbx".
            return r;
        }

        // Les textures extraites à la conversion (dossiers *.fbm) sont
        // supprimées d'IncomingFbx et du dossier de l'outil.
        private void SupprimerTexturesExtraites()
        {
            // Removes every *.fbm folder in both places, not only the one from this file, and
            // ignores failures. It runs only after a successful conversion.
            try
            {
                foreach (string d in Directory.GetDirectories(Entree, "*.fbm")) Installeur.SupprimerDossier(d);
                if (Directory.Exists(DossierOutil))
                    foreach (string d in Directory.GetDirectories(DossierOutil, "*.fbm")) Installeur.SupprimerDossier(d);
            }
            catch { }
        }
    }
}
