using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace SelviNex
{
    // Une installation qui a échoué. Code = ce que l'interface sait traduire
    // (network, hash, disk, unavailable, busy, cancelled, unknown).
    public class ErreurInstallation : Exception
    {
        public string Code;
        public ErreurInstallation(string code, string message = null, Exception inner = null)
            : base(message ?? code, inner) { Code = code; }
    }

    // Ce qui pousse la barre de progression. pourcent == 0 tant que la taille
    // n'est pas connue.
    public class Progression
    {
        public string id;
        public bool demo;
        public string etape;       // download | unzip
        public int pourcent;
        public long recu;
        public long total;
    }

    /// <summary>
    /// Télécharge, décompresse et pose les produits dans l'arborescence.
    /// Un dossier ne devient officiel qu'une fois son zip entièrement décompressé
    /// sous un nom temporaire puis copié : un AUREO à moitié décompressé
    /// n'a pas sa license.db, donc "téléchargé" mais inutilisable.
    /// </summary>
    public class Installeur
    {
        readonly HttpClient http;
        /// <summary>
        /// A fresh source is made for each install or launcher update and reset to null afterwards,
        /// so Arreter does nothing while idle.
        /// </summary>
        CancellationTokenSource annulation;
        public string EnCours;          // id du produit en cours d'installation
        public bool EnCoursDemo;

        public event Action<Progression> Progres;

        public Installeur(HttpClient client) { http = client; }

        public void Arreter()
        {
            try { if (annulation != null) annulation.Cancel(); } catch { }
        }

        string DossierTelechargements
        {
            get
            {
                string d = Path.Combine(Config.Donnees, "telechargements");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        // --- état ---

        public static bool EstInstalle(Produit p, EtatProduit e, bool demo)
        {
            // A refused demo folder is replaced by a path Directory.Exists reports as absent, so
            // it counts as not installed.
            if (demo)
                return p.demo != null && e.demo != "" && Directory.Exists(Config.CheminSur(p.demo.folder) ?? "\0");
            if (e.version == "" || string.IsNullOrEmpty(p.folder)) return false;
            string d = Config.CheminSur(p.folder);
            return d != null && Directory.Exists(d);
        }

        // Vraies versions : "1.22.9" > "1.3.0". On pose la clé (et la détection de
        // mise à jour du catalogue) sur ComparerVersions, pas sur ==.
        public static bool AUneMiseAJour(Produit p, EtatProduit e, bool demo)
        {
            return EstInstalle(p, e, demo) && Config.ComparerVersions(demo ? e.demo : e.version, demo ? p.demo.version : p.version) < 0;
        }

        // --- produit complet ---

        // etat : mémoire de ce qui est posé (sera enregistré par l'appelant).
        public async Task Installer(Produit p, EtatProduit e, bool demo, Action enregistrer)
        {
            // One install at a time. EnCours is cleared in the finally block, so a failed install
            // does not leave the launcher busy.
            if (EnCours != null) throw new ErreurInstallation("busy");
            if (!p.Disponible) throw new ErreurInstallation("unavailable");
            EnCours = p.id;
            EnCoursDemo = demo;
            annulation = new CancellationTokenSource();
            try
            {
                if (demo)
                {
                    if (p.demo == null || p.demo.zip == null) throw new ErreurInstallation("unavailable");
                    await InstallationComplete(p.id, true, p.demo.folder, p.demo.zip, false, null);
                    // clé = version du catalogue, pas le tag du GitHub : "v1.3.0" != "1.3.0"
                    // provoquait une mise à jour proposée à l'infini.
                    e.demo = p.demo.version ?? "";
                    enregistrer();
                    return;
                }
                if (!p.AUnJeuComplet) throw new ErreurInstallation("unavailable");

                // Produit déjà posé et correctifs plus récents que ma version :
                // on les applique dans l'ordre. Sinon on reprend le jeu complet.
                var correctifs = (p.patches ?? new List<Correctif>())
                    .Where(c => c != null && Config.ComparerVersions(c.version, e.version) > 0)
                    .OrderBy(c => c.version, Comparer<string>.Create(Config.ComparerVersions)).ToList();
                // Patches run only on an installed product. They are sorted with ComparerVersions:
                // installed 1.2.0 with patches 1.10.0, 1.3.0 and 1.1.0 applies 1.3.0, then 1.10.0.
                if (EstInstalle(p, e, false) && correctifs.Count > 0)
                {
                    foreach (var c in correctifs)
                    {
                        await AppliquerCorrectif(p.id, c);
                        // Saved after each patch, so an interrupted run resumes at the next patch
                        // instead of reapplying finished ones.
                        e.version = c.version;
                        enregistrer();
                    }
                    // clean:false => les correctifs ne touchent pas la version posée :
                    // sans rattrapage la clé restait en retard et l'app ré-affichait
                    // "mise à jour disponible" sans fin.
                    if (Config.ComparerVersions(e.version, p.version) < 0) { e.version = p.version; enregistrer(); }
                    return;
                }
                // Also taken when no patch is newer than the installed version.
                await InstallationComplete(p.id, false, p.folder, p.zip, p.clean, p.keep);
                // p.version (catalogue), jamais p.tag : "v1.3.0" posé dans l'état
                // provoquait "1.3.0 != v1.3.0" -> mise à jour sans fin.
                e.version = p.version ?? "";
                enregistrer();
            }
            finally { EnCours = null; annulation = null; }
        }

        // Un dossier refusé par CheminSur arrête l'installation avant tout téléchargement.
        async Task InstallationComplete(string id, bool demo, string folder, Fichier zip, bool clean, List<string> keep)
        {
            string dossier = Config.CheminSur(folder);
            if (dossier == null) throw new ErreurInstallation("unknown", "dossier refusé : " + folder);
            string fichier = await Telecharger(id, demo, zip);
            // Example: id "aureo" as a demo extracts to "aureo_demo_x". It is emptied first so
            // leftovers from an aborted run are not copied.
            string temp = Path.Combine(DossierTelechargements, Nom(id) + (demo ? "_demo" : "") + "_x");
            // Only ErreurInstallation keeps its code; any other failure in this block is reported
            // as disk.
            try
            {
                Signaler(id, demo, "unzip", 100, 0, 0);
                await Task.Run(() => SupprimerDossier(temp));
                await Task.Run(() => DecompresserSansDanger(fichier, temp));
                // Emptying happens only after the zip extracted fully, so a broken zip leaves the
                // existing install in place.
                if (clean && Directory.Exists(dossier))
                    await Task.Run(() => ViderSauf(dossier, keep));
                // Copies into Racine, not into dossier: each file lands at Racine plus its path
                // inside the zip.
                await Task.Run(() => CopierArbre(temp, Config.Racine));
            }
            catch (ErreurInstallation) { throw; }
            catch (Exception ex) { throw new ErreurInstallation("disk", ex.Message, ex); }
            finally
            {
                // The extracted folder and the zip are removed whether the install succeeded or
                // not; a failed delete is ignored.
                await Task.Run(() => SupprimerDossier(temp));
                try { File.Delete(fichier); } catch { }
            }
        }

        async Task AppliquerCorrectif(string id, Correctif c)
        {
            string cible = Config.CheminSur(c.path);
            if (cible == null) throw new ErreurInstallation("unknown", "dossier refusé : " + c.path);
            string fichier = await Telecharger(id, false, new Fichier { url = c.url, sha256 = c.sha256 });
            try
            {
                Signaler(id, false, "unzip", 100, 0, 0);
                Directory.CreateDirectory(cible);
                // le correctif est repoussable : on retire d'abord ce qu'il a
                // posé la dernière fois (sinon le vieil .dll reste à côté du neuf).
                if (!string.IsNullOrEmpty(c.file))
                {
                    // Only the file name of c.file is kept, so the lookup stays directly inside
                    // cible.
                    string poses = Path.Combine(cible, Path.GetFileName(c.file));
                    if (File.Exists(poses)) File.Delete(poses);
                }
                // Patches extract straight into the target and overwrite files in place, without a
                // temporary folder.
                await Task.Run(() => DecompresserSansDanger(fichier, cible));
            }
            catch (ErreurInstallation) { throw; }
            catch (Exception ex) { throw new ErreurInstallation("disk", ex.Message, ex); }
            finally { try { File.Delete(fichier); } catch { } }
        }

        // Le fichier est posé sous un nom TEMPORAIRE et seulement renommé une fois
        // complet, puis vérifié par somme : un arrêt en plein téléchargement ne
        // laisse pas un zip tronqué que la prochaine installation réutiliserait.
        async Task<string> Telecharger(string id, bool demo, Fichier f)
        {
            if (f == null || !Config.TelechargementPermis(f.url)) throw new ErreurInstallation("unavailable", "adresse refusée");
            // One fixed name per product, so each download replaces the previous zip.
            string fichier = Path.Combine(DossierTelechargements, Nom(id) + (demo ? "_demo" : "") + ".zip");
            // jusqu'à 3 essais (2000 puis 5000 ms) : les réseaux instables lâchent
            // en plein transfert
            Exception derniere = null;
            // Three attempts: at once, then after 2 s, then after 5 s. A success clears derniere.
            foreach (int attente in new[] { 0, 2000, 5000 })
            {
                try
                {
                    annulation.Token.ThrowIfCancellationRequested();
                    if (attente > 0) await Task.Delay(attente, annulation.Token);
                    await TelechargerUneFois(id, demo, f.url, fichier); derniere = null; break;
                }
                catch (OperationCanceledException) { throw new ErreurInstallation("cancelled"); }
                catch (ErreurInstallation) { throw; }
                catch (Exception ex) { derniere = ex; }
            }
            if (annulation.IsCancellationRequested) throw new ErreurInstallation("cancelled");
            if (derniere != null) throw new ErreurInstallation("network", derniere.Message, derniere);
            if (!string.IsNullOrWhiteSpace(f.sha256))
            {
                string empreinte = await Task.Run(() => Empreinte(fichier));
                // Empreinte gives 64 lowercase hex digits; the catalog value is trimmed and
                // compared case-insensitively.
                if (!string.Equals(empreinte, f.sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // Removed so a zip with the wrong sum is never reused.
                    try { File.Delete(fichier); } catch { }
                    throw new ErreurInstallation("hash");
                }
            }
            return fichier;
        }

        async Task TelechargerUneFois(string id, bool demo, string url, string fichier)
        {
            string partiel = fichier + ".part";
            // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory
            // first.
            using (var rep = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, annulation.Token))
            {
                rep.EnsureSuccessStatusCode();
                // jamais de redirection hors serveur : une adresse
                // volée ne doit pas pouvoir poser un zip arbitraire sur le PC
                if (rep.RequestMessage != null && !Config.EstChezNous(rep.RequestMessage.RequestUri))
                    throw new ErreurInstallation("unavailable", "redirection refusée");
                // Zero when the server sends no length. The percent then stays 0 and the size
                // check below is skipped.
                long total = rep.Content.Headers.ContentLength ?? 0;
                using (var src = await rep.Content.ReadAsStreamAsync())
                using (var dst = new FileStream(partiel, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                {
                    var buf = new byte[81920];
                    long recu = 0; int dernier = -1; DateTime dernierEnvoi = DateTime.MinValue;
                    int lu;
                    while ((lu = await src.ReadAsync(buf, 0, buf.Length, annulation.Token)) > 0)
                    {
                        await dst.WriteAsync(buf, 0, lu, annulation.Token);
                        recu += lu;
                        // Example: 40,960,000 of 81,920,000 bytes gives 50. The multiplication
                        // comes first so integer division does not round every chunk down to 0.
                        int pc = total > 0 ? (int)(recu * 100 / total) : 0;
                        // At most one report per 250 ms, and only when the percent changed. With
                        // an unknown total, only the first report is sent.
                        if (pc != dernier && (DateTime.Now - dernierEnvoi).TotalMilliseconds > 250)
                        { dernier = pc; dernierEnvoi = DateTime.Now; Signaler(id, demo, "download", pc, recu, total); }
                    }
                    // flush/close fait dans le using ; un fichier tronqué ne doit jamais sortir d'ici
                    if (total > 0 && recu != total) throw new IOException("téléchargement incomplet");
                }
            }
            // File.Move throws if the target exists, hence the delete. The final name only ever
            // holds a complete download.
            if (File.Exists(fichier)) File.Delete(fichier);
            File.Move(partiel, fichier);
        }

        void Signaler(string id, bool demo, string etape, int pc, long recu, long total)
        {
            // The handler is copied first, so a subscriber leaving between the test and the call
            // cannot cause a null call.
            var h = Progres; if (h != null) h(new Progression { id = id, demo = demo, etape = etape, pourcent = pc, recu = recu, total = total });
        }

        // --- outils ---

        public static string Empreinte(string fichier)
        {
            using (var sha = SHA256.Create())
            using (var f = File.OpenRead(fichier))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        // Aucune entrée du zip ne doit pouvoir sortir du dossier cible
        // (zip-slip) : AUREO vient du réseau, il n'y a pas de raison d'avoir confiance.
        public static void DecompresserSansDanger(string zip, string destination)
        {
            // The trailing separator makes the prefix test exact: "C:\dest\" does not match
            // "C:\dest2\file".
            string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(root);
            using (var z = ZipFile.OpenRead(zip))
                foreach (var e in z.Entries)
                {
                    // GetFullPath resolves "..", so an entry "..\..\x.dll" ends up above root and
                    // is refused.
                    string cible = Path.GetFullPath(Path.Combine(root, e.FullName.Replace('/', '\\')));
                    if (!cible.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new ErreurInstallation("hash", "chemin refusé dans le zip");
                    // Directory entries end in a slash and have an empty Name.
                    if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\") || e.Name == "")
                        Directory.CreateDirectory(cible);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(cible));
                        e.ExtractToFile(cible, true);
                    }
                }
        }

        // Copie fusion : les fichiers du zip écrasent ceux déjà en place.
        public static void CopierArbre(string source, string destination)
        {
            // Substring assumes every enumerated path starts with source exactly as passed.
            // Example: source C:\d\aureo_x with file C:\d\aureo_x\AUREO\a.dll gives
            // destination\AUREO\a.dll.
            foreach (string d in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(destination, d.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar)));
            foreach (string f in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string cible = Path.Combine(destination, f.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(cible));
                // un fichier en lecture seule refuserait d'être écrasé
                if (File.Exists(cible)) File.SetAttributes(cible, FileAttributes.Normal);
                File.Copy(f, cible, true);
            }
        }

        // Efface le contenu du dossier sauf les noms listés dans keep.
        public static void ViderSauf(string dossier, List<string> keep)
        {
            // Keep names are trimmed of spaces and slashes and compared case-insensitively with
            // top-level names only. "saves/" keeps the folder saves; a nested path never matches.
            var garder = new HashSet<string>((keep ?? new List<string>()).Select(k => (k ?? "").Trim().Trim('\\', '/')), StringComparer.OrdinalIgnoreCase);
            foreach (string f in Directory.GetFiles(dossier))
                if (!garder.Contains(Path.GetFileName(f))) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
            foreach (string d in Directory.GetDirectories(dossier))
                if (!garder.Contains(Path.GetFileName(d))) SupprimerDossier(d);
        }

        // lecture seule = impossible à supprimer en Windows normal
        public static void SupprimerDossier(string d)
        {
            try
            {
                if (!Directory.Exists(d)) return;
                foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                    File.SetAttributes(f, FileAttributes.Normal);
                Directory.Delete(d, true);
            }
            catch { }   // un .exe encore ouvert garde son verrou : on laisse en place
        }

        static string Nom(string id)
        {
            // Keeps only letters, digits and underscores, so the id cannot add separators to a
            // file name. "aureo-2.0" becomes "aureo20"; null gives "x".
            return new string((id ?? "x").Where(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray());
        }

        // --- suppression / lancement ---

        public static void Desinstaller(Produit p, EtatProduit e, bool demo)
        {
            if (demo)
            {
                string d = p.demo != null ? Config.CheminSur(p.demo.folder) : null;
                if (d != null) SupprimerDossier(d);
                // The recorded version is cleared even when the folder was refused or could not be
                // deleted.
                e.demo = "";
                return;
            }
            string rep = Config.CheminSur(p.folder);
            if (rep != null && Directory.Exists(rep))
            {
                // With a keep list, the product folder itself stays and holds the kept entries.
                if (p.keep != null && p.keep.Count > 0) ViderSauf(rep, p.keep);
                else SupprimerDossier(rep);
            }
            e.version = "";
        }

        public static bool Lancer(Produit p, bool demo)
        {
            string dossier = demo ? (p.demo != null ? p.demo.folder : null) : p.folder;
            string exe = demo ? (p.demo != null ? p.demo.exe : null) : p.exe;
            if (string.IsNullOrEmpty(dossier) || string.IsNullOrEmpty(exe)) return false;
            // A path refused by CheminSur makes the launch return false.
            string fichier = Config.CheminSur(dossier.TrimEnd('\\', '/') + "\\" + exe);
            if (fichier == null || !fichier.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(fichier)) return false;
            // The working directory is the exe's own folder, so the product's relative paths
            // resolve there.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fichier)
            { WorkingDirectory = Path.GetDirectoryName(fichier), UseShellExecute = true });
            return true;
        }

        // --- mise à jour du launcher ---

        // Zip vérifié par somme avant d'être décompressé :
        // un zip coupé en plein vol ne remplace jamais le fichier courant.
        public async Task MettreAJourLauncher(InfoLauncher info)
        {
            // One operation at a time, as in Installer. Setting EnCours makes a product install
            // started meanwhile fail as busy.
            if (EnCours != null) throw new ErreurInstallation("busy");
            annulation = new CancellationTokenSource();
            EnCours = "LAUNCHER";
            try
            {
                string zip = await Telecharger("LAUNCHER", false, new Fichier { url = info.url, sha256 = info.sha256 });
                Signaler("LAUNCHER", false, "unzip", 100, 0, 0);
                await Task.Run(() =>
                {
                    string temp = Path.Combine(DossierTelechargements, "LAUNCHER_x");
                    SupprimerDossier(temp);
                    DecompresserSansDanger(zip, temp);
                    // le nouveau launcher remplace les fichiers un par un : l'ancien
                    // fichier est supprimé, ou renommé en .old s'il est verrouillé
                    // (exe en marche)
                    foreach (string f in Directory.GetFiles(temp, "*", SearchOption.AllDirectories))
                    {
                        // Same mapping as CopierArbre: Racine plus the path inside the zip.
                        string cible = Path.Combine(Config.Racine, f.Substring(temp.Length).TrimStart(Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(cible));
                        if (File.Exists(cible))
                        {
                            // A running exe cannot be deleted but can be renamed, so a failed
                            // delete falls back to a .old name that NettoyerAnciens removes.
                            try { File.SetAttributes(cible, FileAttributes.Normal); File.Delete(cible); }
                            catch
                            {
                                string old = cible + ".old";
                                // An earlier .old is removed first, because File.Move fails when
                                // the target exists.
                                if (File.Exists(old)) File.Delete(old);
                                File.Move(cible, old);
                            }
                        }
                        File.Copy(f, cible, true);
                    }
                    SupprimerDossier(temp); try { File.Delete(zip); } catch { }
                    // le nouvel exe est déjà posé ; l'actuel reste tant que ce process vit
                });
            }
            finally { EnCours = null; annulation = null; }
        }

        // Supprime les restes d'une mise à jour précédente (exe renommé en .old).
        public static void NettoyerAnciens()
        {
            try
            {
                // Only the top level of Racine is searched. Files that are still locked stay for a
                // later run.
                foreach (string f in Directory.GetFiles(Config.Racine, "*.old", SearchOption.TopDirectoryOnly))
                    try { File.Delete(f); } catch { }
            }
            catch { }
        }
    }

    // Ce que rapporte une animation (lancer/reprendre) : __TL_ANIM__: {name, ok, error}
    public class ResultatAnim { public string name; public bool ok; public string error; }
}
