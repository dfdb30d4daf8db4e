/*
 * Keeps the two developer-mode test settings, sharp display and page effects, and reports on
 * display and profile state for diagnostics. Charger reads the saved settings only in Dev mode and
 * Enregistrer writes them back. When sharp display is off, AppliquerAffichage asks Windows for a
 * different DPI mode for the process, and ScriptPage gives a script that turns off the page
 * effects. The Info and Taille methods only build text for display.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SelviNex
{
    /// <summary>Les réglages d'essai du mode développeur, gardés dans essai_lenteurs.json :
    /// l'affichage net et les effets de la page.</summary>
    internal static class Essai
    {
        public static string InfoProgramme()
        {
            // Reports the program folder and whether its .config file mentions PerMonitorV2.
            string config = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            string etat;
            try
            {
                etat = !File.Exists(config)
                    ? "fichier .config absent"
                    : File.ReadAllText(config).Contains("PerMonitorV2")
                        ? "fichier .config avec l'affichage net"
                        : "fichier .config SANS l'affichage net (ancien fichier ?)";
            }
            catch { etat = "fichier .config illisible"; }
            return Config.Racine + ", " + etat;
        }

        public static bool AffichageNet = true;
        public static bool Effets = true;

        static string Fichier { get { return Path.Combine(Config.Donnees, "essai_lenteurs.json"); } }

        public static void Charger()
        {
            // Outside Dev mode the saved file is ignored and both settings keep their default,
            // true. A missing file keeps the current values, while an unreadable file sets both
            // back to true.
            if (!Config.Dev) return;
            try
            {
                if (!File.Exists(Fichier)) return;
                var j = JObject.Parse(File.ReadAllText(Fichier, Encoding.UTF8));
                AffichageNet = Lire(j, "sharp");
                Effets       = Lire(j, "fx");
            }
            catch { AffichageNet = Effets = true; }
        }
        public static void Enregistrer()
        {
            try
            {
                var j = new JObject();
                j["sharp"] = AffichageNet; j["fx"] = Effets;
                // Written whatever the mode, and any error is dropped.
                File.WriteAllText(Fichier, j.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        // Les deux réglages, en une ligne.
        public static string Resume()
        {
            return "affichage net " + OuiNon(AffichageNet) + ", effets " + OuiNon(Effets);
        }

        // ---------------- l'affichage

        public static string ScriptPage()
        {
            // Null when effects are on, so there is nothing to inject. Otherwise the script marks
            // the html element with data-fx="off" and the class sk-fx-off. If that element does
            // not exist yet, it waits for it with a MutationObserver and stops observing once the
            // mark is set.
            if (Effets) return null;
            return "(function(){" +
  "function ap(){var h=document.documentElement;if(!h)return false;h.setAttribute('data-fx','off');h.classList.add('sk-fx-off');return true;}" +
  "if(!ap()){var o=new MutationObserver(function(){if(ap())o.disconnect();});o.observe(document,{childList:true});}" +
  "})();";
        }

        // La taille du profil WebView2.
        public static string TailleProfil()
        {
            try
            {
                // Sums every file under the WebView2 profile folder and skips files it cannot
                // read. The division rounds down to whole megabytes, so 1.9 MiB shows as "1 Mo".
                string dossier = Path.Combine(Config.Donnees, "EBWebView");
                if (!Directory.Exists(dossier)) return "dossier absent";
                long octets = 0;
                foreach (string f in Directory.EnumerateFiles(dossier, "*", SearchOption.AllDirectories))
                {
                    try { octets += new FileInfo(f).Length; } catch { }
                }
                return (octets / 1048576) + " Mo";
            }
            catch { return "taille inconnue"; }
        }

        static bool affichageForce = false;
        /// <summary>
        /// Acts only when sharp display is off. affichageForce records whether Windows accepted the
        /// change, and the catch covers a Windows without this function.
        /// </summary>
        public static void AppliquerAffichage() { if (AffichageNet) return; try { affichageForce = SetProcessDpiAwarenessContext(new IntPtr(-1)); } catch { } }

        public static string InfoAffichage(IntPtr fenetre)
        {
            try
            {
                // 0 = aucun (l'écran le traite en pixels tels quels, et Windows l'agrandit),
                // 1 = système (calé sur l'écran principal), 2 = écran par écran (net partout).
                int capacite = GetAwarenessFromDpiAwarenessContext(GetWindowDpiAwarenessContext(fenetre));
                string sens = capacite == 2 ? "net (par écran)" : capacite == 1 ? "réglé pour l'écran principal" : "agrandi par Windows (comme la 5.1.0)";
                // Adds a note when sharp display was turned off but Windows refused the change.
                return sens + ", " + GetDpiForWindow(fenetre) + " ppp" + (!AffichageNet && !affichageForce ? ", réglage « non » refusé par Windows" : "");
            }
            catch { return "inconnu"; }
        }

        private static bool Lire(JObject j, string cle)
        {
            // Une valeur absente ou non booléenne vaut « oui ».
            JToken t = j[cle];
            // For example, "sharp": "false" as a string also counts as true.
            if (t == null || t.Type != JTokenType.Boolean) return true;
            return (bool)t;
        }

        private static string OuiNon(bool b) { return b ? "oui" : "non"; }

        /// <summary>Le DPI de l'écran du contrôle, ou 96 là où le runtime n'a pas DeviceDpi (Mono).</summary>
        public static int Ppp(System.Windows.Forms.Control c)
        {
            // The try has to sit here: the JIT throws MissingMethodException when it compiles
            // LirePpp, which NoInlining keeps separate from this method.
            try { return LirePpp(c); }
            catch (MissingMethodException) { return 96; }
        }

        // A part : l'absence de DeviceDpi se signale à la compilation de la méthode qui le lit.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int LirePpp(System.Windows.Forms.Control c) { return c.DeviceDpi; }

        [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr valeur);
        [DllImport("user32.dll")] static extern IntPtr GetWindowDpiAwarenessContext(IntPtr h);
        [DllImport("user32.dll")] static extern int GetAwarenessFromDpiAwarenessContext(IntPtr valeur);
        [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr h);
    }
}
