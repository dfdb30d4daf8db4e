/*
 * Runs the launcher as its own mono process, from a fresh copy of its folder, with its own config
 * home and the stub programs first on PATH. The constructor copies the folder, starts the process
 * and blocks until the first navigation line arrives. A background handler then appends every
 * output line to lignes under a lock. Attendre polls that list, Ecrire feeds standard input, and
 * Fini and Code read how the process ended. Dispose must run to kill the process and anything
 * relaunched from the same copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace SelviNex.Tests
{
    /// <summary>Le lanceur comme un utilisateur le démarre (mono SelviNex.exe), dans sa propre copie du
    /// dossier du programme, pour ce qui finit le processus : sa page est son
    /// entrée standard, ses issues sa sortie.</summary>
    public sealed class Processus : IDisposable
    {
        /// <summary>
        /// Fixed path: every new Processus wipes it and copies Lanceur.Racine into it again.
        /// </summary>
        public readonly string Dossier = Path.Combine(Path.GetTempPath(), "selvinex-processus");
        /// <summary>Son XDG_CONFIG_HOME.</summary>
        public readonly string Config = Path.Combine(Path.GetTempPath(), "selvinex-processus-config");
        readonly Process p;
        readonly List<string> lignes = new List<string>();

        public Processus(params string[] args)
        {
            Installeur.SupprimerDossier(Dossier);
            Installeur.SupprimerDossier(Config);
            Installeur.CopierArbre(Lanceur.Racine, Dossier);
            // Goes four levels up from the program folder to the stubs. This folder is put in
            // front of PATH, so its programs are found before the system's.
            string bin = Path.GetFullPath(Path.Combine(Lanceur.Racine, "../../../../stubs/bin"));
            // Arguments are joined with spaces and not quoted, so an argument that holds a space
            // reaches the program as several.
            var info = new ProcessStartInfo("mono", "SelviNex.exe " + string.Join(" ", args))
            {
                WorkingDirectory = Dossier,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Config;
            info.EnvironmentVariables["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
            p = Process.Start(info);
            // Null Data marks the end of the stream and is not stored. The lock pairs with the one
            // in Attendre, since this handler runs on another thread.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lignes) lignes.Add(e.Data); };
            p.BeginOutputReadLine();
            Attendre(l => l.StartsWith("@1 nav "));
        }

        public void Ecrire(string ligne) { p.StandardInput.WriteLine(ligne); p.StandardInput.Flush(); }

        /// <summary>
        /// Searches every line since the start, not only new ones, so a filter that already matched
        /// returns that old line at once. It polls every 50 ms, and after ms (20 s by default)
        /// throws with all the lines gathered so far.
        /// </summary>
        public string Attendre(Func<string, bool> filtre, int ms = 20000)
        {
            DateTime fin = DateTime.UtcNow.AddMilliseconds(ms);
            while (true)
            {
                lock (lignes)
                {
                    string l = lignes.FirstOrDefault(filtre);
                    if (l != null) return l;
                }
                if (DateTime.UtcNow > fin) lock (lignes) throw new TimeoutException("rien d'attendu dans :\n" + string.Join("\n", lignes));
                Thread.Sleep(50);
            }
        }

        public bool Fini(int ms) { return p.WaitForExit(ms); }
        /// <summary>
        /// Valid only once the process has exited, for example after Fini returned true.
        /// </summary>
        public int Code { get { return p.ExitCode; } }

        public void Dispose()
        {
            // The process may end between the check and Kill, so any error here is ignored.
            try { if (!p.HasExited) p.Kill(); } catch { }
            // Le lanceur relancé par lui-même tourne depuis la même copie.
            Process.Start("pkill", "-f \"" + Dossier + "\"").WaitForExit();
        }
    }
}
