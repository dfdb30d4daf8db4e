using System;
using System.Linq;
using System.Windows.Forms;

namespace SelviNex
{
    internal static class Program
    {
        /// <summary>Le départ : --dev suit /envDev/ ; --apres-maj, donné par le lanceur quand il se relance
        /// après une mise à jour ou un réglage d'essai, ne demande rien de plus.</summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Config.Dev avant Essai.Charger, qui ne lit ses réglages qu'en mode développeur.
            Config.Dev = args.Contains("--dev");
            Essai.Charger();
            // Avant toute fenêtre : l'affichage se règle pour le processus entier.
            Essai.AppliquerAffichage();
            Application.EnableVisualStyles();
            Application.Run(new Form1());
        }
    }
}
