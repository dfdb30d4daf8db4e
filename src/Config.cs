/*
 * Holds the launcher's fixed settings: version, host, the data folder under AppData and the site
 * addresses. Dev switches every address and path test from the root to /envDev/. The Est… methods
 * check that a URI is on the studio host over HTTPS and that its path fits one page shape.
 * CheminSur keeps relative paths inside the program folder, and ComparerVersions orders dotted
 * version strings.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace SelviNex
{
    /// <summary>Ce qui ne dépend pas du contrôle ni de la fenêtre.</summary>
    internal static class Config
    {
        // Version du lanceur, écrite dans chaque ligne du journal.
        public const string Version = "5.2.0";

        public const string Hote = "galrotorstudio.fr";
        public const string NomDonnees = "Galrotor Studio Launcher";

        // Le bâtiment de développement se teste à côté du vrai : suivre /envDev/ au lieu
        // de la racine, avec son propre catalogue (launcher_dev.json).
        public static bool Dev = false;

        // ================================================================ chemins

        public static string Base   { get { return Dev ? "/envDev/" : "/"; } }
        public static string Origine { get { return "https://galrotorstudio.fr"; } }

        public static string Racine   { get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'); } }                                                        // le dossier du programme

        /// <summary>
        /// Creates the folder on every read, so callers can write into it right away.
        /// </summary>
        public static string Donnees
        {
            get
            {
                string dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), NomDonnees);
                Directory.CreateDirectory(dossier);
                return dossier;
            }
        }

        // ================================================================ adresses

        public static string UrlCatalogue { get { return Origine + Base + "TsDocs/BDD/" + (Dev ? "launcher_dev.json" : "launcher.json"); } }
        public static string UrlSite(string lang)    { return Origine + Base + Langue(lang) + "/"; }
        public static string UrlMixamo(string lang)  { return Origine + Base + Langue(lang) + "/app/mixamo-converter"; }
        public static string UrlAureo    { get { return Origine + Base + "aureo.php"; } }

        /// <summary>
        /// Any code other than fr or es, including null, falls back to en.
        /// </summary>
        public static string Langue(string lang) { return lang == "fr" || lang == "es" ? lang : "en"; }
        public static string LangueSysteme() { return Langue(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName); }

        static string BaseEchappee { get { return Regex.Escape(Base); } }

        /// <summary>
        /// Requires HTTPS, the exact host (in any case), the default port 443 and no user name or
        /// password in the URI.
        /// </summary>
        public static bool EstChezNous(Uri u)
        {
            return u != null && u.IsAbsoluteUri && u.Scheme == Uri.UriSchemeHttps
                && string.Equals(u.Host, Hote, StringComparison.OrdinalIgnoreCase)
                && u.IsDefaultPort && string.IsNullOrEmpty(u.UserInfo);
        }

        public static bool EstSite(Uri u)
        {
            // With Base "/", "/", "/fr" and "/es/app/x" match, while "/de" and "/french" do not.
            // In Dev, "/" fails because the path must start with "/envDev/".
            return EstChezNous(u) && Regex.IsMatch(u.AbsolutePath, "^" + BaseEchappee + "((fr|en|es)(/.*)?)?$");
        }

        public static bool EstAureo(Uri u)
        {
            // Matches aureo.php exactly or any path under aureo/.
            return EstChezNous(u) && Regex.IsMatch(u.AbsolutePath, "^" + BaseEchappee + "(aureo\\.php$|aureo/)");
        }

        public static bool EstPageMixamo(Uri u)
        {
            return EstChezNous(u) && Regex.IsMatch(u.AbsolutePath, "^" + BaseEchappee + "(fr|en|es)/app/mixamo-converter$");
        }

        public static bool EstPageProjets(Uri u)
        {
            return EstChezNous(u) && Regex.IsMatch(u.AbsolutePath, "^" + BaseEchappee + "(fr|en|es)/app/projects$");
        }

        public static bool EstPageConvertisseur(Uri u)
        {
            return EstChezNous(u) && Regex.IsMatch(u.AbsolutePath, "^" + BaseEchappee + "(fr|en|es)/app/(texture|audio)-converter$");
        }

        /// <summary>
        /// Returns null for the bare base path, even though EstSite accepts it.
        /// </summary>
        public static string LangueDe(Uri u)
        {
            if (!EstSite(u)) return null;
            Match m = Regex.Match(u.AbsolutePath, "^" + BaseEchappee + "(fr|en|es)(/|$)");
            return m.Success ? m.Groups[1].Value : null;
        }

        public static bool OuvrableDansNavigateur(Uri u)
        {
            return u != null && u.IsAbsoluteUri
                && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeMailto);
        }

        public static bool TelechargementPermis(string url)
        {
            Uri u;
            return Uri.TryCreate(url, UriKind.Absolute, out u) && EstChezNous(u);
        }

        // Un chemin relatif au dossier du programme, ou null s'il en sort.
        public static string CheminSur(string relatif, bool racineAcceptee = false)
        {
            // Slashes become backslashes and spaces are trimmed first. Rooted paths, invalid
            // characters and any name containing "..", even "a..b", are refused before the full
            // path is built.
            if (relatif == null) return null;
            string r = relatif.Replace('/', '\\').Trim();
            if (r.Length == 0) return racineAcceptee ? Racine : null;
            if (Path.IsPathRooted(r) || r.Contains("..") || r.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return null;
            string complet;
            try { complet = Path.GetFullPath(Path.Combine(Racine, r)); }
            catch { return null; }
            // The trailing separator keeps a sibling folder sharing the prefix out: with Racine
            // C:\Jeu, C:\Jeu2\x fails.
            if (!complet.StartsWith(Racine + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
            // For example, "jeux/a/" becomes Racine\jeux\a, without the trailing backslash.
            return complet.TrimEnd('\\');
        }

        /// <summary>
        /// Compares numeric segments from left to right. A missing or non-numeric segment counts as
        /// 0, so "1.2" equals "1.2.0", "1.10" beats "1.9", and "1.x" equals "1". The result is
        /// always -1, 0 or 1.
        /// </summary>
        public static int ComparerVersions(string a, string b)
        {
            string[] pa = (a ?? "").Split('.');
            string[] pb = (b ?? "").Split('.');
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                long va = 0, vb = 0;
                if (i < pa.Length) long.TryParse(pa[i].Trim(), out va);
                if (i < pb.Length) long.TryParse(pb[i].Trim(), out vb);
                if (va != vb) return va < vb ? -1 : 1;
            }
            return 0;
        }
    }
}
