// La part de la page, pour la doublure de WebView2 : une ligne de l'entrée standard par geste de la
// page ou de son utilisateur, visant la vue N par un « @N » en tête (1 par défaut), jouée sur le fil
// de la fenêtre. Chaque issue s'écrit sur la sortie standard en une ligne « @N ... ».
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Doublure
{
    public static class Page
    {
        /// <summary>Chaque ligne écrite, aussi donnée à qui l'écoute (les tests).</summary>
        public static event Action<string> Sortie;
        static readonly object verrou = new object();
        static Thread lecteur;

        internal static void DemarrerLecture()
        {
            lock (verrou)
            {
                if (lecteur != null) return;
                lecteur = new Thread(delegate ()
                {
                    string ligne;
                    while ((ligne = Console.In.ReadLine()) != null)
                        if (ligne.Trim() != "") Executer(ligne);
                }) { IsBackground = true, Name = "Page (doublure WebView2)" };
                lecteur.Start();
            }
        }

        internal static void Ecrire(int numero, string texte)
        {
            string ligne = "@" + numero + " " + texte;
            lock (verrou) Console.Out.WriteLine(ligne);
            var s = Sortie;
            if (s != null) s(ligne);
        }

        /// <summary>Joue une ligne du protocole sur la vue visée du dernier environnement créé.</summary>
        public static void Executer(string ligne)
        {
            ligne = ligne.Trim();
            int numero = 1;
            if (ligne.StartsWith("@"))
            {
                int fin = ligne.IndexOf(' ');
                if (fin < 0 || !int.TryParse(ligne.Substring(1, fin - 1), out numero)) { Ecrire(0, "error " + ligne); return; }
                ligne = ligne.Substring(fin + 1).Trim();
            }
            int blanc = ligne.IndexOf(' ');
            string verbe = blanc < 0 ? ligne : ligne.Substring(0, blanc);
            string reste = blanc < 0 ? "" : ligne.Substring(blanc + 1).Trim();
            CoreWebView2Environment env = CoreWebView2Environment.Dernier;
            CoreWebView2 vue = env == null ? null : env.Vue(numero);
            if (vue == null) { Ecrire(numero, "error no view"); return; }
            vue.Fil.Post(delegate
            {
                try { Jouer(vue, verbe, reste); }
                catch (Exception ex) when (ex is JsonException || ex is UriFormatException || ex is ArgumentException)
                {
                    vue.Noter("error " + verbe + ": " + ex.Message);
                }
            }, null);
        }

        static void Jouer(CoreWebView2 vue, string verbe, string reste)
        {
            switch (verbe)
            {
                case "post":
                    vue.Poster(reste, new List<object>());
                    return;
                case "drop":
                    {
                        var lecture = new JsonTextReader(new StringReader(reste));
                        JArray chemins = JArray.Load(lecture);
                        var fichiers = new List<object>();
                        foreach (JToken t in chemins) fichiers.Add(new CoreWebView2File((string)t));
                        vue.Poster(reste.Substring(lecture.LinePosition).Trim(), fichiers);
                        return;
                    }
                case "go":
                    vue.Navigate(reste);
                    return;
                case "open":
                    vue.Ouvrir(new Uri(reste).AbsoluteUri);
                    return;
                case "download":
                    vue.Telecharger(new Uri(reste).AbsoluteUri);
                    return;
                case "permission":
                    vue.Permission((CoreWebView2PermissionKind)Enum.Parse(typeof(CoreWebView2PermissionKind), reste, true));
                    return;
                case "close":
                    vue.Fermer();
                    return;
                default:
                    vue.Noter("error unknown " + verbe);
                    return;
            }
        }
    }
}
