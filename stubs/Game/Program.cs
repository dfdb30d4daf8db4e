// Doublure du programme d'un produit installé (le jeu lui-même ne peut pas être eu ici) : ajoute
// une ligne, son dossier de travail et ses arguments, à lancements.txt à côté de lui, puis s'arrête.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        string fichier = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lancements.txt");
        File.AppendAllText(fichier, Environment.CurrentDirectory + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
