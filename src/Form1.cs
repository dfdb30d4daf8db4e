/*
 * Hosts a frameless window whose main WebView2 shows the site and serves as the launcher's control
 * surface. Pages post JSON messages; VueSite_Message checks where each one came from and hands it
 * to installs, downloads, Mixamo tools, Unreal imports or window actions, and every answer goes
 * back to the same view through Poster. AUREO links open in a second view that is built on first
 * use and shares the same WebView2 environment, while any other address goes to the system
 * browser. Persistent choices live in the shared Etat object, which handlers save after changing
 * it. Long work runs on the thread pool and progress comes back through SurUi, while flags such as
 * unreal.Occupe, mixamo.Occupe, installeur.EnCours and desinstallation stop operations of one kind
 * from overlapping. Demarrer must finish creating the environment before any view, message or
 * download handling can work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using Web = Microsoft.Web.WebView2.Core;
using Win = Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelviNex
{
    /// <summary>Launcher window: the site runs in WebView2, AUREO in a second view; installations, downloads,
    /// Mixamo conversions and Unreal imports are handled here.</summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Dark background shared by the form, both WebView2 controls and the AUREO panel, so the
        /// area behind a page matches before anything is drawn.
        /// </summary>
        static readonly Color Fond = Color.FromArgb(10, 16, 12);
        /// <summary>One single HTTP client for the whole program, with a 90-minute timeout.</summary>
        static readonly HttpClient Http = CreerHttp();
        static HttpClient CreerHttp()
        {
            var http = new HttpClient { Timeout = TimeSpan.FromMinutes(90) };
            // The same Config.Version goes in the WebView2 user agent, in VersionLauncherDisponible
            // and in the state message.
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SelviNex/" + Config.Version);
            return http;
        }
        /// <summary>
        /// Background of the AUREO title bar and of its buttons, a shade lighter than Fond.
        /// </summary>
        static readonly Color FondBarre = Color.FromArgb(24, 26, 25);
        /// <summary>
        /// Extensions counted as textures: GenreDe matches them after lowering the case, and the
        /// texture pick dialog builds its filter from them.
        /// </summary>
        static readonly string[] ExtTextures = { ".png", ".jpg", ".jpeg", ".tga", ".bmp", ".exr", ".hdr", ".tif", ".tiff", ".psd" };
        /// <summary>
        /// Extensions counted as sounds, used the same way as ExtTextures.
        /// </summary>
        static readonly string[] ExtSons = { ".wav", ".ogg", ".flac", ".aif", ".aiff" };

        /// <summary>
        /// Main view, created in the constructor; its CoreWebView2 stays null until Demarrer
        /// finishes, and Poster, DossierDeWindows and the navigation handlers rely on it.
        /// </summary>
        readonly Win.WebView2 vueSite;
        /// <summary>
        /// Second view, built on the first AUREO link and set back to null when its initialisation
        /// fails, so the next link tries again.
        /// </summary>
        Win.WebView2 vueAureo;
        Panel panneauAureo;
        /// <summary>
        /// WebView2 environment created once in Demarrer and reused by the AUREO view and its
        /// pop-up windows; AfficherAureo does nothing while it is null.
        /// </summary>
        Web.CoreWebView2Environment env;

        readonly Etat etat;
        readonly Installeur installeur;
        /// <summary>
        /// Starts empty so EnvoyerEtat and catalogue.Trouver can run before Demarrer replaces it
        /// with the loaded catalogue.
        /// </summary>
        Catalogue catalogue = new Catalogue();
        readonly MixamoOutil mixamo = new MixamoOutil();
        readonly Unreal unreal = new Unreal();
        /// <summary>
        /// Open projects found by the last ue.find when no editor answered; ue.allow picks from it
        /// by index, so the page's index always refers to that list.
        /// </summary>
        List<ProjetOuvert> projetsUnreal = new List<ProjetOuvert>();
        /// <summary>
        /// Debounce timer for the Mixamo list: each change restarts it, and only 300 ms without
        /// changes sends a list.
        /// </summary>
        readonly System.Windows.Forms.Timer minuterieListe = new System.Windows.Forms.Timer { Interval = 300 };
        readonly MesurePages mesureSite = new MesurePages("site");
        readonly MesurePages mesureAureo = new MesurePages("AUREO");

        /// <summary>
        /// Set just before the offline page is loaded from a string, and consumed by the one
        /// non-HTTP navigation that follows.
        /// </summary>
        bool pageLocaleAttendue;
        /// <summary>
        /// True while the offline page is shown; VueSite_Message then accepts the few window
        /// messages that page may send.
        /// </summary>
        bool horsLigne;
        Button btnRetour;
        Button btnNavigateur;
        Button btnMin;
        Button btnMax;
        Button btnFermer;
        readonly ToolTip bullesAureo = new ToolTip();
        /// <summary>
        /// Identifier returned by AddScriptToExecuteOnDocumentCreatedAsync, kept so the script can
        /// be removed before a new one is added.
        /// </summary>
        string scriptEssai;
        /// <summary>
        /// Generation counter for Mixamo list requests; only the most recent request may post its
        /// result.
        /// </summary>
        int listeDemandee;
        /// <summary>
        /// Last mannequin file saved by the player, shown again by mc.mannequinShow.
        /// </summary>
        string dernierMannequin;

        /// <summary>
        /// Windows hit-test message, answered in WndProc so the frameless window can be resized
        /// from its edges.
        /// </summary>
        const int WM_NCHITTEST = 0x84;
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Width of the resize band around the client area, in pixels scaled to the screen DPI: 6
        /// at 96 DPI, 9 at 144 DPI.
        /// </summary>
        int Bord { get { return E(6); } }
        /// <summary>Virtual pixel, scaled according to the DPI of the screen.</summary>
        int E(int px) { return (int)Math.Round(px * Essai.Ppp(this) / 96.0); }

        public Form1()
        {
            Text = "Galrotor Studio Launcher";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Rectangle zone = Screen.PrimaryScreen.WorkingArea;
            // The scaled size, but never more than 92% of the working area. At 96 DPI on a
            // 1366×728 working area: width min(1200, 1256) = 1200, height min(800, 669) = 669, and
            // MinimumSize below becomes 900×600.
            Size = new Size(Math.Min(E(1200), zone.Width * 92 / 100), Math.Min(E(800), zone.Height * 92 / 100));
            MinimumSize = new Size(Math.Min(E(900), Size.Width), Math.Min(E(600), Size.Height));
            BackColor = Fond;
            // Uses the icon embedded in the executable; a failure keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            etat = Etat.Charger();
            // An empty language means no choice has been made yet; the system language is stored
            // once so later start-ups reuse it.
            if (etat.lang == "")
            {
                etat.lang = Config.LangueSysteme();
                etat.Enregistrer();
            }
            Textes.Lang = etat.lang;

            installeur = new Installeur(Http);
            // Installer progress may arrive on worker threads, so it passes through SurUi before
            // reaching the page.
            installeur.Progres += p => SurUi(() => EnvoyerProgression(p));
            // Each Mixamo change restarts the timer instead of posting, so a burst of file changes
            // yields a single list.
            mixamo.Change += () => SurUi(() => { minuterieListe.Stop(); minuterieListe.Start(); });
            minuterieListe.Tick += (s, e) => { minuterieListe.Stop(); EnvoyerListeMixamo(); };

            vueSite = new Win.WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Fond };
            Controls.Add(vueSite);
            // Initialisation starts from Load because it needs the window handle (MaximizedBounds,
            // display info in the log) and awaits WebView2.
            Load += async (s, e) => await Demarrer();
            Shown += (s, e) => new Veilleur(this).Demarrer();

            // The padding stops the docked view from covering a Bord-wide strip along the edges;
            // the form itself gets the mouse there, which lets WndProc answer hit tests for
            // resizing.
            Padding = new Padding(Bord);
            Resize += (s, e) =>
            {
                // MaximizedBounds follows the screen the window is on, so a maximized frameless
                // form stops at that screen's working area instead of covering the taskbar.
                if (WindowState != FormWindowState.Maximized)
                    MaximizedBounds = Screen.FromHandle(Handle).WorkingArea;
                // No resize band is needed when maximized, so the view then fills the whole client
                // area.
                Padding = WindowState == FormWindowState.Maximized ? Padding.Empty : new Padding(Bord);
            };
        }

        /// <summary>Redimensionnement par le bord : la fenêtre est sans cadre (FormBorderStyle.None), donc on habille l'WndProc.</summary>
        protected override void WndProc(ref Message m)
        {
            // The default processing runs first, and only results it reports as client area (1)
            // are changed, never while maximized.
            base.WndProc(ref m);
            if (m.Msg != WM_NCHITTEST || (int)m.Result != 1 || WindowState == FormWindowState.Maximized) return;
            // LParam packs screen coordinates as two signed 16-bit values; the short casts keep
            // negative values from monitors left of or above the primary one.
            var p = PointToClient(new Point((short)(long)m.LParam, (short)((long)m.LParam >> 16)));
            // Corners get a wider zone (16 virtual pixels) than the edges (Bord, 6), so diagonal
            // resizing is easier to hit.
            int coin = E(16);
            bool g = p.X < Bord, d = p.X >= ClientSize.Width - Bord;
            bool h = p.Y < Bord, b = p.Y >= ClientSize.Height - Bord;
            bool cg = p.X < coin, cd = p.X >= ClientSize.Width - coin;
            bool ch = p.Y < coin, cb = p.Y >= ClientSize.Height - coin;
            // The first four branches are corners: an edge reached inside a corner zone. At 96
            // DPI, point (3, 10) sets g and ch and gives a top-left corner, while point (3, 100)
            // only sets g and falls through to the left-edge branch. Points outside the band keep
            // the client result.
            if ((g && ch) || (h && cg)) m.Result = (IntPtr)13;
            else if ((d && ch) || (h && cd)) m.Result = (IntPtr)14;
            else if ((g && cb) || (b && cg)) m.Result = (IntPtr)16;
            else if ((d && cb) || (b && cd)) m.Result = (IntPtr)17;
            else if (g) m.Result = (IntPtr)10;
            else if (d) m.Result = (IntPtr)11;
            else if (h) m.Result = (IntPtr)12;
            else if (b) m.Result = (IntPtr)15;
        }

        // ---------------- Start-up ----------------

        async Task Demarrer()
        {
            // Started on the thread pool and not awaited, so start-up does not wait for it.
            Task.Run(() => Installeur.NettoyerAnciens());
            // WebView2Present ends the process when the runtime is missing, so nothing below runs
            // without it.
            if (!WebView2Present()) return;
            MaximizedBounds = Screen.FromHandle(Handle).WorkingArea;
            try
            {
                // The browser profile lives under the user's roaming AppData, in
                // Config.NomDonnees, and is shared by every view created from env.
                env = await Web.CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Config.NomDonnees),
                    null);
                await vueSite.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                // Without a working view the launcher can do nothing, so the error is shown and
                // the window closes.
                MessageBox.Show(this, ex.Message, "Galrotor Studio Launcher", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Close();
                return;
            }

            var c = vueSite.CoreWebView2;
            // Settings and handlers are attached before the first Navigate, so the very first page
            // already goes through the navigation and message rules.
            ConfigurerVue(c, false);
            BrancherTelechargements(c, true);
            JournalDemarrage();
            // The test script has to be registered before the first document is created; a failure
            // only loses the test options.
            try { await PoserScriptEssai(c); } catch { }
            c.NavigationStarting += VueSite_NavigationStarting;
            mesureSite.Brancher(c);
            c.NavigationCompleted += VueSite_NavigationCompleted;
            c.SourceChanged += (s, e) => SurChangementDePage();
            // Pop-ups from the site never open a window; their address is routed like a link.
            c.NewWindowRequested += (s, e) => { e.Handled = true; Router(e.Uri); };
            c.WebMessageReceived += VueSite_Message;
            // The site view grants no permission at all; only AUREO pages get some, through
            // PermissionAureo.
            c.PermissionRequested += (s, e) => { e.State = Web.CoreWebView2PermissionState.Deny; };
            c.Navigate(Config.UrlSite(etat.lang));

            // The catalogue is fetched after navigation has started, so the page loads meanwhile;
            // a hello arriving before this point gets a state with no products.
            catalogue = await Catalogue.Charger(Http);
            Produit mc = catalogue.Trouver("MC");
            using (Activite.Debut(Textes.Get("act.start")))
            {
                await Task.Run(() =>
                {
                    // The Mixamo tidying runs on the thread pool inside an activity; the tool file
                    // list comes from the catalogue entry when it has one.
                    mixamo.RangerAncienProgramme();
                    if (mc != null) mixamo.RangerOutil(mc.tool != null ? mc.tool.files : null);
                });
            }
            if (mc != null && mixamo.Installe)
            {
                EtatProduit g = etat.De("MC");
                // An installed tool with no recorded version gets the catalogue version, so the
                // state shows a version and updates can be compared.
                if (g.version == "")
                {
                    g.version = mc.version ?? "";
                    etat.Enregistrer();
                }
            }
            // Not awaited: the repair reports its own progress to the page through mc.tool
            // messages.
            if (mc != null) ReparerOutilMixamo();
            EnvoyerEtat();
        }

        void ConfigurerVue(Web.CoreWebView2 c, bool aureo)
        {
            // Both views get the same settings; aureo only decides whether the page may post web
            // messages, so AUREO pages cannot drive the launcher.
            var r = c.Settings;
            r.AreHostObjectsAllowed = false;
            r.IsWebMessageEnabled = !aureo;
            // DevTools are available only in --dev mode.
            r.AreDevToolsEnabled = Config.Dev;
            r.IsStatusBarEnabled = false;
            r.IsPasswordAutosaveEnabled = false;
            r.IsZoomControlEnabled = true;
            // Adds the launcher version to the WebView2 user agent, matching the HttpClient
            // header.
            r.UserAgent = r.UserAgent + " SelviNex/" + Config.Version;
            r.IsNonClientRegionSupportEnabled = false;
        }

        /// <summary>Checks that the WebView2 runtime is there; otherwise offers the bundled installer and quits.</summary>
        bool WebView2Present()
        {
            try
            {
                // This call throws when no runtime is installed; its return value is not needed.
                Web.CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                return true;
            }
            catch
            {
                if (MessageBox.Show("You need to install Microsoft Edge WebView2 (Chromium) to run this program. Install it now?",
                                    "Prerequisite", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // The bundled setup is looked for under redist next to the program; if it is
                    // absent, answering yes only ends the program.
                    string setup = Path.Combine(Config.Racine, "redist", "MicrosoftEdgeWebview2Setup.exe");
                    try
                    {
                        if (File.Exists(setup)) Process.Start(setup);
                    }
                    catch { }
                }
                // The process ends whether or not the setup started; Environment.Exit does not
                // return.
                Environment.Exit(1);
                return false;
            }
        }

        // ---------------- Launcher update ----------------

        string VersionLauncherDisponible()
        {
            InfoLauncher l = catalogue.launcher;
            // An update is offered only when the catalogue gives both a URL and a version that
            // ComparerVersions ranks above Config.Version.
            if (l == null || string.IsNullOrEmpty(l.url) || string.IsNullOrEmpty(l.version)
                || Config.ComparerVersions(Config.Version, l.version) >= 0)
                return null;
            // Non-null only when an update is offered; EnvoyerEtat sends this value as
            // launcherUpdate.
            return l.version;
        }

        /// <summary>
        /// Reached from the page's launcher.update message: replaces the launcher and restarts it,
        /// or reports an error code through launcher.error.
        /// </summary>
        async void MettreAJourLauncher()
        {
            if (VersionLauncherDisponible() == null) return;
            // An update is refused while any install or uninstall runs, because the process exits
            // when the update ends.
            if (installeur.EnCours != null || desinstallation != null)
            {
                Poster(new { type = "launcher.error", code = "busy" });
                return;
            }
            try
            {
                Poster(new { type = "launcher.progress", step = "download", percent = 0 });
                using (Activite.Debut(Textes.Get("act.updateLauncher")))
                {
                    await installeur.MettreAJourLauncher(catalogue.launcher);
                }
                // The new executable starts with --apres-maj, keeping --dev, and this process then
                // exits; EnvoyerEtat below runs only after a failure.
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, (Config.Dev ? "--dev " : "") + "--apres-maj")
                              { UseShellExecute = true });
                Environment.Exit(0);
            }
            catch (ErreurInstallation ex)
            {
                // Installer errors carry their own code; any other exception is reported as
                // unknown.
                Poster(new { type = "launcher.error", code = ex.Code });
            }
            catch
            {
                Poster(new { type = "launcher.error", code = "unknown" });
            }
            EnvoyerEtat();
        }

        // ---------------- Navigation ----------------

        void VueSite_NavigationStarting(object sender, Web.CoreWebView2NavigationStartingEventArgs e)
        {
            // Only site pages and the one-time offline page stay in the site view; any other
            // address is cancelled and handed to Router.
            Uri u;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u))
            {
                e.Cancel = true;
                return;
            }
            if (Config.EstSite(u))
            {
                // Reaching a site page again ends offline mode.
                horsLigne = false;
                return;
            }
            // The offline page is loaded from a string: let it through once.
            if (pageLocaleAttendue && u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)
            {
                pageLocaleAttendue = false;
                horsLigne = true;
                return;
            }
            // Cancelling and then routing sends AUREO addresses to the second view and foreign
            // ones to the browser, never into the site view.
            e.Cancel = true;
            Router(e.Uri);
        }

        /// <summary>Site addresses go to the site view, AUREO to its own view, anything else to the browser.</summary>
        void Router(string adresse)
        {
            Uri u;
            // Unparsable addresses are ignored.
            if (!Uri.TryCreate(adresse, UriKind.Absolute, out u)) return;
            if (Config.EstSite(u))
            {
                AfficherSite();
                // Navigates only when the view exists and shows another address, so a link to the
                // current page does not reload it.
                if (vueSite.CoreWebView2 != null && vueSite.Source != u)
                    vueSite.CoreWebView2.Navigate(u.AbsoluteUri);
            }
            else if (Config.EstAureo(u))
            {
                AfficherAureo(u);
            }
            else
            {
                OuvrirNavigateur(u);
            }
        }

        public static void OuvrirNavigateur(Uri u)
        {
            // Addresses refused by Config.OuvrableDansNavigateur are dropped silently, and a
            // failed start is ignored.
            if (!Config.OuvrableDansNavigateur(u)) return;
            try
            {
                Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
            }
            catch { }
        }

        void VueSite_NavigationCompleted(object sender, Web.CoreWebView2NavigationCompletedEventArgs e)
        {
            // Only connection failures switch to the offline page; other errors, including
            // navigations cancelled in VueSite_NavigationStarting, leave the view as it is.
            if (e.IsSuccess) return;
            switch (e.WebErrorStatus)
            {
                case Web.CoreWebView2WebErrorStatus.ServerUnreachable:
                case Web.CoreWebView2WebErrorStatus.Timeout:
                case Web.CoreWebView2WebErrorStatus.ConnectionAborted:
                case Web.CoreWebView2WebErrorStatus.ConnectionReset:
                case Web.CoreWebView2WebErrorStatus.Disconnected:
                case Web.CoreWebView2WebErrorStatus.CannotConnect:
                case Web.CoreWebView2WebErrorStatus.HostNameNotResolved:
                    AfficherHorsLigne();
                    break;
            }
        }

        /// <summary>Page shown when the site cannot be reached, with a retry link; it can still move and maximize the window.</summary>
        void AfficherHorsLigne()
        {
            // The retry link points at the site home in the current language; following it is a
            // site navigation, which clears horsLigne.
            string url = Config.UrlSite(etat.lang);
            // Texts and the URL are HTML-encoded before going into the markup; the inline script
            // sends only the two win messages the offline page is allowed.
            string html = "<!doctype html><html><head><meta charset='utf-8'><style>"
                + "html,body{height:100%;margin:0;background:#0a100c;color:#e9ece9;font:16px/1.5 'Segoe UI',system-ui,sans-serif}"
                + "body{display:flex;align-items:center;justify-content:center;user-select:none}"
                + "div{text-align:center}"
                + "h1{font-size:22px;font-weight:600;margin:0 0 20px}"
                + "a{display:inline-block;padding:10px 22px;border-radius:10px;background:#9be15d;color:#0a100c;text-decoration:none;font-weight:600}"
                + "</style></head><body><div><h1>" + System.Net.WebUtility.HtmlEncode(Textes.Get("offline.t")) + "</h1>"
                + "<a href='" + System.Net.WebUtility.HtmlEncode(url) + "'>" + System.Net.WebUtility.HtmlEncode(Textes.Get("offline.retry")) + "</a></div>"
                + "<script>var w=window.chrome&&window.chrome.webview;if(w){"
                + "document.addEventListener('mousedown',function(e){if(e.button===0&&!e.target.closest('a'))w.postMessage({type:'win',action:'drag'});});"
                + "document.addEventListener('dblclick',function(e){if(!e.target.closest('a'))w.postMessage({type:'win',action:'max'});});"
                + "}</script></body></html>";
            // The flag must be set before NavigateToString, or VueSite_NavigationStarting would
            // cancel that navigation.
            pageLocaleAttendue = true;
            vueSite.CoreWebView2.NavigateToString(html);
        }

        void SurChangementDePage()
        {
            Uri u = vueSite.Source;
            // The language in the visited address wins over the stored one, so browsing the site
            // in another language switches the launcher texts as well.
            string lang = Config.LangueDe(u);
            if (lang != null && lang != etat.lang)
            {
                etat.lang = lang;
                Textes.Lang = lang;
                etat.Enregistrer();
                // The AUREO bar labels are rebuilt because they were set in the previous language.
                MajBarreAureo();
            }
            // Mixamo file watching is on only while the site view shows the Mixamo page.
            mixamo.Surveiller(Config.EstPageMixamo(u));
        }

        // ---------------- AUREO ----------------

        async void AfficherAureo(Uri u)
        {
            // Nothing can open before Demarrer has created env.
            if (env == null) return;
            if (vueAureo == null)
            {
                // Built hidden so it appears only once its view is ready, further down.
                panneauAureo = new Panel { Dock = DockStyle.Fill, BackColor = Fond, Visible = false };
                vueAureo = new Win.WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Fond };
                Panel barre = CreerBarreAureo();
                panneauAureo.Controls.Add(vueAureo);
                panneauAureo.Controls.Add(barre);
                // Docking runs in reverse z-order, so bringing the view to the front lets the top
                // bar dock first and the view fill the rest.
                vueAureo.BringToFront();
                Controls.Add(panneauAureo);
                try
                {
                    await vueAureo.EnsureCoreWebView2Async(env);
                }
                catch
                {
                    // The half-built panel goes, so the next AUREO link builds it again.
                    panneauAureo.Dispose();
                    vueAureo = null;
                    // Even when the view cannot start, the address still opens, in the system
                    // browser.
                    OuvrirNavigateur(u);
                    return;
                }
                BrancherVueAureo(vueAureo.CoreWebView2);
            }
            else if (vueAureo.CoreWebView2 == null)
            {
                // A link that arrives while the view initialises waits for the same initialisation.
                try { await vueAureo.EnsureCoreWebView2Async(env); }
                catch { OuvrirNavigateur(u); return; }
            }
            // The site view is hidden, not destroyed, so AfficherSite returns to it with its page
            // intact.
            panneauAureo.Visible = true;
            panneauAureo.BringToFront();
            vueSite.Visible = false;
            Uri actuelle = vueAureo.Source;
            // A plain link to aureo.php with no query counts as the AUREO home.
            bool accueil = string.IsNullOrEmpty(u.Query) && u.AbsolutePath.EndsWith("aureo.php", StringComparison.OrdinalIgnoreCase);
            // The home link does not reset an AUREO page that is already open: with aureo.php?x=1
            // shown, a link to aureo.php keeps it, while a link to aureo.php?y=2 or a first visit
            // navigates.
            if (actuelle == null || !Config.EstAureo(actuelle) || !accueil)
                vueAureo.CoreWebView2.Navigate(u.AbsoluteUri);
        }

        void BrancherVueAureo(Web.CoreWebView2 c)
        {
            // AUREO pages get no web messages and no download question (site is false), so their
            // downloads follow the remembered folder or WebView2's default.
            ConfigurerVue(c, true);
            BrancherTelechargements(c, false);
            c.NavigationStarting += (s, e) =>
            {
                Uri u;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u))
                {
                    e.Cancel = true;
                    return;
                }
                // Inside the AUREO view only AUREO pages and about, blob and data addresses may
                // load; anything else is cancelled and routed, so site links return to the site
                // view.
                if (Config.EstAureo(u) || u.Scheme == "about" || u.Scheme == "blob" || u.Scheme == "data") return;
                e.Cancel = true;
                Router(e.Uri);
            };
            mesureAureo.Brancher(c);
            c.NewWindowRequested += NouvelleFenetreAureo;
            c.PermissionRequested += PermissionAureo;
        }

        void NouvelleFenetreAureo(object sender, Web.CoreWebView2NewWindowRequestedEventArgs e)
        {
            Uri u;
            // An unparsable address leaves u null, and the request is then handled without opening
            // anything.
            Uri.TryCreate(e.Uri, UriKind.Absolute, out u);
            bool interne = u != null && (Config.EstAureo(u) || u.Scheme == "blob" || u.Scheme == "data" || u.Scheme == "about");
            if (!interne)
            {
                e.Handled = true;
                if (u != null) Router(e.Uri);
                return;
            }
            // Internal pop-ups open in a FenetreAureo; the deferral keeps the request pending
            // until Brancher has attached it to the new window's view.
            Web.CoreWebView2Deferral report = e.GetDeferral();
            var fenetre = new FenetreAureo(env, this);
            fenetre.Show(this);
            fenetre.Brancher(e, report);
        }

        /// <summary>Microphone, camera, location, notifications and clipboard reading only for our own pages.</summary>
        public static void PermissionAureo(object sender, Web.CoreWebView2PermissionRequestedEventArgs e)
        {
            Uri u;
            // An origin outside Config.EstChezNous, or one that cannot be parsed, is denied.
            bool chezNous = Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && Config.EstChezNous(u);
            switch (e.PermissionKind)
            {
                case Web.CoreWebView2PermissionKind.Microphone:
                case Web.CoreWebView2PermissionKind.Camera:
                case Web.CoreWebView2PermissionKind.Geolocation:
                case Web.CoreWebView2PermissionKind.Notifications:
                case Web.CoreWebView2PermissionKind.ClipboardRead:
                    e.State = chezNous ? Web.CoreWebView2PermissionState.Allow : Web.CoreWebView2PermissionState.Deny;
                    break;
                default:
                    // Every other permission kind is denied, even on the launcher's own pages.
                    e.State = Web.CoreWebView2PermissionState.Deny;
                    break;
            }
        }

        void AfficherSite()
        {
            // The AUREO panel is only hidden, so its page survives until the next AUREO link.
            if (panneauAureo != null) panneauAureo.Visible = false;
            vueSite.Visible = true;
            vueSite.BringToFront();
        }

        // ---------------- AUREO title bar ----------------

        Panel CreerBarreAureo()
        {
            // The height and every button width go through E, so the bar scales with the DPI.
            var barre = new Panel { Dock = DockStyle.Top, Height = E(36), BackColor = FondBarre };
            // A left press on the empty part of the bar drags the window, like a normal caption.
            barre.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) Deplacer(); };
            barre.DoubleClick += (s, e) => BasculerAgrandir();

            btnRetour = Bouton("←  Galrotor Studio", 180);
            btnRetour.Dock = DockStyle.Left;
            btnRetour.TextAlign = ContentAlignment.MiddleLeft;
            btnRetour.Padding = new Padding(E(10), 0, 0, 0);
            btnRetour.Click += (s, e) => AfficherSite();

            btnFermer = Bouton("✕", 46);
            btnFermer.Dock = DockStyle.Right;
            btnFermer.Click += (s, e) => Close();
            btnFermer.FlatAppearance.MouseOverBackColor = Color.FromArgb(196, 43, 28);

            btnMax = Bouton("▢", 46);
            btnMax.Dock = DockStyle.Right;
            btnMax.Click += (s, e) => BasculerAgrandir();

            btnMin = Bouton("—", 46);
            btnMin.Dock = DockStyle.Right;
            btnMin.Click += (s, e) => { WindowState = FormWindowState.Minimized; };

            btnNavigateur = Bouton("", 200);
            btnNavigateur.Dock = DockStyle.Right;
            btnNavigateur.Click += (s, e) =>
            {
                if (vueAureo != null && vueAureo.Source != null) OuvrirNavigateur(vueAureo.Source);
            };

            // Controls docked to the same side are laid out from the last one added, so close sits
            // at the far right, then maximize, minimize and the browser button, while the back
            // button docks left.
            barre.Controls.Add(btnNavigateur);
            barre.Controls.Add(btnMin);
            barre.Controls.Add(btnMax);
            barre.Controls.Add(btnFermer);
            barre.Controls.Add(btnRetour);
            // Labels depend on the language; they are set here and again by MajBarreAureo after a
            // language change.
            MajBarreAureo();
            return barre;
        }

        void MajBarreAureo()
        {
            // Also called on a language change when AUREO was never opened, and there is no bar
            // yet at that point.
            if (btnNavigateur == null) return;
            btnNavigateur.Text = Textes.Get("aureo.browser");
            bullesAureo.SetToolTip(btnMin, Textes.Get("win.min"));
            bullesAureo.SetToolTip(btnMax, Textes.Get("win.max"));
            bullesAureo.SetToolTip(btnFermer, Textes.Get("win.close"));
        }

        Button Bouton(string texte, int largeur)
        {
            // TabStop is off so the buttons never take keyboard focus; only the close button
            // overrides the shared hover colour.
            return new Button
            {
                Text = texte,
                Width = E(largeur),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(233, 236, 233),
                BackColor = FondBarre,
                Font = new Font("Segoe UI", 9.5f),
                TabStop = false,
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(48, 52, 50) },
            };
        }

        /// <summary>Moves the frameless window as if its caption were dragged.</summary>
        void Deplacer()
        {
            // The control that got the press holds mouse capture; releasing it lets the message
            // sent next start Windows' own move of the window.
            ReleaseCapture();
            SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
        }

        void BasculerAgrandir()
        {
            // Recomputed before each toggle, so maximizing uses the working area of the screen the
            // window is on now.
            MaximizedBounds = Screen.FromHandle(Handle).WorkingArea;
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        void SurUi(Action a)
        {
            // Callbacks that arrive after the window is disposed are dropped.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // BeginInvoke queues the action without waiting; it can throw while the handle is
                // being destroyed, which is ignored.
                try { BeginInvoke(a); } catch { }
            }
            else a();
        }

        // ---------------- Conversions ----------------

        static string GenreDe(string fichier)
        {
            // Maps an extension to "texture", "audio" or null, ignoring case: "Rock.PNG" gives
            // texture, "a.mp3" gives null.
            string ext = (Path.GetExtension(fichier) ?? "").ToLowerInvariant();
            if (ExtTextures.Contains(ext)) return "texture";
            if (ExtSons.Contains(ext)) return "audio";
            return null;
        }

        static string DossierConversions(string genre)
        {
            // One folder per kind under Config.Donnees; pj.sendconv and pj.anims refer to its
            // files by name.
            return Path.Combine(Config.Donnees, "conversions", genre);
        }

        /// <summary>Kept conversions of one kind, newest first.</summary>
        static List<string> Conversions(string genre)
        {
            try
            {
                string dossier = DossierConversions(genre);
                if (!Directory.Exists(dossier)) return new List<string>();
                // Only names are returned; a missing folder or any I/O error gives an empty list.
                return new DirectoryInfo(dossier).GetFiles()
                    .OrderByDescending(x => x.LastWriteTimeUtc)
                    .Select(x => x.Name)
                    .ToList();
            }
            catch { return new List<string>(); }
        }

        /// <summary>Keeps a file converted by the converter page; only the 60 newest stay.</summary>
        async void GarderConversion(JObject m)
        {
            // Reached through cv.keep from the converter page; it always answers with cv.kept
            // carrying the page's id and the ok flag.
            string id = Chaine(m, "id");
            string nom = Chaine(m, "name");
            string donnees = Chaine(m, "data");
            bool ok = false;
            try
            {
                // Only the file name is kept, so a name containing folders cannot write outside
                // the conversions folder of its kind.
                nom = nom == null ? null : Path.GetFileName(nom);
                string genre = nom == null ? null : GenreDe(nom);
                // The limit applies to the base64 text: 200 × 1024 × 1024 characters decode to at
                // most 150 MiB. A name with an unknown extension gets ok false and nothing is
                // written.
                if (genre != null && donnees != null && donnees.Length <= 200 * 1024 * 1024)
                {
                    ok = await Task.Run(() =>
                    {
                        string dossier = DossierConversions(genre);
                        Directory.CreateDirectory(dossier);
                        string fichier = Path.Combine(dossier, nom);
                        File.WriteAllBytes(fichier, Convert.FromBase64String(donnees));
                        // The write time is set explicitly because both the 60-file trim and the
                        // listing order depend on it.
                        File.SetLastWriteTimeUtc(fichier, DateTime.UtcNow);
                        // A file with the same name is overwritten; after sorting newest first,
                        // files from the 61st onward are deleted.
                        foreach (FileInfo vieux in new DirectoryInfo(dossier).GetFiles()
                                     .OrderByDescending(x => x.LastWriteTimeUtc).Skip(60))
                            vieux.Delete();
                        return true;
                    });
                }
            }
            catch { ok = false; }
            Poster(new { type = "cv.kept", id = id, ok = ok });
        }

        // ---------------- Known Unreal projects ----------------

        static string Chemin(string f)
        {
            // Turns forward slashes into backslashes and makes the path absolute, so the same file
            // compares equal in Fusionner and Retenir; on a malformed path the raw text (or an
            // empty string) is returned.
            try { return Path.GetFullPath((f ?? "").Replace('/', '\\')); }
            catch { return f ?? ""; }
        }

        /// <summary>Merges projects recorded twice under the same path, moving their log to the first one.</summary>
        void Fusionner()
        {
            // Works on a copy of the list so entries can be removed during the loop; the first
            // entry for a path keeps its id.
            var vus = new Dictionary<string, ProjetConnu>(StringComparer.OrdinalIgnoreCase);
            foreach (ProjetConnu c in etat.ueConnus.ToList())
            {
                // Every stored path is rewritten in normalised form, which is what Retenir
                // compares against.
                c.uproject = Chemin(c.uproject);
                ProjetConnu premier;
                if (!vus.TryGetValue(c.uproject, out premier))
                {
                    vus[c.uproject] = c;
                }
                else
                {
                    foreach (EnvoiJournal envoi in etat.ueJournal)
                        if (envoi.projet == c.id) envoi.projet = premier.id;
                    etat.ueConnus.Remove(c);
                }
            }
        }

        /// <summary>
        /// Finds or adds a known project by normalised path, ignoring case. New entries stop at
        /// 200, and null is returned then. Nothing is saved here: callers call etat.Enregistrer.
        /// </summary>
        ProjetConnu Retenir(string uproject, string version = null)
        {
            if (string.IsNullOrEmpty(uproject)) return null;
            uproject = Chemin(uproject);
            ProjetConnu p = etat.ueConnus.FirstOrDefault(x => string.Equals(x.uproject, uproject, StringComparison.OrdinalIgnoreCase));
            if (p == null)
            {
                if (etat.ueConnus.Count >= 200) return null;
                // The id is the first 12 hex characters of a new Guid.
                p = new ProjetConnu { id = Guid.NewGuid().ToString("N").Substring(0, 12), uproject = uproject };
                etat.ueConnus.Add(p);
            }
            if (!string.IsNullOrEmpty(version)) p.version = version;
            // Local time as "yyyy-MM-dd HH:mm", sent to the page as seen.
            p.vu = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            return p;
        }

        ProjetConnu RetenirEditeur(EditeurUnreal ed)
        {
            string uproject = UprojectDe(ed);
            return uproject != null ? Retenir(uproject, ed.version) : null;
        }

        static string UprojectDe(EditeurUnreal ed)
        {
            try
            {
                if (ed == null || string.IsNullOrEmpty(ed.racine) || !Directory.Exists(ed.racine)) return null;
                string[] fichiers = Directory.GetFiles(ed.racine, "*.uproject");
                // Prefers the .uproject named like the project the editor reports, otherwise the
                // first one in its root; null when there is no root or no such file.
                return fichiers.FirstOrDefault(x => string.Equals(Path.GetFileNameWithoutExtension(x), ed.project, StringComparison.OrdinalIgnoreCase))
                       ?? fichiers.FirstOrDefault();
            }
            catch { return null; }
        }

        static bool MemeDossier(string uproject, EditeurUnreal ed)
        {
            if (ed == null || string.IsNullOrEmpty(ed.racine) || string.IsNullOrEmpty(uproject)) return false;
            try
            {
                // True when the uproject's folder and the editor root are the same path, ignoring
                // case and a trailing backslash.
                return string.Equals(Path.GetFullPath(Path.GetDirectoryName(uproject)).TrimEnd('\\'),
                                     Path.GetFullPath(ed.racine).TrimEnd('\\'),
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        ProjetConnu ProjetPar(JObject m)
        {
            string id = Chaine(m, "id");
            // The id in the message must match an entry exactly; a missing or unknown id gives
            // null, which each pj.* case checks.
            return id != null ? etat.ueConnus.FirstOrDefault(x => x.id == id) : null;
        }

        /// <summary>Adds one entry to the sending log of a project; the log keeps the last 500 entries.</summary>
        void Noter(ProjetConnu p, string genre, List<object> resultats)
        {
            // Nothing is logged for an unknown project or an empty result list.
            if (p == null || resultats == null || resultats.Count == 0) return;
            var envoi = new EnvoiJournal { date = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), projet = p.id, kind = genre };
            foreach (object r in resultats)
            {
                // Results are anonymous objects of several shapes; reading them through JObject
                // picks name, ok, code and error from whichever fields exist, with error falling
                // back to rtError.
                JObject o = JObject.FromObject(r);
                string nom = (string)o["name"] ?? "";
                bool ok = o["ok"] != null && o["ok"].Type == JTokenType.Boolean && (bool)o["ok"];
                envoi.files.Add(new LigneJournal
                {
                    name = nom,
                    ok = ok,
                    code = (string)o["code"] ?? "",
                    error = (string)o["error"] ?? (string)o["rtError"] ?? "",
                });
            }
            etat.ueJournal.Add(envoi);
            // Only the 500 newest entries across all projects are kept: at 503 entries, the first
            // 3 are removed.
            if (etat.ueJournal.Count > 500)
                etat.ueJournal.RemoveRange(0, etat.ueJournal.Count - 500);
            etat.Enregistrer();
        }

        /// <summary>Once: records the projects already prepared before the project list existed.</summary>
        void ReprendreAutorises()
        {
            // The flag is set first, so this runs once per saved state; EnvoyerProjets saves it
            // afterwards.
            if (etat.ueRepris) return;
            etat.ueRepris = true;
            var candidats = new List<string>();
            foreach (PreparationUnreal prep in etat.uePreparations)
                if (prep != null) candidats.Add(prep.uproject);
            candidats.Add(etat.ueUproject);
            // Folders from saved Unreal preferences, plus the last used folder, are searched for
            // .uproject files.
            foreach (string dossier in etat.ueProjets.Keys.Concat(new[] { etat.ueDernier }))
            {
                try
                {
                    if (!string.IsNullOrEmpty(dossier) && Directory.Exists(dossier))
                        candidats.AddRange(Directory.GetFiles(Path.GetFullPath(dossier), "*.uproject"));
                }
                catch { }
            }
            foreach (string f in candidats)
                if (!string.IsNullOrEmpty(f) && File.Exists(f) && Unreal.Autorise(f)) Retenir(f);
        }

        async Task EnvoyerProjets(bool chercher)
        {
            // Duplicates are merged first, so the lookups below find one entry per path.
            Fusionner();
            List<EditeurUnreal> eds;
            // Editors are scanned again only when asked and no Unreal operation is running;
            // otherwise the editors from the last scan are used.
            if (chercher && !unreal.Occupe) eds = await unreal.Chercher();
            else eds = unreal.Trouves;
            List<ProjetOuvert> ouverts = await Task.Run(() => Unreal.ProjetsOuverts());
            // Projects of reachable editors and of open editor processes are recorded, then older
            // prepared ones.
            foreach (EditeurUnreal ed in eds) RetenirEditeur(ed);
            foreach (ProjetOuvert o in ouverts) Retenir(o.uproject);
            ReprendreAutorises();
            etat.Enregistrer();

            // Order: open projects first, then by last send date descending, then by name. The
            // "yyyy-MM-dd HH:mm" strings sort like dates, and projects never sent have "" and come
            // after the others.
            var liste = etat.ueConnus.Select(p =>
            {
                // A project is linked to a reachable editor by comparing its folder with the
                // editor root; the running editor's version then wins over the stored one.
                EditeurUnreal e = eds.FirstOrDefault(x => MemeDossier(p.uproject, x));
                bool existe = File.Exists(p.uproject);
                // Send and error counts add up the file lines marked ok and not ok across all log
                // entries of the project.
                List<EnvoiJournal> envois = etat.ueJournal.Where(x => x.projet == p.id).ToList();
                return new
                {
                    id = p.id,
                    name = Path.GetFileNameWithoutExtension(p.uproject),
                    version = e != null ? e.version : p.version,
                    exists = existe,
                    open = e != null || ouverts.Any(x => string.Equals(Chemin(x.uproject), p.uproject, StringComparison.OrdinalIgnoreCase)),
                    editor = e != null ? e.id : null,
                    retarget = e != null && Unreal.ReciblagePossible(e),
                    allowed = existe && Unreal.Autorise(p.uproject),
                    seen = p.vu,
                    sends = envois.Sum(x => x.files.Count(f => f.ok)),
                    errors = envois.Sum(x => x.files.Count(f => !f.ok)),
                    last = envois.Count > 0 ? envois[envois.Count - 1].date : "",
                };
            })
            .OrderByDescending(x => x.open)
            .ThenByDescending(x => x.last)
            .ThenBy(x => x.name, StringComparer.OrdinalIgnoreCase)
            .ToList();
            // busy tells the page whether an Unreal operation is still running.
            Poster(new { type = "pj.list", projects = liste, busy = unreal.Occupe });
        }

        void EnvoyerJournal(ProjetConnu p)
        {
            if (p == null) return;
            // Newest entries first, at most 200 of them.
            var entrees = etat.ueJournal.Where(x => x.projet == p.id).Reverse().Take(200)
                .Select(x => new
                {
                    date = x.date,
                    kind = x.kind,
                    files = x.files.Select(f => new { name = f.name, ok = f.ok, code = f.code, error = f.error }),
                });
            Poster(new { type = "pj.journal", id = p.id, entries = entrees });
        }

        async void Projets(string type, JObject m, Web.CoreWebView2WebMessageReceivedEventArgs ev)
        {
            // pj.pick and pj.drop break out of the switch to the shared import at the end; unknown
            // types return.
            switch (type)
            {
                case "pj.list":
                    await EnvoyerProjets(true);
                    return;
                case "pj.add":
                    {
                        string choisi = ChoisirUproject();
                        if (choisi == null) return;
                        Retenir(choisi);
                        etat.Enregistrer();
                        await EnvoyerProjets(false);
                        return;
                    }
                case "pj.journal":
                    EnvoyerJournal(ProjetPar(m));
                    return;
                case "pj.clear":
                    {
                        ProjetConnu p = ProjetPar(m);
                        if (p == null) return;
                        etat.ueJournal.RemoveAll(x => x.projet == p.id);
                        etat.Enregistrer();
                        EnvoyerJournal(p);
                        return;
                    }
                case "pj.forget":
                    {
                        ProjetConnu p = ProjetPar(m);
                        if (p == null) return;
                        // Forgetting a project also deletes its whole log.
                        etat.ueConnus.Remove(p);
                        etat.ueJournal.RemoveAll(x => x.projet == p.id);
                        etat.Enregistrer();
                        await EnvoyerProjets(false);
                        return;
                    }
                case "pj.folder":
                    {
                        ProjetConnu p = ProjetPar(m);
                        try
                        {
                            if (p != null && File.Exists(p.uproject))
                                Process.Start("explorer.exe", "/select,\"" + p.uproject + "\"");
                        }
                        catch { }
                        return;
                    }
                case "pj.open":
                    {
                        ProjetConnu p = ProjetPar(m);
                        if (p == null || !File.Exists(p.uproject)) return;
                        try
                        {
                            // Opens the .uproject with its associated program; a failure is
                            // reported through pj.allowed with the state openFailed.
                            Process.Start(new ProcessStartInfo(p.uproject) { UseShellExecute = true });
                        }
                        catch
                        {
                            Poster(new { type = "pj.allowed", id = p.id, state = "openFailed" });
                        }
                        return;
                    }
                case "pj.allow":
                    {
                        ProjetConnu p = ProjetPar(m);
                        // Nothing happens for an unknown or missing project, or while an Unreal
                        // operation runs.
                        if (p == null || !File.Exists(p.uproject) || unreal.Occupe) return;
                        // Open editor processes are read first: an open project has to be closed
                        // and reopened by Autoriser, while a closed one is prepared directly.
                        List<ProjetOuvert> ouverts = await Task.Run(() => Unreal.ProjetsOuverts());
                        ProjetOuvert ouvert = ouverts.FirstOrDefault(x => string.Equals(Chemin(x.uproject), p.uproject, StringComparison.OrdinalIgnoreCase));
                        // Occupe is held through either path and released in finally, then the
                        // project list is sent again.
                        unreal.Occupe = true;
                        try
                        {
                            if (ouvert != null)
                            {
                                await Autoriser(ouvert);
                            }
                            else
                            {
                                string etatProjet = await Task.Run(() => Unreal.Preparer(p.uproject, etat, true));
                                Poster(new { type = "pj.allowed", id = p.id, state = etatProjet });
                            }
                        }
                        finally
                        {
                            unreal.Occupe = false;
                        }
                        await EnvoyerProjets(false);
                        return;
                    }
                case "pj.anims":
                    {
                        // Animations and kept conversions are sent together so the page can offer
                        // both kinds for sending.
                        object anims = await Task.Run(() => mixamo.Lister());
                        Poster(new
                        {
                            type = "pj.anims",
                            data = anims,
                            conv = new { texture = Conversions("texture"), audio = Conversions("audio") },
                        });
                        return;
                    }
                case "pj.sendconv":
                    {
                        // Any kind other than "audio" means texture.
                        string genreConv = Chaine(m, "kind") == "audio" ? "audio" : "texture";
                        var chemins = new List<string>();
                        var noms = m["names"] as JArray;
                        if (noms != null)
                        {
                            // At most 500 names, each reduced to a file name inside that kind's
                            // conversions folder.
                            foreach (JToken n in noms.Take(500))
                                if (n.Type == JTokenType.String)
                                    chemins.Add(Path.Combine(DossierConversions(genreConv), Path.GetFileName((string)n)));
                        }
                        await ImporterFichiers(Chaine(m, "editor"), Chaine(m, "folder"), chemins);
                        return;
                    }
                case "pj.pick":
                case "pj.drop":
                    break;
                default:
                    return;
            }

            var fichiers = new List<string>();
            if (type == "pj.drop")
            {
                // Files dropped on the page arrive with the message as CoreWebView2File objects
                // holding real paths; other objects are skipped.
                if (ev != null && ev.AdditionalObjects != null)
                {
                    foreach (object objet in ev.AdditionalObjects)
                    {
                        var depose = objet as Web.CoreWebView2File;
                        if (depose != null && !string.IsNullOrEmpty(depose.Path)) fichiers.Add(depose.Path);
                    }
                }
            }
            else
            {
                // The dialog filter comes from the kind, for audio
                // "<title>|*.wav;*.ogg;*.flac;*.aif;*.aiff".
                string genre = Chaine(m, "kind") == "audio" ? "audio" : "texture";
                string[] exts = genre == "audio" ? ExtSons : ExtTextures;
                string titre = Textes.Get(genre == "audio" ? "pj.sounds" : "pj.textures");
                string filtre = titre + "|" + string.Join(";", exts.Select(x => "*" + x));
                using (var dlg = new OpenFileDialog { Filter = filtre, Multiselect = true, Title = titre })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    fichiers.AddRange(dlg.FileNames);
                }
            }
            await ImporterFichiers(Chaine(m, "editor"), Chaine(m, "folder"), fichiers);
        }

        /// <summary>Sends textures and sounds into an open Unreal editor. <paramref name="dossier"/> is a JSON object
        /// giving the content folder per kind.</summary>
        async Task ImporterFichiers(string idEd, string dossier, List<string> chemins)
        {
            // An editor id not found in the last scan ends with the code gone.
            EditeurUnreal ed = unreal.Trouver(idEd);
            if (ed == null)
            {
                Poster(new { type = "pj.sent", ok = false, code = "gone", results = new object[0] });
                return;
            }
            // The busy check comes after the editor check, so a vanished editor is reported first.
            if (unreal.Occupe)
            {
                Poster(new { type = "ue.busy" });
                return;
            }

            var fichiers = new List<string>();
            var genres = new List<string>();
            var resultats = new List<object>();
            // Only the first 500 paths count; unknown extensions and missing files get a result
            // with code type and an empty kind, so Noter does not log them.
            foreach (string chemin in chemins.Take(500))
            {
                string genre = GenreDe(chemin);
                if (genre == null || !File.Exists(chemin))
                {
                    resultats.Add(new { name = Path.GetFileName(chemin), ok = false, code = "type", kind = "" });
                }
                else
                {
                    fichiers.Add(chemin);
                    genres.Add(genre);
                }
            }

            JObject dossiers;
            // A missing or malformed folder object becomes empty, and dossierDe then falls back
            // for each kind.
            try { dossiers = JObject.Parse(dossier ?? "{}"); }
            catch { dossiers = new JObject(); }
            Func<string, string> dossierDe = g =>
            {
                string s = dossiers[g] != null && dossiers[g].Type == JTokenType.String ? (string)dossiers[g] : null;
                // An invalid or missing folder falls back to /Game/Audio or /Game/Textures. With
                // {"texture":"/Game/Props"}, textures go to /Game/Props if Unreal.DossierValide
                // accepts it, and sounds to /Game/Audio.
                if (!Unreal.DossierValide(s)) return g == "audio" ? "/Game/Audio" : "/Game/Textures";
                return s;
            };

            // The editor's project is recorded even when no file is sent.
            ProjetConnu projet = RetenirEditeur(ed);
            // With no valid file, the rejected ones are returned at once without contacting the
            // editor.
            if (fichiers.Count == 0)
            {
                Poster(new { type = "pj.sent", ok = true, results = resultats });
                return;
            }

            Poster(new { type = "pj.sending", total = fichiers.Count });
            unreal.Occupe = true;
            // The flag and the activity are both released in finally, even when sending throws.
            IDisposable activite = Activite.Debut(Textes.Get("act.unreal"));
            try
            {
                // One destination folder per file, parallel to fichiers; the callback reports each
                // file as pj.file on the interface thread.
                List<ResultatUnreal> retours = await unreal.EnvoyerFichiers(ed, fichiers,
                    fichiers.Select((f, i) => dossierDe(genres[i])).ToList(),
                    (i, r) => SurUi(() => Poster(new
                    {
                        type = "pj.file",
                        i = i,
                        total = fichiers.Count,
                        name = Path.GetFileName(fichiers[i]),
                        ok = r.ok,
                    })));
                for (int i = 0; i < fichiers.Count; i++)
                {
                    // A file with no answer counts as failed with the code connect.
                    ResultatUnreal r = i < retours.Count ? retours[i] : new ResultatUnreal { code = "connect" };
                    resultats.Add(new { name = Path.GetFileName(fichiers[i]), ok = r.ok, code = r.code, error = r.error, kind = genres[i] });
                }
            }
            finally
            {
                unreal.Occupe = false;
                activite.Dispose();
            }

            // Results are logged per kind, one log entry for textures and one for sounds.
            foreach (string genreNote in new[] { "texture", "audio" })
                Noter(projet, genreNote, resultats.Where(o => (string)JObject.FromObject(o)["kind"] == genreNote).ToList());
            // The folders actually used go back to the page with the results.
            Poster(new
            {
                type = "pj.sent",
                ok = true,
                project = ed.project,
                results = resultats,
                folders = new { texture = dossierDe("texture"), audio = dossierDe("audio") },
            });
        }

        // ---------------- Downloads ----------------

        class Telechargement
        {
            /// <summary>
            /// n is the sequence number the page sends back; demande and report keep the WebView2
            /// download on hold; propose is the full path WebView2 proposed.
            /// </summary>
            public int n;
            public Web.CoreWebView2DownloadStartingEventArgs demande;
            public Web.CoreWebView2Deferral report;
            public string propose;
            public string dossier;  // folder chosen in the dialog box
        }
        /// <summary>
        /// Grows by one for each queued download.
        /// </summary>
        int numeroTelechargement;
        /// <summary>
        /// Downloads waiting for an answer; only the head of the queue is asked on the page at any
        /// time.
        /// </summary>
        readonly Queue<Telechargement> enAttente = new Queue<Telechargement>();
        /// <summary>The site page announced ("hello" with dl) that it shows the download question.</summary>
        bool pageSaitDemander;

        internal void BrancherTelechargements(Web.CoreWebView2 c, bool site)
        {
            // Each new page load clears the flag, so a page must say hello with dl again before
            // downloads ask.
            if (site)
                c.ContentLoading += (s, e) => { pageSaitDemander = false; };
            // site decides whether downloads from this view may ask for a folder.
            c.DownloadStarting += (s, e) => SurTelechargement(e, site);
        }

        /// <summary>Folder chosen by the player, or null if none or it no longer exists.</summary>
        string DossierMemorise()
        {
            // A remembered folder that has since been deleted counts as none.
            if (string.IsNullOrEmpty(etat.dlDossier) || !Directory.Exists(etat.dlDossier)) return null;
            return etat.dlDossier;
        }

        /// <summary>Downloads folder WebView2 uses by default, or else the user's Downloads folder.</summary>
        string DossierDeWindows()
        {
            // Read from the site view's profile; if that fails, the user's Downloads folder is
            // used.
            try { return vueSite.CoreWebView2.Profile.DefaultDownloadFolderPath; }
            catch
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                    "Downloads");
            }
        }

        void SurTelechargement(Web.CoreWebView2DownloadStartingEventArgs e, bool site)
        {
            string dossier = DossierMemorise();

            // Folder remembered and no question wanted: the file goes straight there.
            if (dossier != null && etat.dlSansDemander)
            {
                // No deferral is needed: the path is changed inside the event.
                Ranger(e, e.ResultFilePath, dossier);
                return;
            }

            // Only a site page able to show the question asks for a folder; other downloads keep the default.
            if (!site || !pageSaitDemander) return;

            // Each waiting download gets a new number, and the page answers with it, so replies to
            // an older question are ignored.
            var t = new Telechargement
            {
                n = ++numeroTelechargement,
                demande = e,
                report = e.GetDeferral(),      // lets the time to choose
                propose = e.ResultFilePath,
            };
            enAttente.Enqueue(t);
            // Only the first queued download is asked now; the others are asked in turn by
            // TraiterTelechargement.
            if (enAttente.Count == 1) Demander();
        }

        static void Ranger(Web.CoreWebView2DownloadStartingEventArgs e, string propose, string dossier)
        {
            try
            {
                // A proposed file that is already in the target folder keeps its name.
                if (String.Equals(Path.GetDirectoryName(propose), dossier.TrimEnd('\\'),
                                  StringComparison.OrdinalIgnoreCase)) return;
                string nom = Path.GetFileNameWithoutExtension(propose), ext = Path.GetExtension(propose);
                string voulu = Path.Combine(dossier, nom + ext);
                // Adds " (1)", " (2)" and so on until the name is free, trying up to " (999)":
                // with report.pdf and report (1).pdf present, the result is report (2).pdf.
                for (int i = 1; File.Exists(voulu) && i < 1000; i++)
                    voulu = Path.Combine(dossier, nom + " (" + i + ")" + ext);
                // Any error leaves WebView2's path unchanged.
                e.ResultFilePath = voulu;
            }
            catch { }
        }

        void Demander()
        {
            // Also called on every hello, so a reloaded page shows the pending question again.
            if (enAttente.Count == 0) return;
            var t = enAttente.Peek();
            Poster(new { type = "dl.ask", n = t.n, name = Path.GetFileName(t.propose),
                         folder = DossierDe(t) });
        }

        /// <summary>Completes the first waiting download: cancelled if <paramref name="annule"/>,
        /// otherwise placed in <paramref name="dossier"/> when it is given.</summary>
        void Terminer(string dossier, bool annule)
        {
            // The head is dequeued first, so an error while cancelling or completing cannot hold
            // up the next download.
            var t = enAttente.Dequeue();
            try
            {
                if (annule) t.demande.Cancel = true;
                else if (dossier != null) Ranger(t.demande, t.propose, dossier);
                // Completing the deferral lets WebView2 start the download, or drop it when
                // cancelled.
                t.report.Complete();
            }
            catch { }
        }

        string DossierDe(Telechargement t)
        {
            // The folder picked with Browse comes first, then the remembered folder, then the
            // folder WebView2 proposed.
            return t.dossier ?? DossierMemorise() ?? Path.GetDirectoryName(t.propose);
        }

        string ChoisirDossier(string depart)
        {
            using (var dlg = new FolderBrowserDialog { Description = Textes.Get("dl.pick"), ShowNewFolderButton = true })
            {
                // Starts in depart only when it exists; null when the dialog is cancelled.
                if (!string.IsNullOrEmpty(depart) && Directory.Exists(depart)) dlg.SelectedPath = depart;
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.SelectedPath : null;
            }
        }

        /// <summary>Opens the memorized folder, or the one Windows wants if no choice has been made.</summary>
        void OuvrirDossierTelechargements()
        {
            try
            {
                string d = DossierMemorise() ?? DossierDeWindows();
                // A trailing backslash before the closing quote would escape it on the command
                // line, so it is trimmed; a drive root such as D:\ becomes "D:\\" so the pair
                // still reads as one backslash.
                if (Directory.Exists(d))
                    Process.Start("explorer.exe", "\"" + d.TrimEnd('\\') + (d.TrimEnd('\\').EndsWith(":") ? "\\\\" : "") + "\"");
            }
            catch { /* no folder: we do not force it */ }
        }

        /// <summary>Avoids dialog box recursion (FolderBrowserDialog pumps messages):
        /// a click sent meanwhile would open a second dialog box.</summary>
        bool choixDossierOuvert;

        void MessageTelechargement(string type, JObject m)
        {
            // The work runs later through BeginInvoke, outside the WebMessageReceived handler,
            // because it can open modal dialogs; messages that arrive while a dialog is open are
            // dropped.
            BeginInvoke(new Action(() =>
            {
                if (choixDossierOuvert) return;
                choixDossierOuvert = true;
                try { TraiterTelechargement(type, m); }
                finally { choixDossierOuvert = false; }
            }));
        }

        void TraiterTelechargement(string type, JObject m)
        {
            if (type == "dl.folder")                        // change folder, no file pending needed
            {
                // Picks starting from the remembered or default folder; the state is sent again
                // even when the dialog is cancelled.
                string d = ChoisirDossier(DossierMemorise() ?? DossierDeWindows());
                if (d != null) { etat.dlDossier = d; etat.Enregistrer(); }
                EnvoyerEtat();
                return;
            }
            if (type == "dl.open") { OuvrirDossierTelechargements(); return; }
            if (type == "dl.every")                         // ask every time, or not
            {
                // on true means ask every time; switching to never asking without a valid folder
                // stores the Windows folder, so the silent mode has a target.
                etat.dlSansDemander = !Vrai(m, "on");
                if (etat.dlSansDemander && DossierMemorise() == null) etat.dlDossier = DossierDeWindows();
                etat.Enregistrer();
                EnvoyerEtat();
                return;
            }

            // The page's n must equal the head's number; any other n is ignored.
            var an = m["n"];
            if (enAttente.Count == 0 || an == null || an.Type != JTokenType.Integer || (int)an != enAttente.Peek().n)
                return;                                      // stale message

            if (type == "dl.cancel")
            {
                Terminer(dossier: null, annule: true);
            }
            else if (type == "dl.browse")
            {
                // Browse only changes the folder shown; the download stays queued and is asked
                // again below with the new folder.
                var t = enAttente.Peek();
                string d = ChoisirDossier(DossierDe(t));
                if (d != null) t.dossier = d;                // shown, not validated
            }
            else if (type == "dl.go")
            {
                string d = DossierDe(enAttente.Peek());
                // With remember, the folder is stored and asking stops for later downloads.
                if (Vrai(m, "remember"))
                {
                    etat.dlDossier = d;
                    etat.dlSansDemander = true;
                    etat.Enregistrer();
                }
                Terminer(d, false);
                if (etat.dlSansDemander)                     // now memorized: the others follow
                    while (enAttente.Count > 0) Terminer(d, false);
                EnvoyerEtat();
            }
            else return;

            // After any answer the next download is asked, or the page is told to close the
            // question when the queue is empty.
            if (enAttente.Count > 0) Demander(); else Poster(new { type = "dl.close" });
        }

        // ---------------- Test mode (--dev) ----------------

        /// <summary>The two test options (sharp rendering and effects) sent to the site pages in --dev.</summary>
        object EtatEssai()
        {
            // Outside --dev the page receives trial: null.
            if (!Config.Dev) return null;
            return new
            {
                sharp = Essai.AffichageNet,
                fx = Essai.Effets,
            };
        }

        /// <summary>Installs the test script run on every page of the site, replacing the previous one.</summary>
        async Task PoserScriptEssai(Web.CoreWebView2 c)
        {
            if (!Config.Dev) return;
            // Removing by the stored id stops two scripts from running on each new document.
            if (scriptEssai != null)
            {
                try { c.RemoveScriptToExecuteOnDocumentCreated(scriptEssai); } catch { }
                scriptEssai = null;
            }
            string script = Essai.ScriptPage();
            // The script applies only to documents created afterwards, which is why ChangerReglage
            // reloads the page.
            if (script != null) scriptEssai = await c.AddScriptToExecuteOnDocumentCreatedAsync(script);
        }

        /// <summary>Writes a line to the launcher log at start-up, with the WebView2 browser version,
        /// the display and the test settings.</summary>
        void JournalDemarrage()
        {
            string moteur = "?";
            // "?" is logged when the browser version cannot be read.
            try { moteur = env.BrowserVersionString; } catch { }
            Activite.Journal("Démarrage" + (Config.Dev ? " en mode --dev" : "")
                             + ". WebView2 " + moteur
                             + ". Affichage : " + Essai.InfoAffichage(Handle)
                             + ". Réglages : " + Essai.Resume() + ".");
            Activite.Journal("Programme : " + Essai.InfoProgramme() + ".");
            ProfilAuJournal();
        }

        /// <summary>Weight of the WebView2 browser profile, measured off the interface thread and written to the log.</summary>
        void ProfilAuJournal()
        {
            // Runs on the thread pool and is not awaited, so the measurement never delays the
            // interface.
            Task.Run(() => Activite.Journal("Profil du navigateur (EBWebView) : " + Essai.TailleProfil() + "."));
        }

        /// <summary>Turns one of the two test options on or off. The rendering option needs a restart: the launcher
        /// restarts itself. The effects apply at once: the page script is reinstalled before reloading.</summary>
        async void ChangerReglage(string cle, JToken valeur)
        {
            // Only boolean values are accepted, and only in --dev mode.
            if (!Config.Dev || valeur == null || valeur.Type != JTokenType.Boolean) return;
            bool on = (bool)valeur;
            switch (cle)
            {
                // An unchanged value returns before anything is saved or logged.
                case "sharp": if (Essai.AffichageNet == on) return; Essai.AffichageNet = on; break;
                case "fx": if (Essai.Effets == on) return; Essai.Effets = on; break;
                default: return;
            }
            Essai.Enregistrer();
            Activite.Journal("Réglage d'essai changé. Réglages : " + Essai.Resume() + ".");
            if (cle == "sharp")
            {
                // The page is told a restart is coming; the 700 ms timer leaves time for that
                // message before the process ends.
                Poster(new { type = "trial.restart" });
                var t = new System.Windows.Forms.Timer { Interval = 700 };
                t.Tick += (s, e) =>
                {
                    t.Stop();
                    try
                    {
                        // Restarts with --dev --apres-maj; if the start fails, the launcher keeps
                        // running with the new setting already saved.
                        Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--dev --apres-maj")
                                      { UseShellExecute = true });
                    }
                    catch { return; }
                    Environment.Exit(0);
                };
                t.Start();
                return;
            }
            var c = vueSite.CoreWebView2;
            if (c == null) return;
            try
            {
                // The script is reinstalled, then the page reloaded so the new effects setting
                // takes hold.
                await PoserScriptEssai(c);
                c.Reload();
            }
            catch { }
        }

        /// <summary>Empties the browser disk cache (--dev only).</summary>
        async void ViderCache()
        {
            if (!Config.Dev || vueSite.CoreWebView2 == null) return;
            bool ok = false;
            try
            {
                // Only the disk cache is cleared; other browsing data stays.
                await vueSite.CoreWebView2.Profile.ClearBrowsingDataAsync(Web.CoreWebView2BrowsingDataKinds.DiskCache);
                ok = true;
            }
            catch { }
            Activite.Journal(ok ? "Cache du navigateur vidé." : "Le cache du navigateur n'a pas pu être vidé.");
            Poster(new { type = "trial.cacheDone", ok = ok });
            // The profile size is logged again after clearing.
            ProfilAuJournal();
        }

        // ---------------- Messages from the pages ----------------

        void VueSite_Message(object sender, Web.CoreWebView2WebMessageReceivedEventArgs e)
        {
            Uri source;
            // A message counts as the site's when its source is a site address.
            bool site = Uri.TryCreate(e.Source, UriKind.Absolute, out source) && Config.EstSite(source);
            // Otherwise it is accepted only from the offline page: while horsLigne is true and the
            // source is not HTTP or HTTPS.
            bool pageHorsLigne = !site && horsLigne
                                 && (source == null || (source.Scheme != Uri.UriSchemeHttp && source.Scheme != Uri.UriSchemeHttps));
            if (!site && !pageHorsLigne) return;

            JObject m;
            // Invalid JSON is ignored.
            try { m = JObject.Parse(e.WebMessageAsJson); }
            catch { return; }

            // The offline page may only move or maximize the window.
            if (pageHorsLigne)
            {
                string action = Chaine(m, "action");
                if (Chaine(m, "type") == "win" && (action == "drag" || action == "max")) Fenetre(action);
                return;
            }

            string type = Chaine(m, "type");
            string id = Chaine(m, "id");
            // The type and id of the last message, except the frequent perf messages, are kept in
            // Activite.DernierMessage.
            if (type != "perf") Activite.DernierMessage = (type ?? "?") + (id != null ? " " + id : "");
            bool demo = Vrai(m, "demo");

            switch (type)
            {
                case "hello":
                    // hello tells whether the page can ask about downloads; the state and any
                    // pending download question are sent in reply.
                    pageSaitDemander = Vrai(m, "dl");
                    EnvoyerEtat();
                    Demander();
                    return;
                case "dl.go":
                case "dl.browse":
                case "dl.cancel":
                case "dl.folder":
                case "dl.every":
                case "dl.open":
                    // All download messages go through MessageTelechargement, which may open
                    // dialogs.
                    MessageTelechargement(type, m);
                    return;
                case "install":
                    Installer(id, demo);
                    return;
                case "play":
                    Jouer(id, demo);
                    return;
                case "uninstall":
                    Desinstaller(id, demo);
                    return;
                case "stop":
                    // Passes the stop request on to the installer.
                    installeur.Arreter();
                    return;
                case "launcher.update":
                    MettreAJourLauncher();
                    return;
                case "win":
                    Fenetre(Chaine(m, "action"));
                    return;
                case "perf":
                    mesureSite.Page(m, source);
                    return;
                case "trial.set":
                    ChangerReglage(Chaine(m, "key"), m["on"]);
                    return;
                case "trial.cache":
                    ViderCache();
                    return;
            }

            // Prefixed groups are accepted only from their own pages: mc.* from the Mixamo page,
            // ue.* from the Mixamo or projects page, pj.* from the projects page, cv.keep from the
            // converter page.
            if (type != null && type.StartsWith("mc.") && Config.EstPageMixamo(source))
                Mixamo(type, m, e);
            if (type != null && type.StartsWith("ue.") && (Config.EstPageMixamo(source) || Config.EstPageProjets(source)))
                VersUnreal(type, m);
            if (type != null && type.StartsWith("pj.") && Config.EstPageProjets(source))
                Projets(type, m, e);
            if (type == "cv.keep" && Config.EstPageConvertisseur(source))
                GarderConversion(m);
        }

        static string Chaine(JObject m, string cle)
        {
            // Non-string values give null, so a number or object sent in place of a string reads
            // as missing.
            var t = m[cle];
            return (t != null && t.Type == JTokenType.String) ? (string)t : null;
        }

        static bool Vrai(JObject m, string cle)
        {
            // Only a JSON true counts; the string "true" or the number 1 gives false.
            return m[cle] != null && m[cle].Type == JTokenType.Boolean && (bool)m[cle];
        }

        void Poster(object message)
        {
            // Messages go to the site view only; nothing is sent before its CoreWebView2 exists,
            // and send errors are ignored.
            if (vueSite.CoreWebView2 == null) return;
            try
            {
                vueSite.CoreWebView2.PostWebMessageAsJson(JsonConvert.SerializeObject(message));
            }
            catch { }
        }

        void Fenetre(string action)
        {
            // Unknown actions are ignored.
            switch (action)
            {
                case "min": WindowState = FormWindowState.Minimized; break;
                case "max": BasculerAgrandir(); break;
                case "close": Close(); break;
                case "drag": Deplacer(); break;
            }
        }

        // ---------------- Products ----------------

        bool MixamoInstalle(Produit p)
        {
            // Installed means both the catalogue record and mixamo.Installe agree.
            return Installeur.EstInstalle(p, etat.De(p.id), false) && mixamo.Installe;
        }

        void EnvoyerEtat()
        {
            var produits = new JObject();
            // A missing product list counts as empty, and products without an id are skipped.
            foreach (Produit d in catalogue.products ?? new List<Produit>())
            {
                if (d == null || string.IsNullOrEmpty(d.id)) continue;
                EtatProduit e = etat.De(d.id);
                // Products opened as mixamo also need the tool to be present to count as
                // installed.
                bool installe = d.open == "mixamo" ? MixamoInstalle(d) : Installeur.EstInstalle(d, e, false);
                var g = new JObject
                {
                    ["status"] = d.status ?? "",
                    ["title"] = d.title ?? "",
                    ["open"] = d.open ?? "",
                    ["full"] = d.AUnJeuComplet,
                    ["installed"] = installe,
                    ["version"] = installe ? e.version : "",
                    ["latest"] = d.version ?? "",
                    ["update"] = installe && Installeur.AUneMiseAJour(d, e, false),
                };
                if (d.demo != null)
                {
                    bool demoInstallee = Installeur.EstInstalle(d, e, true);
                    g["demo"] = new JObject
                    {
                        ["installed"] = demoInstallee,
                        ["version"] = demoInstallee ? e.demo : "",
                        ["latest"] = d.demo.version ?? "",
                        ["update"] = demoInstallee && Installeur.AUneMiseAJour(d, e, true),
                    };
                }
                // Product ids are sent in upper case, matching the ids in progress, done and error
                // messages.
                produits[d.id.ToUpperInvariant()] = g;
            }

            // A launcher update is reported as launcherBusy, not as a busy product; without a
            // product install, an uninstall in progress becomes the busy product.
            bool occupe = installeur.EnCours != null && installeur.EnCours != "LAUNCHER";
            // downloads.every is the inverse of dlSansDemander, and the folder is the remembered
            // one or else the Windows one.
            Poster(new
            {
                type = "state",
                version = Config.Version,
                busy = occupe ? installeur.EnCours.ToUpperInvariant()
                              : (desinstallation != null ? desinstallation.ToUpperInvariant() : null),
                busyDemo = occupe ? installeur.EnCoursDemo : desinstallationDemo,
                products = produits,
                launcherUpdate = VersionLauncherDisponible(),
                launcherBusy = installeur.EnCours == "LAUNCHER",
                downloads = new { folder = DossierMemorise() ?? DossierDeWindows(), every = !etat.dlSansDemander, open = true },
                trial = EtatEssai(),
            });
        }

        void EnvoyerProgression(Progression p)
        {
            // Launcher progress goes out as launcher.progress; product progress carries the
            // upper-case id.
            if (p.id == "LAUNCHER")
            {
                Poster(new { type = "launcher.progress", step = p.etape, percent = p.pourcent });
                return;
            }
            Poster(new
            {
                type = "progress",
                id = p.id.ToUpperInvariant(),
                demo = p.demo,
                step = p.etape,
                percent = p.pourcent,
                received = p.recu,
                total = p.total,
            });
        }

        void Erreur(string id, bool demo, string code)
        {
            // A null id becomes an empty string.
            Poster(new { type = "error", id = (id ?? "").ToUpperInvariant(), demo = demo, code = code });
        }

        async void Installer(string id, bool demo)
        {
            // An unknown product, a running install or a running uninstall each refuse with an
            // error code.
            Produit p = catalogue.Trouver(id);
            if (p == null) { Erreur(id, demo, "unavailable"); return; }
            if (installeur.EnCours != null) { Erreur(id, demo, "busy"); return; }
            if (desinstallation != null) { Erreur(id, demo, "busy"); return; }
            try
            {
                using (Activite.Debut(Textes.Get("act.install", p.title ?? p.id)))
                {
                    // The state is sent after the install task is created and before it is
                    // awaited, so the page sees the install running.
                    Task tache = installeur.Installer(p, etat.De(p.id), demo, () => etat.Enregistrer());
                    EnvoyerEtat();
                    await tache;
                }
                if (p.open == "mixamo")
                    await Task.Run(() => mixamo.RangerAncienProgramme());
                Poster(new { type = "done", id = p.id.ToUpperInvariant(), demo = demo, action = "install" });
            }
            catch (ErreurInstallation ex)
            {
                Erreur(p.id, demo, ex.Code);
            }
            catch
            {
                Erreur(p.id, demo, "unknown");
            }
            // The state is sent again whether the install worked or not.
            EnvoyerEtat();
        }

        void Jouer(string id, bool demo)
        {
            Produit p = catalogue.Trouver(id);
            if (p == null) return;
            // For the full Mixamo product, playing opens the Mixamo page in the site view instead
            // of starting a program.
            if (!demo && p.open == "mixamo")
            {
                vueSite.CoreWebView2.Navigate(Config.UrlMixamo(etat.lang));
                return;
            }
            bool lance;
            try { lance = Installeur.Lancer(p, demo); }
            catch { lance = false; }
            // A false result or an exception is reported as missing.
            if (!lance) Erreur(p.id, demo, "missing");
        }

        /// <summary>
        /// Id of the product being uninstalled, null otherwise; it blocks installs, launcher
        /// updates and other uninstalls.
        /// </summary>
        string desinstallation;
        bool desinstallationDemo;

        async void Desinstaller(string id, bool demo)
        {
            Produit p = catalogue.Trouver(id);
            if (p == null) return;
            // Refused only while this same product is installing or another uninstall runs;
            // installing a different product does not block it.
            if (installeur.EnCours != null && string.Equals(installeur.EnCours, p.id, StringComparison.OrdinalIgnoreCase))
            {
                Erreur(p.id, demo, "busy");
                return;
            }
            if (desinstallation != null)
            {
                Erreur(p.id, demo, "busy");
                return;
            }

            // Name for the question and the activity: "(démo)" in French, "(demo)" in other
            // languages.
            string nom = demo ? (p.title ?? p.id) + " (démo)" : p.title ?? p.id;
            if (demo && Textes.Lang != "fr") nom = (p.title ?? p.id) + " (demo)";
            string question = Textes.Get("uninstall.q", nom);
            // For the Mixamo product with files to keep, a note is added to the question.
            if (!demo && p.keep != null && p.keep.Count > 0 && p.open == "mixamo")
                question += "\n\n" + Textes.Get("uninstall.keep");
            // No is the default button, so pressing Enter does not uninstall.
            if (MessageBox.Show(this, question, "Galrotor Studio Launcher", MessageBoxButtons.YesNo,
                                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            desinstallation = p.id;
            desinstallationDemo = demo;
            EnvoyerEtat();
            // A single remove step at 100 percent is shown, since the uninstall reports no
            // progress of its own.
            Poster(new { type = "progress", id = p.id.ToUpperInvariant(), demo = demo, step = "remove", percent = 100, received = 0, total = 0 });
            EtatProduit ep = etat.De(p.id);
            try
            {
                using (Activite.Debut(Textes.Get("act.uninstall", nom)))
                {
                    // Runs on the thread pool so the window stays responsive.
                    await Task.Run(() => Installeur.Desinstaller(p, ep, demo));
                }
                etat.Enregistrer();
                Poster(new { type = "done", id = p.id.ToUpperInvariant(), demo = demo, action = "uninstall" });
            }
            catch
            {
                // Any failure is reported with the code disk.
                Erreur(p.id, demo, "disk");
            }
            finally
            {
                // The flag is cleared in finally, so a failure cannot leave every later install
                // refused.
                desinstallation = null;
            }
            EnvoyerEtat();
        }

        // ---------------- Mixamo ----------------

        /// <summary>Sends the animation list to the Mixamo page; an older request that ends late is dropped.</summary>
        async void EnvoyerListeMixamo()
        {
            // Only sent while the site view shows the Mixamo page.
            if (!Config.EstPageMixamo(vueSite.Source)) return;
            int n = ++listeDemandee;
            object liste = await Task.Run(() => mixamo.Lister());
            // If requests 1 and 2 both start, listeDemandee is 2 when request 1 ends, so its older
            // result is dropped; the page is checked again because the view may have navigated
            // during the listing.
            if (n != listeDemandee || !Config.EstPageMixamo(vueSite.Source)) return;
            Poster(new { type = "mc.list", data = liste });
        }

        void EnvoyerEtatMixamo()
        {
            Produit mc = catalogue.Trouver("MC");
            // installing is true while the installer works on MC.
            Poster(new
            {
                type = "mc.state",
                installed = mc != null && MixamoInstalle(mc),
                busy = mixamo.Occupe,
                installing = installeur.EnCours != null && string.Equals(installeur.EnCours, "MC", StringComparison.OrdinalIgnoreCase),
            });
        }

        async Task<string> ReparerOutilMixamo()
        {
            Produit mc = catalogue.Trouver("MC");
            // Without an installed MC product there is nothing to repair, and "ok" is returned.
            if (mc == null || !Installeur.EstInstalle(mc, etat.De(mc.id), false)) return "ok";
            string resultat;
            using (Activite.Debut(Textes.Get("act.tool")))
            {
                // Progress reaches the page through SurUi as mc.tool; any result other than ok is
                // posted once more as the final state.
                resultat = await mixamo.Reparer(Http, mc.tool,
                    (etape, pc) => SurUi(() => Poster(new { type = "mc.tool", state = etape, percent = pc })));
            }
            if (resultat != "ok") Poster(new { type = "mc.tool", state = resultat });
            return resultat;
        }

        async void Mixamo(string type, JObject m, Web.CoreWebView2WebMessageReceivedEventArgs ev)
        {
            // The name is read once for the cases that need it; it is null when absent.
            string nom = Chaine(m, "name");
            switch (type)
            {
                case "mc.hello":
                    // hello turns watching on, sends the state and the list, then repairs the
                    // tool.
                    mixamo.Surveiller(true);
                    EnvoyerEtatMixamo();
                    EnvoyerListeMixamo();
                    await ReparerOutilMixamo();
                    break;

                case "mc.import":
                    {
                        string[] choisis;
                        using (var dlg = new OpenFileDialog { Filter = "FBX (*.fbx)|*.fbx", Multiselect = true, Title = Textes.Get("mc.pick") })
                        {
                            // The import dialog opens in the folder of the last import.
                            if (!string.IsNullOrEmpty(etat.mcImport) && Directory.Exists(etat.mcImport))
                                dlg.InitialDirectory = etat.mcImport;
                            // break leaves the switch, so cancelling posts nothing.
                            if (dlg.ShowDialog(this) != DialogResult.OK) break;
                            choisis = dlg.FileNames;
                        }
                        if (choisis.Length != 0)
                        {
                            // The folder of the first chosen file is remembered for the next
                            // import.
                            etat.mcImport = Path.GetDirectoryName(choisis[0]);
                            etat.Enregistrer();
                        }
                        // Importer returns two counts, imported then skipped, posted as ok and
                        // skipped.
                        int[] compte = await Task.Run(() => mixamo.Importer(choisis));
                        Poster(new { type = "mc.imported", ok = compte[0], skipped = compte[1] });
                        EnvoyerListeMixamo();
                        break;
                    }

                case "mc.drop":
                    {
                        var chemins = new List<string>();
                        if (ev != null && ev.AdditionalObjects != null)
                        {
                            foreach (object objet in ev.AdditionalObjects)
                            {
                                var depose = objet as Web.CoreWebView2File;
                                if (depose != null && !string.IsNullOrEmpty(depose.Path)) chemins.Add(depose.Path);
                            }
                        }
                        int[] compte = await Task.Run(() => mixamo.Importer(chemins));
                        Poster(new { type = "mc.imported", ok = compte[0], skipped = compte[1] });
                        EnvoyerListeMixamo();
                        break;
                    }

                case "mc.save":
                    {
                        var aCopier = new List<string>();
                        var noms = m["names"] as JArray;
                        if (noms != null)
                        {
                            // Names are checked with MixamoOutil.NomValide, at most 5000 of them.
                            foreach (JToken n in noms.Take(5000))
                                if (n.Type == JTokenType.String && MixamoOutil.NomValide((string)n))
                                    aCopier.Add((string)n);
                        }
                        // With no valid name, every converted file is saved; with nothing
                        // converted, the handler ends without a message.
                        if (aCopier.Count == 0) aCopier = mixamo.NomsConvertis();
                        if (aCopier.Count == 0) return;
                        string dossier;
                        using (var dlg = new FolderBrowserDialog { Description = Textes.Get("mc.saveTo"), ShowNewFolderButton = true })
                        {
                            if (!string.IsNullOrEmpty(etat.mcExport) && Directory.Exists(etat.mcExport))
                                dlg.SelectedPath = etat.mcExport;
                            if (dlg.ShowDialog(this) != DialogResult.OK) break;
                            dossier = dlg.SelectedPath;
                        }
                        // The chosen folder is remembered for the next save and for the mannequin
                        // dialog.
                        etat.mcExport = dossier;
                        etat.Enregistrer();
                        int copies = await Task.Run(() => mixamo.Exporter(aCopier, dossier));
                        // Only the last part of the folder path is posted.
                        Poster(new { type = "mc.saved", count = copies, folder = Path.GetFileName(dossier.TrimEnd('\\')) });
                        break;
                    }

                case "mc.list":
                    EnvoyerListeMixamo();
                    break;

                case "mc.delete":
                    {
                        // The out flag is passed to Supprimer unchanged.
                        bool sortie = Vrai(m, "out");
                        await Task.Run(() => mixamo.Supprimer(nom, sortie));
                        EnvoyerListeMixamo();
                        break;
                    }

                case "mc.move":
                    await Task.Run(() => mixamo.Deplacer(nom));
                    EnvoyerListeMixamo();
                    break;

                case "mc.root.get":
                    {
                        string racine = await Task.Run(() => mixamo.LireRacine(nom));
                        Poster(new { type = "mc.root", name = nom, content = racine });
                        break;
                    }

                case "mc.root.set":
                    {
                        // h, r and all are passed to EcrireRacine as strings, or null when
                        // missing.
                        string hauteur = Chaine(m, "h");
                        string rotation = Chaine(m, "r");
                        string tout = Chaine(m, "all");
                        await Task.Run(() => mixamo.EcrireRacine(nom, hauteur, rotation, tout));
                        EnvoyerListeMixamo();
                        break;
                    }

                case "mc.open":
                    mixamo.OuvrirDossier(Chaine(m, "folder"));
                    break;

                case "mc.mannequinShow":
                    try
                    {
                        // Selects the last saved mannequin in Explorer if it still exists,
                        // otherwise opens its folder; before any save, nothing happens.
                        if (File.Exists(dernierMannequin))
                        {
                            Process.Start("explorer.exe", "/select,\"" + dernierMannequin + "\"");
                            break;
                        }
                        if (dernierMannequin != null && Directory.Exists(Path.GetDirectoryName(dernierMannequin)))
                            Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(dernierMannequin) + "\"");
                    }
                    catch { }
                    break;

                case "mc.mannequin":
                    {
                        bool simple = Vrai(m, "simple");
                        // FichierMannequin picks the source from key and simple; null is reported
                        // as missing.
                        string source = mixamo.FichierMannequin(Chaine(m, "key"), simple);
                        if (source == null)
                        {
                            Poster(new { type = "mc.mannequinSaved", ok = false, state = "missing" });
                            return;
                        }
                        string cible;
                        // The proposed name drops leading underscores from the source name; the
                        // dialog starts in the last export folder or on the Desktop.
                        using (var dlg = new SaveFileDialog
                        {
                            Filter = "FBX (*.fbx)|*.fbx",
                            Title = Textes.Get("mc.mannequinTo"),
                            FileName = Path.GetFileName(source).TrimStart('_'),
                            OverwritePrompt = true,
                            AddExtension = true,
                            DefaultExt = "fbx",
                        })
                        {
                            dlg.InitialDirectory = !string.IsNullOrEmpty(etat.mcExport) && Directory.Exists(etat.mcExport)
                                ? etat.mcExport
                                : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                            if (dlg.ShowDialog(this) != DialogResult.OK) break;
                            cible = dlg.FileName;
                        }
                        bool copie = await Task.Run(() =>
                        {
                            try
                            {
                                // Overwriting is allowed because the dialog has already asked
                                // about an existing file.
                                File.Copy(source, cible, true);
                                return true;
                            }
                            catch { return false; }
                        });
                        Poster(new { type = "mc.mannequinSaved", ok = copie, state = copie ? "ok" : "failed", file = Path.GetFileName(cible), show = true });
                        // Remembered only when the copy succeeded.
                        if (copie) dernierMannequin = cible;
                        break;
                    }

                case "mc.convert":
                    {
                        // While a conversion runs, the page only gets the state back.
                        if (mixamo.Occupe)
                        {
                            EnvoyerEtatMixamo();
                            return;
                        }
                        var noms = new List<string>();
                        var fichiers = m["files"] as JArray;
                        if (fichiers != null)
                        {
                            foreach (JToken n in fichiers.Take(5000))
                                if (n.Type == JTokenType.String && MixamoOutil.NomValide((string)n))
                                    noms.Add((string)n);
                        }
                        // Default suffix .UE when the page sends none.
                        string suffixe = Chaine(m, "suffix") ?? ".UE";
                        // Occupe is held only while the tool is repaired and is released before
                        // converting.
                        mixamo.Occupe = true;
                        try { await ReparerOutilMixamo(); }
                        finally { mixamo.Occupe = false; }
                        List<ResultatAnim> resultats;
                        using (Activite.Debut(Textes.Get("act.convert")))
                        {
                            // Each file's result is posted as mc.file as it finishes; the full
                            // list follows as mc.done, then a list refresh.
                            resultats = await mixamo.Convertir(noms, suffixe,
                                r => SurUi(() => Poster(new { type = "mc.file", name = r.name, ok = r.ok, error = r.error })));
                        }
                        Poster(new { type = "mc.done", results = resultats });
                        EnvoyerListeMixamo();
                        break;
                    }
            }
        }

        // ---------------- Unreal ----------------

        PrefUnreal PrefDe(EditeurUnreal ed)
        {
            // The key is the editor root trimmed and lowercased, so one folder in any case shares
            // one entry; a new default entry is stored but not saved here.
            string cle = (ed.racine ?? "").Trim().ToLowerInvariant();
            PrefUnreal pref;
            if (!etat.ueProjets.TryGetValue(cle, out pref))
            {
                pref = new PrefUnreal();
                etat.ueProjets[cle] = pref;
            }
            return pref;
        }

        string ChoisirUproject()
        {
            using (var dlg = new OpenFileDialog { Filter = "Unreal Engine (*.uproject)|*.uproject", Multiselect = false, Title = Textes.Get("ue.pick") })
            {
                try
                {
                    // Starts in the folder of the last chosen project; errors reading it are
                    // ignored.
                    if (!string.IsNullOrEmpty(etat.ueUproject) && Directory.Exists(Path.GetDirectoryName(etat.ueUproject)))
                        dlg.InitialDirectory = Path.GetDirectoryName(etat.ueUproject);
                }
                catch { }
                if (dlg.ShowDialog(this) != DialogResult.OK) return null;
                // The choice is saved at once as the next starting folder.
                etat.ueUproject = dlg.FileName;
                etat.Enregistrer();
                return dlg.FileName;
            }
        }

        /// <summary>Closes the editor of an open project, prepares the project, reopens it and waits until
        /// the editor answers again; each step is reported to the page.</summary>
        async Task Autoriser(ProjetOuvert p)
        {
            // Each step is posted as ue.allowing with the project name.
            Action<string> dire = etape => Poster(new { type = "ue.allowing", step = etape, project = p.Nom });
            dire("closing");
            try
            {
                // GetProcessById throws ArgumentException when the process has already exited,
                // which counts as closed below.
                using (Process ue = Process.GetProcessById(p.pid))
                {
                    // CloseMainWindow asks the editor to close as its close button would, so it
                    // can ask to save; the loop waits up to 10 minutes, checking once a second.
                    ue.CloseMainWindow();
                    DateTime fin = DateTime.UtcNow.AddMinutes(10);
                    while (!ue.HasExited && DateTime.UtcNow < fin)
                        await Task.Delay(1000);
                    if (!ue.HasExited)
                    {
                        dire("stillOpen");
                        return;
                    }
                }
            }
            catch (ArgumentException)
            {
                // Already closed.
            }
            catch
            {
                // Any other error, such as no access to the process, stops with stillOpen.
                dire("stillOpen");
                return;
            }

            string resultat = await Task.Run(() => Unreal.Preparer(p.uproject, etat, true));
            // ok and already carry on; any other result is posted as the step and ends the
            // process.
            if (resultat != "ok" && resultat != "already")
            {
                dire(resultat);
                return;
            }
            Retenir(p.uproject);
            etat.Enregistrer();

            dire("opening");
            try
            {
                // Reopens with the same editor executable and the quoted project path.
                Process.Start(p.exe, "\"" + p.uproject + "\"");
            }
            catch
            {
                dire("reopen");
                return;
            }

            string dossier = Path.GetDirectoryName(p.uproject);
            DateTime limite = DateTime.UtcNow.AddMinutes(8);
            // Scans editors every 3 seconds for up to 8 minutes; the editor is back once one
            // reports this project's folder as root or the same project name, otherwise silent is
            // posted.
            while (DateTime.UtcNow < limite)
            {
                List<EditeurUnreal> eds = await unreal.Chercher();
                if (eds.Any(e => string.Equals((e.racine ?? "").Trim().Replace('/', '\\').TrimEnd('\\'), dossier, StringComparison.OrdinalIgnoreCase)
                                 || e.project == p.Nom))
                {
                    dire("ready");
                    return;
                }
                await Task.Delay(3000);
            }
            dire("silent");
        }

        async void VersUnreal(string type, JObject m)
        {
            // ue.find is allowed while busy; every other ue.* message gets ue.busy.
            if (unreal.Occupe && type != "ue.find")
            {
                Poster(new { type = "ue.busy" });
                return;
            }
            string idEd = Chaine(m, "editor");
            switch (type)
            {
                case "ue.find":
                    {
                        List<EditeurUnreal> eds = await unreal.Chercher();
                        // When no editor answers, open editor processes are listed instead so the
                        // page can offer to allow them; projects and allowed are parallel lists,
                        // and ue.allow sends back an index into them.
                        if (eds.Count == 0) projetsUnreal = await Task.Run(() => Unreal.ProjetsOuverts());
                        else projetsUnreal = new List<ProjetOuvert>();
                        foreach (EditeurUnreal ed in eds) RetenirEditeur(ed);
                        foreach (ProjetOuvert o in projetsUnreal) Retenir(o.uproject);
                        etat.Enregistrer();
                        // last marks the editor whose root equals the folder used by the last
                        // send.
                        Poster(new
                        {
                            type = "ue.editors",
                            projects = projetsUnreal.Select(x => x.Nom),
                            allowed = projetsUnreal.Select(x => Unreal.Autorise(x.uproject)),
                            open = Unreal.EditeurOuvert(),
                            list = eds.Select(e => new
                            {
                                id = e.id,
                                project = e.project,
                                version = e.version,
                                retarget = Unreal.ReciblagePossible(e),
                                last = !string.IsNullOrEmpty(e.racine)
                                       && string.Equals(e.racine.Trim(), etat.ueDernier, StringComparison.OrdinalIgnoreCase),
                            }),
                        });
                        break;
                    }

                case "ue.check":
                    {
                        EditeurUnreal ed = unreal.Trouver(idEd);
                        if (ed == null)
                        {
                            Poster(new { type = "ue.project", editor = idEd, ok = false, code = "gone" });
                            return;
                        }
                        unreal.Occupe = true;
                        ResultatUnreal verif;
                        // Occupe is held only during Verifier.
                        try { verif = await unreal.Verifier(ed); }
                        finally { unreal.Occupe = false; }
                        PrefUnreal pref = PrefDe(ed);
                        // Skeletons and meshes are sent only for a successful check, along with
                        // the stored preferences for this editor.
                        Poster(new
                        {
                            type = "ue.project",
                            editor = ed.id,
                            ok = verif.ok,
                            code = verif.code,
                            error = verif.error,
                            project = ed.project,
                            version = ed.version,
                            retarget = Unreal.ReciblagePossible(ed),
                            skeletons = verif.ok && verif.data != null ? verif.data["skeletons"] : null,
                            meshes = verif.ok && verif.data != null ? verif.data["meshes"] : null,
                            prefs = new { skeleton = pref.skeleton, folder = pref.folder, root = pref.root, target = pref.target },
                        });
                        break;
                    }

                case "ue.send":
                    {
                        EditeurUnreal ed = unreal.Trouver(idEd);
                        if (ed == null)
                        {
                            Poster(new { type = "ue.done", ok = false, code = "gone", results = new object[0] });
                            return;
                        }
                        string squelette = Chaine(m, "skeleton");
                        string dossier = Chaine(m, "folder");
                        string cible = Chaine(m, "target") ?? "";
                        bool racine = Vrai(m, "root");
                        // The skeleton must be known from the last check and the folder must pass
                        // Unreal.DossierValide.
                        if (!unreal.Connu(ed.id, squelette) || !Unreal.DossierValide(dossier))
                        {
                            Poster(new { type = "ue.done", ok = false, code = "invalid", results = new object[0] });
                            return;
                        }
                        string maillage = null;
                        // For retargeting, the source mesh comes from the skeleton; if retargeting
                        // is impossible or the target is unknown, sending goes on without it, but
                        // a possible retarget with no mesh stops with nosource.
                        if (cible != "")
                        {
                            maillage = unreal.MaillageDe(ed.id, squelette);
                            if (!Unreal.ReciblagePossible(ed) || !unreal.Connu(ed.id, cible))
                            {
                                cible = "";
                            }
                            else if (maillage == null)
                            {
                                Poster(new { type = "ue.done", ok = false, code = "nosource", results = new object[0] });
                                return;
                            }
                        }

                        var noms = new List<string>();
                        var chemins = new List<string>();
                        var manquants = new List<object>();
                        var liste = m["names"] as JArray;
                        if (liste != null)
                        {
                            foreach (JToken n in liste.Take(5000))
                            {
                                // Names are checked, then looked up in mixamo.Sortie; missing ones
                                // are reported as missing and not sent, and noms and chemins stay
                                // index-aligned for the callback.
                                if (n.Type != JTokenType.String || !MixamoOutil.NomValide((string)n)) continue;
                                string chemin = Path.Combine(mixamo.Sortie, (string)n);
                                if (File.Exists(chemin))
                                {
                                    noms.Add((string)n);
                                    chemins.Add(chemin);
                                }
                                else
                                {
                                    manquants.Add(new { name = (string)n, ok = false, code = "missing" });
                                }
                            }
                        }

                        // Preferences and the last folder are saved before sending, so they are
                        // kept even if sending fails.
                        PrefUnreal pref = PrefDe(ed);
                        pref.skeleton = squelette;
                        pref.folder = dossier;
                        pref.root = racine;
                        pref.target = cible;
                        etat.ueDernier = (ed.racine ?? "").Trim();
                        etat.Enregistrer();

                        unreal.Occupe = true;
                        var resultats = new List<object>(manquants);
                        IDisposable activite = Activite.Debut(Textes.Get("act.unreal"));
                        try
                        {
                            // A null target means no retargeting; each file's retargeted count and
                            // rtError go to the page as ue.file.
                            List<ResultatUnreal> retours = await unreal.Envoyer(ed, chemins, squelette, dossier, racine, maillage,
                                cible == "" ? null : cible,
                                (i, r) => SurUi(() => Poster(new
                                {
                                    type = "ue.file",
                                    name = noms[i],
                                    ok = r.ok,
                                    code = r.code,
                                    error = r.error,
                                    retargeted = r.data != null && r.data["retargeted"] is JArray ? ((JArray)r.data["retargeted"]).Count : 0,
                                    rtError = r.data == null ? "" : (string)r.data["rtError"] ?? "",
                                })));
                            // Names come from noms by index; results follow the missing files
                            // already listed.
                            for (int i = 0; i < retours.Count; i++)
                            {
                                ResultatUnreal r = retours[i];
                                resultats.Add(new
                                {
                                    name = i < noms.Count ? noms[i] : "",
                                    ok = r.ok,
                                    code = r.code,
                                    error = r.error,
                                    rtError = r.data == null ? "" : (string)r.data["rtError"] ?? "",
                                });
                            }
                        }
                        finally
                        {
                            unreal.Occupe = false;
                            activite.Dispose();
                        }
                        // The whole send is logged as one anim entry under the editor's project.
                        Noter(RetenirEditeur(ed), "anim", resultats);
                        Poster(new { type = "ue.done", ok = true, project = ed.project, results = resultats });
                        break;
                    }

                case "ue.allow":
                    {
                        JToken index = m["index"];
                        // The index must be an integer within projetsUnreal from the last ue.find.
                        if (index == null || index.Type != JTokenType.Integer || (int)index < 0 || (int)index >= projetsUnreal.Count)
                            return;
                        unreal.Occupe = true;
                        try { await Autoriser(projetsUnreal[(int)index]); }
                        finally { unreal.Occupe = false; }
                        break;
                    }

                case "ue.prepare":
                case "ue.unprepare":
                    {
                        string fichier = ChoisirUproject();
                        if (fichier == null) return;
                        // Occupe is set before waiting for editors to close, so no other Unreal
                        // message runs during the wait of up to 10 minutes.
                        unreal.Occupe = true;
                        if (Unreal.EditeurOuvert())
                        {
                            Poster(new { type = "ue.allowing", step = "waitClose", project = Path.GetFileNameWithoutExtension(fichier) });
                            DateTime fin = DateTime.UtcNow.AddMinutes(10);
                            while (Unreal.EditeurOuvert() && DateTime.UtcNow < fin)
                                await Task.Delay(1000);
                        }
                        string resultat;
                        try
                        {
                            // Prepare passes false where Autoriser passes true; unprepare calls
                            // Unreal.Annuler.
                            resultat = await Task.Run(() => type == "ue.prepare"
                                ? Unreal.Preparer(fichier, etat, false)
                                : Unreal.Annuler(fichier, etat));
                        }
                        finally
                        {
                            unreal.Occupe = false;
                        }
                        // A successful preparation records the project in the known list.
                        if (type == "ue.prepare" && (resultat == "ok" || resultat == "already"))
                        {
                            Retenir(fichier);
                            etat.Enregistrer();
                        }
                        Poster(new
                        {
                            type = type == "ue.prepare" ? "ue.prepared" : "ue.unprepared",
                            state = resultat,
                            project = Path.GetFileNameWithoutExtension(fichier),
                        });
                        break;
                    }
            }
        }
    }
}
