using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;

namespace SelviNex
{
	// Mesure, page par page, ce qui se passe du départ d'une navigation à l'affichage
	// de la page.
	//
	// On compte des deux côtés, depuis le même instant de départ mesuré ici même :
	//   côté Launcher — ouverture de la navigation, contenu reçu, page prête
	//                   (DOMContentLoaded), navigation terminée ;
	//   côté page     — la note envoyée par le script de la page : délai du clic,
	//                   réponse du serveur, page prête, premier affichage, page
	//                   chargée, tâches longues, échelle DPR.
	//
	// La note s'écrit à l'arrivée de la note du script de la page, au bout de
	// 8 secondes après la fin de la navigation s'il n'en vient pas, ou quand une
	// autre navigation remplace celle en cours.
	// Une note de page n'est retenue que si l'adresse du document chargé concorde
	// avec celle de la navigation mesurée.
	internal class MesurePages
	{
		private readonly string vue;

		private readonly Stopwatch montre = Stopwatch.StartNew();
		private readonly Timer secours = new Timer { Interval = 8000 };

		private ulong id;
		private string chemin;
		private long debut = -1;
		private long contenu, dom, fin;
		private bool reussie;
		private string erreur;
		private bool gpuNote;

		public MesurePages(string nom)
		{
			vue = nom;
			// The timer stops itself so it writes only once per wait.
			secours.Tick += delegate { secours.Stop(); Ecrire(null); };
		}

		private long Ecoule
		{
			get { return montre.ElapsedMilliseconds - debut; }
		}

