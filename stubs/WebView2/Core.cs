// Doublure du runtime WebView2 (Microsoft Edge WebView2, absent de ces machines) : les types de
// Microsoft.Web.WebView2.Core que src/ emploie, sous les noms et signatures du vrai paquet. Elle fait
// pour de vrai la part du navigateur qu'elle peut (requêtes GET, cache, téléchargements) ; la part de
// la page (messages, liens, fenêtres, permissions) lui vient de l'entrée standard, voir Page.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Doublure;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// This stub holds no options, and CreateAsync ignores whatever is passed, whereas the
    /// runtime's options carry settings such as additional browser arguments and language.
    /// </summary>
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        const string Version = "120.0.2210.91 (doublure)";
        internal static CoreWebView2Environment Dernier;
        internal readonly string DossierProfil;
        internal readonly List<CoreWebView2> Vues = new List<CoreWebView2>();

        CoreWebView2Environment(string dossier) { DossierProfil = dossier; }

        public string BrowserVersionString { get { return Version; } }

        /// <summary>
        /// This returns a fixed version string and ignores both arguments, where the real method
        /// reports the installed runtime's version and throws when none is found.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Version;
        }

        /// <summary>
        /// This completes synchronously and ignores browserExecutableFolder and options. Unlike the
        /// real method, it also records the environment as the one that standard-input page actions
        /// target and starts the thread that reads them.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            string dossier = Path.Combine(userDataFolder ?? AppDomain.CurrentDomain.BaseDirectory, "EBWebView");
            Directory.CreateDirectory(dossier);
            var env = new CoreWebView2Environment(dossier);
            Dernier = env;
            Page.DemarrerLecture();
            return Task.FromResult(env);
        }

        internal CoreWebView2 Vue(int numero)
        {
            lock (Vues) return numero >= 1 && numero <= Vues.Count ? Vues[numero - 1] : null;
        }
    }

    /// <summary>
    /// This stub acts only on UserAgent and IsWebMessageEnabled. The other flags are kept but
    /// change nothing, unlike the runtime, where they govern host objects, dev tools, the status
    /// bar, zoom and so on.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsNonClientRegionSupportEnabled { get; set; }
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Safari/537.36 Edg/120.0.0.0";
    }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds { DiskCache = 256 }

    public class CoreWebView2Profile
    {
        readonly string cache;
        internal CoreWebView2Profile(string dossierProfil) { cache = Path.Combine(dossierProfil, "Default", "Cache"); }

        internal string Cache { get { return cache; } }

        public string DefaultDownloadFolderPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            return Task.Run(() =>
            {
                // Only the disk-cache kind does anything here, and only files directly in the
                // cache folder are deleted, whereas the runtime clears every kind requested,
                // cookies and storage included.
                if ((dataKinds & CoreWebView2BrowsingDataKinds.DiskCache) == 0 || !Directory.Exists(cache)) return;
                foreach (string f in Directory.GetFiles(cache)) File.Delete(f);
            });
        }
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0, ServerUnreachable = 6, Timeout = 7, ConnectionAborted = 9, ConnectionReset = 10,
        Disconnected = 11, CannotConnect = 12, HostNameNotResolved = 13
    }

    public enum CoreWebView2PermissionKind
    {
        UnknownPermission = 0, Microphone = 1, Camera = 2, Geolocation = 3, Notifications = 4,
        OtherSensors = 5, ClipboardRead = 6
    }

    public enum CoreWebView2PermissionState { Default = 0, Allow = 1, Deny = 2 }

    /// <summary>Retient une suite jusqu'à ce que le gestionnaire et chaque report l'aient lâchée.</summary>
    internal class Attente
    {
        int prises = 1;
        readonly Action suite;
        internal Attente(Action suite) { this.suite = suite; }
        internal void Prendre() { prises++; }
        internal void Lacher() { if (--prises == 0) suite(); }
    }

    public class CoreWebView2Deferral
    {
        readonly Attente attente;
        readonly SynchronizationContext fil;
        bool fait;
        internal CoreWebView2Deferral(Attente a, SynchronizationContext f) { attente = a; fil = f; a.Prendre(); }

        public void Complete()
        {
            if (fait) return;
            fait = true;
            fil.Post(delegate { attente.Lacher(); }, null);
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong id) { Uri = uri; NavigationId = id; }
        public string Uri { get; private set; }
        public ulong NavigationId { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs { }

    public class CoreWebView2ContentLoadingEventArgs : EventArgs
    {
        internal CoreWebView2ContentLoadingEventArgs(ulong id) { NavigationId = id; }
        public ulong NavigationId { get; private set; }
    }

    public class CoreWebView2DOMContentLoadedEventArgs : EventArgs
    {
        internal CoreWebView2DOMContentLoadedEventArgs(ulong id) { NavigationId = id; }
        public ulong NavigationId { get; private set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(ulong id, bool ok, CoreWebView2WebErrorStatus statut)
        { NavigationId = id; IsSuccess = ok; WebErrorStatus = statut; }
        public ulong NavigationId { get; private set; }
        public bool IsSuccess { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        readonly Attente attente;
        readonly SynchronizationContext fil;
        internal CoreWebView2NewWindowRequestedEventArgs(string uri, Attente a, SynchronizationContext f) { Uri = uri; attente = a; fil = f; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() { return new CoreWebView2Deferral(attente, fil); }
    }

    public class CoreWebView2File
    {
        internal CoreWebView2File(string chemin) { Path = chemin; }
        public string Path { get; private set; }
    }

    public class CoreWebView2ObjectCollectionView : IReadOnlyList<object>
    {
        readonly List<object> objets;
        internal CoreWebView2ObjectCollectionView(List<object> liste) { objets = liste; }
        public object this[int index] { get { return objets[index]; } }
        public int Count { get { return objets.Count; } }
        public IEnumerator<object> GetEnumerator() { return objets.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return objets.GetEnumerator(); }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json, List<object> objets)
        { Source = source; WebMessageAsJson = json; AdditionalObjects = new CoreWebView2ObjectCollectionView(objets); }
        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
        public CoreWebView2ObjectCollectionView AdditionalObjects { get; private set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind genre) { Uri = uri; PermissionKind = genre; }
        public string Uri { get; private set; }
        public CoreWebView2PermissionKind PermissionKind { get; private set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        readonly Attente attente;
        readonly SynchronizationContext fil;
        internal CoreWebView2DownloadStartingEventArgs(string chemin, Attente a, SynchronizationContext f) { ResultFilePath = chemin; attente = a; fil = f; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public CoreWebView2Deferral GetDeferral() { return new CoreWebView2Deferral(attente, fil); }
    }

    public class CoreWebView2
    {
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        static long derniereNavigation;

        internal readonly int Numero;
        internal readonly SynchronizationContext Fil;
        internal readonly List<string> Trafic = new List<string>();
        internal event Action Change;
        readonly Dictionary<string, string> scripts = new Dictionary<string, string>();
        ulong navigationCourante;
        string derniereHtml = "";

        internal CoreWebView2(CoreWebView2Environment env, SynchronizationContext fil)
        {
            Fil = fil;
            Profile = new CoreWebView2Profile(env.DossierProfil);
            lock (env.Vues) { env.Vues.Add(this); Numero = env.Vues.Count; }
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; private set; }
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2ContentLoadingEventArgs> ContentLoading;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2DOMContentLoadedEventArgs> DOMContentLoaded;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<object> WindowCloseRequested;

        // ---------------- la part du navigateur

        public void Navigate(string uri) { Naviguer(new Uri(uri).AbsoluteUri, null); }

        public void NavigateToString(string htmlContent)
        {
            Naviguer("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)), htmlContent);
        }

        public void Reload() { Naviguer(Source, Source.StartsWith("data:") ? derniereHtml : null); }

        /// <summary>
        /// This only logs the message, whereas the runtime delivers it to the page's chrome.webview
        /// message listeners.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) { Noter("post " + webMessageAsJson); }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            string id = Guid.NewGuid().ToString();
            // Scripts are stored but never run on any document in this stub; only their count
            // shows up in the navigation log line.
            scripts[id] = javaScript;
            return Task.FromResult(id);
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id) { scripts.Remove(id); }

        // Comme le vrai : NavigationStarting vient après le retour de Navigate, sur le fil de la fenêtre.
        void Naviguer(string adresse, string html)
        {
            ulong id = (ulong)Interlocked.Increment(ref derniereNavigation);
            Fil.Post(delegate
            {
                var debut = new CoreWebView2NavigationStartingEventArgs(adresse, id);
                if (NavigationStarting != null) NavigationStarting(this, debut);
                if (debut.Cancel) { Noter("nav " + adresse + " cancelled"); return; }
                navigationCourante = id;
                // Any address that is not http or https, file: and about: included, completes at
                // once with an empty body unless HTML was given, where the runtime would load the
                // resource.
                if (html != null || !(adresse.StartsWith("http:") || adresse.StartsWith("https:")))
                {
                    Terminer(id, adresse, html ?? "", null);
                    return;
                }
                string agent = Settings.UserAgent;
                Task.Run(async () =>
                {
                    string corps = null;
                    CoreWebView2WebErrorStatus? echec = null;
                    try
                    {
                        using (var demande = new HttpRequestMessage(HttpMethod.Get, adresse))
                        {
                            demande.Headers.TryAddWithoutValidation("User-Agent", agent);
                            using (var rep = await Http.SendAsync(demande))
                            {
                                if (rep.IsSuccessStatusCode) corps = await rep.Content.ReadAsStringAsync();
                                else echec = CoreWebView2WebErrorStatus.Unknown;
                            }
                        }
                    }
                    catch (Exception ex) { echec = Statut(ex); }
                    Fil.Post(delegate { Terminer(id, adresse, corps, echec); }, null);
                });
            }, null);
        }

        void Terminer(ulong id, string adresse, string corps, CoreWebView2WebErrorStatus? echec)
        {
            if (id != navigationCourante) return;   // remplacée par une navigation plus récente
            if (echec != null)
            {
                if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs(id, false, echec.Value));
                Noter("nav " + adresse + " " + echec.Value);
                return;
            }
            if (adresse.StartsWith("http")) Garder(adresse, corps);
            else if (adresse.StartsWith("data:")) derniereHtml = corps;
            Source = adresse;
            if (SourceChanged != null) SourceChanged(this, new CoreWebView2SourceChangedEventArgs());
            if (ContentLoading != null) ContentLoading(this, new CoreWebView2ContentLoadingEventArgs(id));
            // The title is taken by a regular expression from the raw body, and no script runs, so
            // a title set by script never appears, unlike in the runtime.
            Match titre = Regex.Match(corps, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string nouveau = titre.Success ? WebUtility.HtmlDecode(titre.Groups[1].Value.Trim()) : adresse;
            if (nouveau != DocumentTitle)
            {
                DocumentTitle = nouveau;
                if (DocumentTitleChanged != null) DocumentTitleChanged(this, null);
            }
            if (DOMContentLoaded != null) DOMContentLoaded(this, new CoreWebView2DOMContentLoadedEventArgs(id));
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs(id, true, CoreWebView2WebErrorStatus.Unknown));
            Noter("nav " + adresse + " ok" + (scripts.Count > 0 ? " scripts " + scripts.Count : ""));
        }

        // Le corps de chaque page reçue est gardé dans le cache disque du profil.
        void Garder(string adresse, string corps)
        {
            try
            {
                Directory.CreateDirectory(Profile.Cache);
                using (var sha = SHA1.Create())
                {
                    // Bodies are saved as plain files named by the SHA-1 hex of the address, which
                    // is not the runtime's cache format; ClearBrowsingDataAsync deletes these same
                    // files.
                    string nom = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(adresse))).Replace("-", "");
                    File.WriteAllText(Path.Combine(Profile.Cache, nom), corps, Encoding.UTF8);
                }
            }
            catch { }
        }

        static CoreWebView2WebErrorStatus Statut(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is TaskCanceledException) return CoreWebView2WebErrorStatus.Timeout;
                var w = e as WebException;
                if (w != null)
                {
                    switch (w.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                        case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                        case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                    }
                }
                var s = e as SocketException;
                if (s != null)
                {
                    switch (s.SocketErrorCode)
                    {
                        case SocketError.HostNotFound: case SocketError.NoData: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                        case SocketError.ConnectionRefused: return CoreWebView2WebErrorStatus.CannotConnect;
                        case SocketError.TimedOut: return CoreWebView2WebErrorStatus.Timeout;
                    }
                }
            }
            return CoreWebView2WebErrorStatus.Unknown;
        }

        // ---------------- la part de la page, sur le fil de la fenêtre

        internal void Poster(string json, List<object> objets)
        {
            if (!Settings.IsWebMessageEnabled) return;
            if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json, objets));
        }

        internal void Ouvrir(string adresse)
        {
            CoreWebView2NewWindowRequestedEventArgs e = null;
            var attente = new Attente(delegate
            {
                if (e.NewWindow != null)
                {
                    e.NewWindow.Navigate(adresse);
                    Noter("window " + e.NewWindow.Numero);
                }
                else Noter("window " + (e.Handled ? "handled" : "none"));
            });
            e = new CoreWebView2NewWindowRequestedEventArgs(adresse, attente, Fil);
            if (NewWindowRequested != null) NewWindowRequested(this, e);
            attente.Lacher();
        }

        internal void Telecharger(string adresse)
        {
            string nom = WebUtility.UrlDecode(Path.GetFileName(new Uri(adresse).AbsolutePath));
            CoreWebView2DownloadStartingEventArgs e = null;
            var attente = new Attente(delegate
            {
                if (e.Cancel) { Noter("download cancelled"); return; }
                string chemin = e.ResultFilePath;
                Task.Run(async () =>
                {
                    string issue = "download " + chemin;
                    try
                    {
                        byte[] octets = await Http.GetByteArrayAsync(adresse);
                        Directory.CreateDirectory(Path.GetDirectoryName(chemin));
                        File.WriteAllBytes(chemin, octets);
                    }
                    catch (Exception ex) { issue = "download failed " + chemin + " " + Statut(ex); }
                    Fil.Post(delegate { Noter(issue); }, null);
                });
            });
            e = new CoreWebView2DownloadStartingEventArgs(Path.Combine(Profile.DefaultDownloadFolderPath, nom == "" ? "download" : nom), attente, Fil);
            if (DownloadStarting != null) DownloadStarting(this, e);
            attente.Lacher();
        }

        internal void Permission(CoreWebView2PermissionKind genre)
        {
            var e = new CoreWebView2PermissionRequestedEventArgs(Source, genre);
            // With no handler, the state stays Default and is only logged, where the runtime would
            // show its own permission prompt.
            if (PermissionRequested != null) PermissionRequested(this, e);
            Noter("permission " + genre + " " + e.State);
        }

        internal void Fermer()
        {
            if (WindowCloseRequested != null) WindowCloseRequested(this, null);
            Noter("close");
        }

        internal void Noter(string texte)
        {
            lock (Trafic)
            {
                Trafic.Add(texte.Length > 200 ? texte.Substring(0, 200) + "…" : texte);
                if (Trafic.Count > 12) Trafic.RemoveAt(0);
            }
            Page.Ecrire(Numero, texte);
            var c = Change;
            if (c != null) Fil.Post(delegate { c(); }, null);
        }
    }
}
