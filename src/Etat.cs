using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Newtonsoft.Json;

namespace SelviNex
{
    public class EtatProduit
    {
        public string version = "";
        public string demo = "";
    }

    /// <summary>L'état local du lanceur, gardé dans etat.json : produits installés, langue
    /// et préférences des projets Unreal.</summary>
    public class Etat
    {
        /// <summary>Vrai une fois l'ancien fichier ts_data.xml repris.</summary>
        public bool migre = false;

        public bool dlSansDemander    = false;

        public bool ueRepris           = false;

        private static string Fichier { get { return System.IO.Path.Combine(Config.Donnees, "etat.json"); } }

        /// <summary>
        /// Reading also creates: an unknown id gets an empty entry, which is saved with the next
        /// Enregistrer. A null id throws.
        /// </summary>
        public EtatProduit De(string id)
        {
            EtatProduit p;
            if (!produits.TryGetValue(id, out p)) { p = new EtatProduit(); produits[id] = p; }
            if (p.version == null) p.version = "";
            if (p.demo == null) p.demo = "";
            return p;
        }

        public static Etat Charger()
        {
            Etat e = null;
            try
            {
                if (System.IO.File.Exists(Fichier))
                    e = JsonConvert.DeserializeObject<Etat>(System.IO.File.ReadAllText(Fichier, System.Text.Encoding.UTF8));
            }
            catch { e = null; }
            // An unreadable or corrupt file gives defaults with migre false, so the migration runs
            // again.
            if (e == null) e = new Etat();

            // Insensibles à la casse : la clé est l'id du produit, quelle que soit son écriture.
            var propres = new Dictionary<string, EtatProduit>(StringComparer.OrdinalIgnoreCase);
            // Copying drops null keys and values and guarantees the case-insensitive comparer. Of
            // two keys that differ only by case, the last one wins.
            if (e.produits != null)
                foreach (var p in e.produits)
                    if (p.Key != null && p.Value != null) propres[p.Key] = p.Value;
            e.produits = propres;

            var projets = new Dictionary<string, PrefUnreal>(StringComparer.OrdinalIgnoreCase);
            if (e.ueProjets != null)
                foreach (var p in e.ueProjets)
                    if (p.Key != null && p.Value != null) projets[p.Key] = p.Value;
            e.ueProjets = projets;

            // Nulls are replaced here so the rest of the launcher can iterate these without
            // checks.
            if (e.uePreparations == null) e.uePreparations = new List<PreparationUnreal>();
            if (e.ueDernier == null) e.ueDernier = "";
            if (e.ueUproject == null) e.ueUproject = "";
            if (e.ueConnus == null) e.ueConnus = new List<ProjetConnu>();
            e.ueConnus.RemoveAll(delegate(ProjetConnu x) { return x == null || string.IsNullOrEmpty(x.uproject) || string.IsNullOrEmpty(x.id); });
            if (e.ueJournal == null) e.ueJournal = new List<EnvoiJournal>();
            e.ueJournal.RemoveAll(delegate(EnvoiJournal x) { return x == null; });
            foreach (var envoi in e.ueJournal)
                if (envoi.files == null) envoi.files = new List<LigneJournal>();

            if (!e.migre) e.MigrerAncienFichier();
            return e;
        }

        /// <summary>
        /// Written to a .tmp file first and then swapped in, so a crash mid-write leaves the
        /// previous etat.json whole. A failure leaves the old file and is silent.
        /// </summary>
        public void Enregistrer()
        {
            try
            {
                string path = Fichier + ".tmp";
                System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented), System.Text.Encoding.UTF8);
                if (System.IO.File.Exists(Fichier)) System.IO.File.Replace(path, Fichier, null);
                else System.IO.File.Move(path, Fichier);
            }
            catch { }
        }

        /// <summary>Reprend les versions et la langue de l'ancien fichier ts_data.xml
        /// (la langue est sur le jeu « 0 »).</summary>
        private void MigrerAncienFichier()
        {
            // Set first so that a missing or unparsable ts_data.xml still counts as migrated, and
            // the save at the end makes it stick.
            migre = true;
            string xml = System.IO.Path.Combine(Config.Racine, "ts_data.xml");
            try
            {
                if (!System.IO.File.Exists(xml)) return;
                var d = new XmlDocument();
                d.LoadXml(System.IO.File.ReadAllText(xml));
                foreach (XmlNode n in d.SelectNodes("/games/game"))
                {
                    string id = Texte(n, "id");
                    if (id == "") continue;
                    // The language code 1 gives fr, 2 gives es, 0 gives en, and anything else
                    // gives nothing. It only fills lang if lang is still empty.
                    if (id == "0") { string l = Texte(n, "language"); if (lang == "") lang = l == "1" ? "fr" : l == "2" ? "es" : l == "0" ? "en" : ""; continue; }
                    if (id == "00") continue;          // le vieux lanceur, remplacé

                    string v = Texte(n, "VersionInstalled");
                    string da = Texte(n, "demoVersionInstalled");
                    var p = De(id);
                    // "0" meant not installed in the old file, so it leaves the empty default.
                    if (v != "" && v != "0") p.version = v;
                    if (da != "" && da != "0") p.demo = da;
                }
            }
            catch { }
            Enregistrer();
        }

        /// <summary>
        /// A missing element gives "", and values are trimmed.
        /// </summary>
        private static string Texte(XmlNode n, string nom) { XmlNode c = n[nom]; return c == null ? "" : (c.InnerText ?? "").Trim(); }

        public string lang = "";                       // « fr » « en » « es »
        public string mcImport = "";
        public string mcExport = "";
        public string dlDossier = "";

        // ---- Unreal
        public Dictionary<string, PrefUnreal> ueProjets = new Dictionary<string, PrefUnreal>(StringComparer.OrdinalIgnoreCase);
        public string ueDernier = "";                   // le dernier projet
        public string ueUproject = "";

        public List<PreparationUnreal> uePreparations = new List<PreparationUnreal>();

        public List<ProjetConnu> ueConnus = new List<ProjetConnu>();
        public List<EnvoiJournal> ueJournal = new List<EnvoiJournal>();
        public Dictionary<string, EtatProduit> produits = new Dictionary<string, EtatProduit>(StringComparer.OrdinalIgnoreCase);
    }

    public class ProjetConnu
    {
        public string id = "";                 // l'identifiant du projet
        public string uproject = "";           // son emplacement sur le disque
        public string version = "";
        public string vu = "";                 // la dernière fois que le lanceur l'a vu sur le disque
    }

    /// <summary>Les choix d'envoi retenus pour un projet Unreal (clé : la racine de l'éditeur).</summary>
    public class PrefUnreal
    {
        public string skeleton = "";
        public string folder = "";
        public bool root = false;
        public string target = "";
    }

    /// <summary>Une préparation d'un projet Unreal, avec ses copies, pour pouvoir l'annuler.</summary>
    public class PreparationUnreal
    {
        public string uproject = "";
        public string ini = "";
        public string date = "";
        public string uprojectBak;            // null : le .uproject n'a pas été touché
        public string iniBak;                 // null : le .ini n'a pas été copié
        public bool iniCree = false;          // le .ini n'existait pas
    }

    public class LigneJournal
    {
        public bool ok;
        public string name = "";
        public string code = "";        // HTTP du serveur
        public string error = "";
    }

    public class EnvoiJournal
    {
        public string date = "";
        public string projet = "";
        public string kind = "";
        public List<LigneJournal> files = new List<LigneJournal>();
    }
}