		public void Brancher(CoreWebView2 c)
		{
			c.NavigationStarting += delegate (object s, CoreWebView2NavigationStartingEventArgs e)
			{
				if (e.Cancel) return;
				// Jamais d'about:blank et autres intérieurs de WebView2.
				Uri u;
				if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u) ||
					(u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp)) return;
				// Une redirection garde le même identifiant : on ne retient que la
				// nouvelle adresse.
				if (debut >= 0 && e.NavigationId == id) { chemin = u.AbsolutePath; return; }
				// Une navigation qui en remplace une autre : on note l'ancienne telle quelle.
				if (debut >= 0) Ecrire(null, "remplacée par une autre page");
				id = e.NavigationId;
				chemin = u.AbsolutePath;
				debut = montre.ElapsedMilliseconds;
				// -1 means the step was never seen for this navigation, and it prints as "?".
				contenu = dom = fin = -1;
				reussie = false;
				erreur = null;
				if (Veilleur.Actuel != null) Veilleur.Actuel.DebutMesure();
			};
			c.ContentLoading += delegate (object s, CoreWebView2ContentLoadingEventArgs e)
			{
				if (debut >= 0 && e.NavigationId == id) contenu = Ecoule;
			};
			c.DOMContentLoaded += delegate (object s, CoreWebView2DOMContentLoadedEventArgs e)
			{
				if (debut >= 0 && e.NavigationId == id) dom = Ecoule;
			};
			c.NavigationCompleted += delegate (object s, CoreWebView2NavigationCompletedEventArgs e)
			{
				if (debut < 0 || e.NavigationId != id) return;
				fin = Ecoule;
				reussie = e.IsSuccess;
				if (!e.IsSuccess) erreur = e.WebErrorStatus.ToString();
				// Temporisation pour la note du script de la page, qui vient juste derrière.
				secours.Stop();
				secours.Start();
			};
		}

		// La note envoyée par le script de la page.
		public void Page(JObject m, Uri source)
		{
			if (!gpuNote)
			{
				string gpu = Texte(m, "gpu");
				if (gpu != null)
				{
					gpuNote = true;
					Activite.Journal("Carte graphique vue par la page : " + gpu + ".");
				}
			}
			// The graphics card line is logged at most once, even when no visit is being measured.
			if (debut < 0) return;
			// Seulement si le document affiché est bien celui navigué.
			if (source == null || source.AbsolutePath != chemin) return;
			Ecrire(m);
		}

		private static long Nombre(JObject m, string cle)
		{
			JToken t = m == null ? null : m[cle];
			if (t == null || (t.Type != JTokenType.Integer && t.Type != JTokenType.Float)) return -1;
			double d = (double)t;
			// A missing or non-numeric value, or one outside 0 to 3,600,000 ms (one hour), becomes
			// -1 and prints as "?".
			if (d < 0 || d > 3600000) return -1;
			return (long)Math.Round(d);
		}

		// Un petit texte nettoyé des caractères inattendus, limité à 140 caractères.
		private static string Texte(JObject m, string cle)
		{
			JToken t = m == null ? null : m[cle];
			if (t == null || t.Type != JTokenType.String) return null;
			string s = System.Text.RegularExpressions.Regex
				.Replace((string)t, @"[^\w \-\(\)\.,/:+@#]", "").Trim();
			// Text left empty after cleaning counts as absent, so the graphics card note can still
			// come later.
			return s.Length > 140 ? s.Substring(0, 140) : (s.Length == 0 ? null : s);
		}

		private static string Ms(long v) { return v < 0 ? "?" : v + " ms"; }
		private static string Plus(long v) { return v < 0 ? "?" : "+" + v; }

		private void Ecrire(JObject page, string remarque = null)
		{
			if (debut < 0) return;
			// Stopped here so the 8-second fallback cannot write the same visit again after a page
			// note has been written.
			secours.Stop();
			StringBuilder sb = new StringBuilder();
			sb.Append("Page ").Append(vue).Append(" ").Append(chemin).Append(" : ");
			long click = Nombre(page, "click");
			long fcp = Nombre(page, "fcp");
			// The click delay comes before the page's own start, so the two add up: click 40 and
			// fcp 900 give 940 ms.
			if (click >= 0 && fcp >= 0)
				sb.Append("du clic à l'affichage ").Append(Ms(click + fcp)).Append(". ");
			else if (fcp >= 0)
				sb.Append("du départ à l'affichage ").Append(Ms(fcp)).Append(". ");
			sb.Append("Launcher : contenu reçu ").Append(Plus(contenu))
				.Append(", page prête ").Append(Plus(dom))
				.Append(", terminée ").Append(Plus(fin)).Append(" ms");
			if (fin >= 0 && !reussie) sb.Append(" (échec : ").Append(erreur ?? "?").Append(')');
			sb.Append(". ");
			if (page != null)
			{
				sb.Append("Page : clic → départ ").Append(Ms(click))
				  .Append(", réponse du serveur ").Append(Ms(Nombre(page, "resp")))
				  .Append(", page prête ").Append(Ms(Nombre(page, "dcl")))
				  .Append(", premier affichage ").Append(Ms(fcp))
				  .Append(", chargée ").Append(Ms(Nombre(page, "load")))
				  .Append(", tâches longues ").Append(Math.Max(0, Nombre(page, "lt")))
				  .Append(" (").Append(Ms(Math.Max(0, Nombre(page, "ltms")))).Append(')');
				JToken dpr = page["dpr"];
				if (dpr != null && (dpr.Type == JTokenType.Float || dpr.Type == JTokenType.Integer))
					sb.Append(", échelle ").Append(((double)dpr).ToString("0.##", CultureInfo.InvariantCulture));
				sb.Append(". ");
			}
			else
				sb.Append(remarque != null ? "(" + remarque + ") " : "(sans mesure de la page) ");
			Veilleur v = Veilleur.Actuel;
			if (v != null)
				sb.Append("Fenêtre : attente la plus longue ").Append(Ms(v.AttenteMax))
				  .Append(", gels notés ").Append(v.Gels).Append(". ");
			sb.Append("Réglages : ").Append(Essai.Resume()).Append('.');
			// Clearing debut closes the visit before logging, so a late page note, the 8-second
			// timer or a new navigation finds nothing open and writes no second line.
			debut = -1;
			Activite.Journal(sb.ToString());
		}
	}
}
