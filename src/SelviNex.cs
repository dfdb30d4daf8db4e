/*
 * Holds the launcher's user-interface text in French, English and Spanish, and a few plain data
 * types for Unreal Engine. Get looks up a key, picks one of the three strings from the static Lang
 * setting and, when arguments are given, fills the placeholders with string.Format. EditeurUnreal,
 * ProjetOuvert and ResultatUnreal are plain objects whose public fields Newtonsoft maps to and
 * from JSON. EditeurUnreal works out its major and minor version from the version string.
 */
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.IO.Compression;
using System.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelviNex
{
    /// <summary>Traductions du launcher, fr/en/es. Interface seulement.</summary>
    internal static class Textes
    {
        // cle -> fr, en, es. Une cle absente s'affiche telle quelle, pour rater bruyamment.
        static readonly Dictionary<string, string[]> Traductions = new Dictionary<string, string[]>
        {
            { "aureo.browser",    new[] { "Ouvrir dans le navigateur", "Open in browser", "Abrir en el navegador" } },
            { "win.min",          new[] { "Réduire", "Minimize", "Minimizar" } },
            { "win.max",          new[] { "Agrandir", "Maximize", "Maximizar" } },
            { "win.close",        new[] { "Fermer", "Close", "Cerrar" } },
            { "uninstall.q",      new[] { "Désinstaller {0} ?", "Uninstall {0}?", "¿Desinstalar {0}?" } },
            { "uninstall.keep",   new[] { "Vos animations des dossiers IncomingFbx et OutgoingFbx sont conservées.", "Your animations in the IncomingFbx and OutgoingFbx folders are kept.", "Tus animaciones de las carpetas IncomingFbx y OutgoingFbx se conservan." } },
            { "dl.pick",          new[] { "Dossier des téléchargements", "Downloads folder", "Carpeta de descargas" } },
            { "mc.pick",          new[] { "Animations à convertir", "Animations to convert", "Animaciones para convertir" } },
            { "mc.saveTo",        new[] { "Dossier où enregistrer les animations converties", "Folder to save the converted animations to", "Carpeta donde guardar las animaciones convertidas" } },
            { "mc.mannequinTo",   new[] { "Enregistrer le mannequin", "Save the mannequin", "Guardar el maniquí" } },
            { "ue.pick",          new[] { "Choisissez votre projet Unreal Engine", "Choose your Unreal Engine project", "Elija su proyecto de Unreal Engine" } },
            { "offline.t",        new[] { "Pas de connexion à Internet", "No internet connection", "Sin conexión a Internet" } },
            { "offline.retry",    new[] { "Réessayer", "Try again", "Reintentar" } },
            { "act.start",        new[] { "Démarrage…", "Starting…", "Iniciando…" } },
            { "act.install",      new[] { "Installation de {0}…", "Installing {0}…", "Instalando {0}…" } },
            { "act.uninstall",    new[] { "Désinstallation de {0}…", "Uninstalling {0}…", "Desinstalando {0}…" } },
            { "act.tool",         new[] { "Vérification de l'outil de conversion…", "Checking the conversion tool…", "Comprobando la herramienta de conversión…" } },
            { "act.convert",      new[] { "Conversion des animations…", "Converting the animations…", "Convirtiendo las animaciones…" } },
            { "pj.textures",      new[] { "Textures", "Textures", "Texturas" } },
            { "pj.sounds",        new[] { "Sons", "Sounds", "Sonidos" } },
            { "act.unreal",       new[] { "Envoi vers Unreal Engine…", "Sending to Unreal Engine…", "Enviando a Unreal Engine…" } },
            { "act.updateLauncher", new[] { "Mise à jour du launcher…", "Updating the launcher…", "Actualizando el launcher…" } }
        };

        /// <summary>
        /// Get checks only for "fr" and "es", so any other value, including null or "de", gives the
        /// English text.
        /// </summary>
        public static string Lang = "en";  // "fr", "en" ou "es"

        public static string Get(string cle, params object[] args)
        {
            string[] t;
            // A missing key comes back as the key itself, and any arguments are then ignored.
            if (!Traductions.TryGetValue(cle, out t)) return cle;
            // Index 0 is French, 2 is Spanish and 1 is English. For example, with Lang "es",
            // Get("act.install", "Blender") gives "Instalando Blender…".
            string s = t[Lang == "fr" ? 0 : (Lang == "es" ? 2 : 1)];
            // With no arguments the string comes back untouched, so Get("uninstall.q") gives
            // "Uninstall {0}?" with the brace left in. A placeholder index higher than the number
            // of arguments makes string.Format throw FormatException.
            return args == null || args.Length == 0 ? s : string.Format(s, args);
        }
    }

    /// <summary>Un Unreal Engine vu sur l'ordinateur.</summary>
    public class EditeurUnreal
    {
        public string id;
        public string project;
        public string version;  // 5.9.1-51811803+++UE5+Release+Windows
        /// <summary>
        /// Because of JsonIgnore, this field is never read from or written to JSON, so the code
        /// that builds the object must set it.
        /// </summary>
        [JsonIgnore] public string racine;

        /// <summary>
        /// Both properties call Unreal.PartieVersion with part index 0 or 1 and re-read version on
        /// each access. The example string above gives 5 and 9.
        /// </summary>
        public int Majeure { get { return Unreal.PartieVersion(version, 0); } }   // 5
        public int Mineure { get { return Unreal.PartieVersion(version, 1); } }   // 9
    }

    /// <summary>Un projet Unreal ouvert en ce moment.</summary>
    public class ProjetOuvert
    {
        public int pid;
        public string exe;
        public string uproject;
        /// <summary>
        /// The folder and the last extension are dropped, so "C:\Jeux\Demo.uproject" gives "Demo".
        /// A null uproject gives null.
        /// </summary>
        public string Nom { get { return Path.GetFileNameWithoutExtension(uproject); } }  // Engine5_Starter_Content
    }

    /// <summary>Réponse d'une commande Unreal.</summary>
    public class ResultatUnreal
    {
        public bool ok;
        /// <summary>
        /// The empty-string defaults remain when a response leaves these members out, so callers
        /// can read them without checking for null. An explicit JSON null still overwrites them.
        /// </summary>
        public string code = "";
        public string error = "";
        /// <summary>
        /// There is no default here, so data stays null when the response carries no data member.
        /// </summary>
        public JObject data;
    }
}
