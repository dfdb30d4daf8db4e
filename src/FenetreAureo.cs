/*
 * Shows a page's popup (a new-window request from a WebView2) in a separate window. The window is
 * sized from Essai.Ppp(this) and hosts a WebView2 on the environment it was given. Brancher sets
 * up that view with the same restrictions as the main window. Navigations to AUREO, about, blob
 * and data stay in the view; any other absolute URI is opened with Form1.OuvrirNavigateur. Finally
 * the view is returned as the request's new window, and the deferral is completed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SelviNex
{
    // Les fenêtres qu'AUREO ouvre elle-même (téléchargements, actualité...)
    internal class FenetreAureo : Form
    {
        readonly WebView2 vue;
        readonly CoreWebView2Environment env;

        public FenetreAureo(CoreWebView2Environment environnement, Form parent)
        {
            env = environnement;
            Text = "AUREO";
            // Scales 1000x760 by Essai.Ppp(this)/96, e.g. 144 gives 1500x1140.
            Size = new Size((int)Math.Round(1000 * Essai.Ppp(this) / 96.0), (int)Math.Round(760 * Essai.Ppp(this) / 96.0));
            StartPosition = FormStartPosition.CenterParent;
            Icon = parent.Icon;
            vue = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.White };
            Controls.Add(vue);
        }

        /// <summary>
        /// Exceptions end in the catch, which closes the window; finally always completes the
        /// deferral, so the request never stays pending.
        /// </summary>
        public async void Brancher(CoreWebView2NewWindowRequestedEventArgs demande, CoreWebView2Deferral report)
        {
            try
            {
                await vue.EnsureCoreWebView2Async(env);
                var r = vue.CoreWebView2.Settings;
                r.AreHostObjectsAllowed = false;
                r.IsWebMessageEnabled = false;
                r.AreDevToolsEnabled = Config.Dev;      // memes regles que la fenetre principale
                r.IsStatusBarEnabled = false;
                vue.CoreWebView2.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
                {
                    Uri u;
                    // Relative or unparsable URIs are cancelled, never opened elsewhere.
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u)) { e.Cancel = true; return; }
                    if (Config.EstAureo(u) || u.Scheme == "about" || u.Scheme == "blob" || u.Scheme == "data") return;
                    e.Cancel = true;
                    Form1.OuvrirNavigateur(u);
                };
                vue.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
                {
                    // Handled stops WebView2 from opening its own popup; AUREO links load in this
                    // same view.
                    e.Handled = true;
                    Uri u;
                    if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u))
                    {
                        if (Config.EstAureo(u)) vue.CoreWebView2.Navigate(u.AbsoluteUri);
                        else Form1.OuvrirNavigateur(u);
                    }
                };
                vue.CoreWebView2.PermissionRequested += Form1.PermissionAureo;
                ((Form1)Owner).BrancherTelechargements(vue.CoreWebView2, false);
                vue.CoreWebView2.DocumentTitleChanged += delegate(object s, object e) { Text = vue.CoreWebView2.DocumentTitle; };
                vue.CoreWebView2.WindowCloseRequested += delegate(object s, object e) { Close(); };
                // Must be set before report.Complete in finally releases the request.
                demande.NewWindow = vue.CoreWebView2;
            }
            catch { Close(); }
            finally { report.Complete(); }
        }
    }
}
