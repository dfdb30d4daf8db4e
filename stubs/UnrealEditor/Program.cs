// Doublure d'un Unreal Editor ouvert sur un projet, avec l'exécution Python à distance (l'éditeur
// ne peut pas être eu ici) : mono UnrealEditor.exe <projet.uproject> [version du moteur].
// Elle parle le protocole d'Unreal.cs : elle rejoint le groupe 239.0.0.1:6766 sur la boucle locale
// (TTL 0 : rien ne sort de la machine), répond à chaque ping par un pong adressé à sa source, et sur
// un open_connection qui lui est adressé se connecte en TCP à command_ip:command_port pour répondre
// à chaque command par un command_result. Elle n'exécute pas de Python : elle lit les paramètres P
// que Unreal.Commande glisse dans le script (du JSON en base64) et fait le travail sur la liste des
// assets du projet, assets.json dans le dossier du projet (chemin d'objet : class, skeleton, source,
// root), qu'une personne ou un test écrit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// The pong data here holds only the project name, engine version and project root, whereas the
/// editor's pong also carries user, machine and engine root fields.
/// </summary>
static class Program
{
    static readonly IPAddress Groupe = IPAddress.Parse("239.0.0.1");
    const int Port = 6766;
    static readonly string MonId = Guid.NewGuid().ToString();
    static string uproject, racine, version, fichierAssets;

    static int Main(string[] args)
    {
        if (args.Length < 1 || !File.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: UnrealEditor.exe <project.uproject> [engine version]");
            return 1;
        }
        uproject = Path.GetFullPath(args[0]);
        racine = Path.GetDirectoryName(uproject);
        version = args.Length > 1 ? args[1] : "5.4.4-35576357+++UE5+Release-5.4";
        fichierAssets = Path.Combine(racine, "assets.json");

        var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        s.Bind(new IPEndPoint(IPAddress.Any, Port));
        s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(Groupe, IPAddress.Loopback));
        s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
        s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 0);
        s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
        Console.WriteLine("UnrealEditor stand-in " + version + " on " + uproject);

        var groupe = new IPEndPoint(Groupe, Port);
        byte[] buf = new byte[65536];
        while (true)
        {
            EndPoint de = new IPEndPoint(IPAddress.Any, 0);
            int n = s.ReceiveFrom(buf, ref de);
            JObject m;
            try { m = JObject.Parse(Encoding.UTF8.GetString(buf, 0, n)); }
            catch (JsonException) { continue; }
            if ((string)m["magic"] != "ue_py" || (string)m["source"] == MonId) continue;
            string type = (string)m["type"];
            if (type == "ping")
            {
                s.SendTo(Message("pong", (string)m["source"], new JObject
                {
                    ["project_name"] = Path.GetFileNameWithoutExtension(uproject),
                    ["engine_version"] = version,
                    ["project_root"] = racine
                }), groupe);
            }
            else if (type == "open_connection" && (string)m["dest"] == MonId)
            {
                JObject d = (JObject)m["data"];
                // Servir runs on this same receive loop, so no ping or open_connection is read
                // until the command connection closes, whereas the editor keeps answering pings
                // while a client is connected.
                try { Servir((string)d["command_ip"], (int)d["command_port"], (string)m["source"]); }
                catch (Exception ex) { Console.Error.WriteLine("command connection: " + ex.Message); }
            }
        }
    }

    static byte[] Message(string type, string dest, JObject data)
    {
        var m = new JObject { ["version"] = 1, ["magic"] = "ue_py", ["type"] = type, ["source"] = MonId, ["dest"] = dest, ["data"] = data };
        return Encoding.UTF8.GetBytes(m.ToString(Formatting.None));
    }

    // Une connexion de commande : chaque command reçue reçoit son command_result.
    static void Servir(string ip, int port, string client)
    {
        using (var tcp = new TcpClient(ip, port))
        {
            NetworkStream flux = tcp.GetStream();
            var tampon = new MemoryStream();
            byte[] buf = new byte[65536];
            int n;
            while ((n = flux.Read(buf, 0, buf.Length)) > 0)
            {
                tampon.Write(buf, 0, n);
                JObject m;
                try { m = JObject.Parse(Encoding.UTF8.GetString(tampon.ToArray())); }
                catch (JsonReaderException) { continue; }
                tampon.SetLength(0);
                if ((string)m["type"] != "command") continue;
                string script = (string)m["data"]["command"];
                JObject resultat = Executer(script);
                Console.WriteLine("command: " + resultat.ToString(Formatting.None));
                // Here success is always true and result is always the string None. In the editor,
                // a script that raises gives success false with the error in result. In this stub,
                // an exception from Executer, such as a script with no b64decode parameters,
                // leaves the read loop instead and ends the connection.
                byte[] reponse = Message("command_result", client, new JObject
                {
                    ["success"] = true,
                    ["command"] = script,
                    ["result"] = "None",
                    ["output"] = new JArray(new JObject { ["type"] = "Info", ["output"] = "TSRESULT:" + resultat.ToString(Formatting.None) })
                });
                flux.Write(reponse, 0, reponse.Length);
            }
        }
    }

    // Le travail du script, d'après ses paramètres P.
    static JObject Executer(string script)
    {
        Match p = Regex.Match(script, @"b64decode\('([A-Za-z0-9+/=]*)'\)");
        JObject P = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(p.Groups[1].Value)));
        JObject assets = File.Exists(fichierAssets) ? JObject.Parse(File.ReadAllText(fichierAssets)) : new JObject();
        JObject r;
        if (P["file"] == null) r = Lister(assets);
        else
        {
            r = P["skeleton"] != null ? ImporterAnimation(assets, P) : ImporterFichier(assets, P);
            File.WriteAllText(fichierAssets, assets.ToString());
        }
        return r;
    }

    static IEnumerable<string> DeClasse(JObject assets, string classe)
    {
        return assets.Properties().Where(a => (string)a.Value["class"] == classe && a.Name.StartsWith("/Game/")).Select(a => a.Name).OrderBy(a => a, StringComparer.Ordinal);
    }

    static JObject Lister(JObject assets)
    {
        return new JObject
        {
            ["ok"] = true,
            ["version"] = version,
            ["skeletons"] = new JArray(DeClasse(assets, "Skeleton").Take(800)),
            ["meshes"] = new JArray(DeClasse(assets, "SkeletalMesh").Select(m => new JArray(m, (string)assets[m]["skeleton"] ?? "")).Take(800))
        };
    }

    // « exists » : un asset de ce nom, importé d'un autre fichier (pour une animation, ou qui n'en est pas une).
    static bool Pris(JObject assets, string objet, string fichier, bool animation)
    {
        JToken a = assets[objet];
        if (a == null) return false;
        if (animation && (string)a["class"] != "AnimSequence") return true;
        return !string.Equals(Path.GetFileName((string)a["source"] ?? ""), Path.GetFileName(fichier), StringComparison.OrdinalIgnoreCase);
    }

    static string Nom(string objet) { return objet.Substring(objet.LastIndexOf('.') + 1); }

    static JObject ImporterAnimation(JObject assets, JObject P)
    {
        var r = new JObject { ["ok"] = false, ["paths"] = new JArray() };
        string fichier = (string)P["file"], nom = (string)P["asset"];
        string objet = (string)P["folder"] + "/" + nom + "." + nom;
        if (Pris(assets, objet, fichier, true)) { r["code"] = "exists"; return r; }
        if (assets[(string)P["skeleton"]] == null) { r["code"] = "skeleton"; return r; }
        if (!File.Exists(fichier)) { r["code"] = "import"; r["error"] = "file not found: " + fichier; return r; }
        bool racineMouvement = (bool?)P["root"] ?? false;
        assets[objet] = new JObject { ["class"] = "AnimSequence", ["skeleton"] = P["skeleton"], ["source"] = fichier, ["root"] = racineMouvement };
        ((JArray)r["paths"]).Add(objet);
        string source = (string)P["source"], cible = (string)P["target"];
        if (!string.IsNullOrEmpty(cible))
        {
            var rt = new JObject { ["retargeted"] = new JArray(), ["rtError"] = "" };
            if ((string)assets[source]?["class"] != "SkeletalMesh" || (string)assets[cible]?["class"] != "SkeletalMesh") rt["rtError"] = "mesh";
            else
            {
                string dossier = (string)P["rtFolder"];
                foreach (string maillage in new[] { source, cible })
                {
                    string ik = "IK_" + Nom(maillage);
                    if (assets[dossier + "/" + ik + "." + ik] == null) assets[dossier + "/" + ik + "." + ik] = new JObject { ["class"] = "IKRigDefinition", ["mesh"] = maillage };
                }
                string rtg = "RTG_" + Nom(source) + "_" + Nom(cible);
                if (assets[dossier + "/" + rtg + "." + rtg] == null) assets[dossier + "/" + rtg + "." + rtg] = new JObject { ["class"] = "IKRetargeter" };
                string copie = nom + "_" + Nom(cible);
                string objetCopie = (string)P["folder"] + "/" + copie + "." + copie;
                assets[objetCopie] = new JObject { ["class"] = "AnimSequence", ["skeleton"] = assets[cible]["skeleton"], ["source"] = fichier, ["root"] = racineMouvement };
                ((JArray)rt["retargeted"]).Add(objetCopie);
            }
            r.Merge(rt);
        }
        r["ok"] = true;
        return r;
    }

    static readonly string[] Sons = { ".wav", ".ogg", ".flac", ".aif", ".aiff" };

    static JObject ImporterFichier(JObject assets, JObject P)
    {
        var r = new JObject { ["ok"] = false, ["paths"] = new JArray() };
        string fichier = (string)P["file"], nom = (string)P["asset"];
        string objet = (string)P["folder"] + "/" + nom + "." + nom;
        if (Pris(assets, objet, fichier, false)) { r["code"] = "exists"; return r; }
        if (!File.Exists(fichier)) { r["code"] = "import"; r["error"] = "file not found: " + fichier; return r; }
        string classe = Sons.Contains(Path.GetExtension(fichier).ToLowerInvariant()) ? "SoundWave" : "Texture2D";
        assets[objet] = new JObject { ["class"] = classe, ["source"] = fichier };
        r["ok"] = true;
        ((JArray)r["paths"]).Add(objet);
        return r;
    }
}
