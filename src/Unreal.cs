/*
 * Finds the Unreal editors running on this machine and drives them from outside, then edits a
 * project's files so that the editor will accept that control. Discovery sends multicast pings on
 * a local group and keeps the pongs addressed to this instance's id. To run commands, a loopback
 * TCP listener is opened and an "open_connection" datagram asks the chosen editor to connect back.
 * Python scripts, built from a shared prelude plus a template, then go over that socket one after
 * another, and each result is parsed from a "TSRESULT:" line. Verifier must succeed before Connu
 * and MaillageDe can answer, since they read the per-editor caches it fills. The static methods
 * enable the Python plugin and remote execution, back up the files they change and record each
 * preparation in Etat, which Annuler reads to restore them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelviNex
{
    /// <summary>
    /// Unreal: tout ce qui parle à Unreal Engine. La découverte des éditeurs (multi-diffusion UDP), l'ouverture de
    /// la connexion de commande (un message UDP, puis l'éditeur se connecte en TCP au lanceur), les commandes
    /// Python encapsulées en JSON, les modèles de scripts, et la préparation des fichiers du projet.
    /// </summary>
    public class Unreal
    {
        /// <summary>
        /// Multicast group used with PortGroupe both for discovery and for the UDP requests that
        /// open and close a command connection.
        /// </summary>
        private static readonly IPAddress Groupe = IPAddress.Parse("239.0.0.1");
        /// <summary>
        /// Every outgoing envelope carries this magic string and protocol version, and incoming
        /// pongs are dropped unless their magic matches.
        /// </summary>
        private const string Magie = "ue_py";
        private const int VersionProtocole = 1;
        private const int PortGroupe = 6766;
        /// <summary>
        /// Target folder for the IK rigs, the retargeter and the retargeted copies made by the
        /// Envoyer script, passed to it as "rtFolder".
        /// </summary>
        public const string DossierReciblage = "/Game/GalrotorStudio/Retarget";

        /// <summary>
        /// Section header and key that IniAvecPython looks for and writes in DefaultEngine.ini.
        /// </summary>
        private const string SectionPython = "[/Script/PythonScriptPlugin.PythonScriptPluginSettings]";
        private const string ClePython = "bRemoteExecution";

        /// <summary>
        /// Random id for this instance, sent as "source"; pongs count only when their "dest" equals
        /// it, so replies to another instance's ping are ignored.
        /// </summary>
        private readonly string monId = Guid.NewGuid().ToString();
        /// <summary>
        /// Process names checked by EditeurOuvert, without the ".exe" suffix as
        /// Process.GetProcessesByName expects.
        /// </summary>
        private static readonly string[] Editeurs = { "UnrealEditor", "UE4Editor", "UnrealEditor-Cmd", "UE4Editor-Cmd", "UE5Editor" };

        // ----------------------------------------------------------------------------------- ce qui a été trouvé

        private List<EditeurUnreal> editeurs = new List<EditeurUnreal>();
        /// <summary>
        /// Per editor id, the skeleton and skeletal mesh object paths from that editor's last
        /// successful Verifier; Connu reads it.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> connus = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Per editor id, pairs of [mesh object path, skeleton path] in the order the verification
        /// script returned them; MaillageDe searches it.
        /// </summary>
        private readonly Dictionary<string, List<string[]>> maillages = new Dictionary<string, List<string[]>>();
        public bool Occupe;

        /// <summary>
        /// The list from the last Chercher; each search replaces it rather than merging into it.
        /// </summary>
        public List<EditeurUnreal> Trouves { get { return editeurs;  } }

        /// <summary>
        /// Returns the major part for i = 0 and the minor part for i = 1 of a version string. For
        /// "5.4.2", i = 0 gives 5 and i = 1 gives 4; a null or non-numeric string gives 0.
        /// </summary>
        public static int PartieVersion(string v, int i)
        {
            Match m = Regex.Match(v ?? "", @"^(\d+)\.(\d+)");
            if (!m.Success) return 0;
            return int.Parse(m.Groups[i + 1].Value);
        }

        /// <summary>
        /// Looks only in the list from the last discovery; a null id, or an id no longer there,
        /// gives null.
        /// </summary>
        public EditeurUnreal Trouver(string id)
        {
            return id == null ? null : editeurs.FirstOrDefault(e => e.id == id);
        }

        // ----------------------------------------------------------------------------------- la découverte

        /// <summary>
        /// On envoie un ping sur le groupe de diffusion, et chaque éditeur qui tourne sur la machine répond avec
        /// son projet et sa version. En boucle locale d'abord: c'est le cas le plus fréquent, l'éditeur et le
        /// lanceur sont sur la même machine. Avec un second essai sur toutes les interfaces si rien n'a répondu.
        /// </summary>
        public async Task<List<EditeurUnreal>> Chercher()
        {
            // Each attempt runs on a pool thread and lasts the full listening window of Pinguer,
            // so an empty loopback search followed by the fallback takes about five seconds.
            var trouves = await Task.Run(() => Pinguer(IPAddress.Loopback));
            if (trouves.Count == 0)
            {
                trouves = await Task.Run(() => Pinguer(IPAddress.Any));
            }
            // Stored even when empty, so Trouver and Trouves forget editors that no longer answer.
            this.editeurs = trouves;
            return trouves;
        }

        /// <summary>
        /// With ecoute, the socket is bound to PortGroupe on all addresses and joins the group on
        /// the given interface; ReuseAddress lets several listeners share that port on one machine.
        /// Sending-only sockets skip both steps.
        /// </summary>
        private Socket SocketGroupe(IPAddress interfaceLocale, bool ecoute)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            if (ecoute)
            {
                s.Bind(new IPEndPoint(IPAddress.Any, PortGroupe));
                s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(Groupe, interfaceLocale));
            }
            // IPAddress.Any leaves the outgoing multicast interface to the system; any other
            // address pins it.
            if (!interfaceLocale.Equals(IPAddress.Any))
            {
                s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, interfaceLocale.GetAddressBytes());
            }
            s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 0);   // local, donc 0: on ne sort pas sur le réseau
            // Loopback delivery is needed because the editor listens on the same machine; as a
            // side effect this socket also receives its own pings.
            s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
            return s;
        }

        /// <summary>
        /// Builds the JSON envelope shared by every message; "dest" and "data" are left out when
        /// null. For example, a ping has only version, magic, type and source, sent as compact
        /// UTF-8 JSON.
        /// </summary>
        private byte[] Message(string type, string dest, JObject data)
        {
            JObject m = new JObject
            {
                ["version"] = VersionProtocole,
                ["magic"] = Magie,
                ["type"] = type,
                ["source"] = monId
            };
            if (dest != null) m["dest"] = dest;
            if (data != null) m["data"] = data;
            return Encoding.UTF8.GetBytes(m.ToString(Formatting.None));
        }

        /// <summary>
        /// Listens for 2.5 seconds and re-sends a ping every 500 ms, which makes about five pings.
        /// Replies are keyed by their source id, so an editor answering several pings appears once,
        /// with its latest reply kept. A failure while setting up the socket is swallowed and
        /// returns whatever was collected, possibly nothing.
        /// </summary>
        private List<EditeurUnreal> Pinguer(IPAddress interfaceLocale)
        {
            Dictionary<string, EditeurUnreal> recus = new Dictionary<string, EditeurUnreal>();
            Socket s = null;
            try
            {
                s = SocketGroupe(interfaceLocale, true);
                // The short receive timeout only makes ReceiveFrom return often enough for the
                // loop to check the deadline and the next ping time.
                s.ReceiveTimeout = 150;
                DateTime fin = DateTime.UtcNow.AddMilliseconds(2500);
                // Set to now so that the first ping goes out on the first pass.
                DateTime prochain = DateTime.UtcNow;
                // 64 KiB holds any UDP datagram, so a reply is never cut short.
                byte[] buf = new byte[65536];
                IPEndPoint cible = new IPEndPoint(Groupe, PortGroupe);
                while (DateTime.UtcNow < fin)
                {
                    if (DateTime.UtcNow >= prochain)
                    {
                        s.SendTo(Message("ping", null, null), cible);
                        prochain = DateTime.UtcNow.AddMilliseconds(500);
                    }
                    int n;
                    try
                    {
                        EndPoint de = new IPEndPoint(IPAddress.Any, 0);
                        n = s.ReceiveFrom(buf, ref de);
                    }
                    catch (SocketException) { continue; }   // plus rien de reçu dans le temps d'attente
                    JObject m;
                    try
                    {
                        m = JObject.Parse(Encoding.UTF8.GetString(buf, 0, n));
                    }
                    catch { continue; }
                    // This filter also drops this instance's own pings, which come back through
                    // multicast loopback with type "ping".
                    if ((string)m["magic"] != Magie || (string)m["type"] != "pong" || (string)m["dest"] != monId) continue;
                    string src = (string)m["source"];
                    JObject data = m["data"] as JObject;
                    if (string.IsNullOrEmpty(src) || data == null) continue;
                    // Project and version are passed through Nettoyer (120 and 60 characters at
                    // most); the project root is kept as received, or set to an empty string when
                    // it is missing.
                    recus[src] = new EditeurUnreal
                    {
                        id = src,
                        project = Nettoyer((string)data["project_name"], 120),
                        version = Nettoyer((string)data["engine_version"], 60),
                        racine = (string)data["project_root"] ?? ""
                    };
                }
            }
            catch { }
            finally { if (s != null) s.Close(); }
            // Sorted by project name, ignoring case, so the order does not depend on which editor
            // answered first.
            return recus.Values.OrderBy(e => e.project, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Removes control characters 0 to 31, then truncates. For example, "My\tGame" becomes
        /// "MyGame", and a 150-character name keeps its first 120 characters when max is 120.
        /// </summary>
        private static string Nettoyer(string s, int max)
        {
            s = Regex.Replace(s ?? "", @"[\x00-\x1f]", "");
            return s.Length <= max ? s : s.Substring(0, max);
        }

        // ----------------------------------------------------------------------------------- l'envoi des commandes

        /// <summary>
        /// Les commandes vont dans l'ordre: la connexion est ouverte une fois, toutes les commandes passent dessus,
        /// et elle est refermée après. Si l'éditeur se ferme en plein milieu, ce qui a été fait est fait.
        /// </summary>
        private async Task<List<ResultatUnreal>> Executer(EditeurUnreal ed, IList<string> commandes, Action<int, ResultatUnreal> parCommande)
        {
            // All the socket work is blocking, so it runs on a pool thread; parCommande is
            // therefore called on that thread, not on the caller's context.
            return await Task.Run(() =>
            {
                List<ResultatUnreal> res = new List<ResultatUnreal>();

                TcpListener ecoute = null;
                Socket diffusion = null;
                TcpClient client = null;
                try
                {
                    // Port 0 lets the system choose a free loopback port, which is then given to
                    // the editor in the request.
                    ecoute = new TcpListener(IPAddress.Loopback, 0);
                    ecoute.Start();
                    int portCommande = ((IPEndPoint)ecoute.LocalEndpoint).Port;

                    // c'est ce message UDP sur le groupe qui fait ouvrir la connexion de commande à l'éditeur, et qui lui dit sur quel port on écoute.
                    diffusion = SocketGroupe(IPAddress.Loopback, false);
                    IPEndPoint groupe = new IPEndPoint(Groupe, PortGroupe);
                    byte[] demande = Message("open_connection", ed.id, new JObject
                    {
                        ["command_ip"] = "127.0.0.1",
                        ["command_port"] = portCommande
                    });

                    // The accept is started before the first request is sent, so its completion
                    // can be polled between re-sends.
                    Task<TcpClient> attente = ecoute.AcceptTcpClientAsync();
                    // Le paquet est renvoyé tant que la connexion n'est pas là.
                    for (int tentative = 0; tentative < 8 && !attente.IsCompleted; tentative++)
                    {
                        diffusion.SendTo(demande, groupe);
                        attente.Wait(1500);
                    }
                    // A single "connect" result and no others: none of the commands was sent.
                    if (!attente.IsCompleted)
                    {
                        res.Add(new ResultatUnreal { code = "connect" });  // sans rien, l'éditeur a peut-être fermé entre temps
                       return res;
                    }

                    client = attente.Result;
                    // A command may run for up to three minutes before the read times out; an
                    // import or retarget can take that long.
                    client.ReceiveTimeout = 180000;
                    client.SendTimeout = 30000;
                    NetworkStream flux = client.GetStream();

                    // Strictly one command at a time: each command waits for its reply before the
                    // next one is written.
                    for (int i = 0; i < commandes.Count; i++)
                    {
                        JObject data = new JObject
                        {
                            ["command"] = commandes[i],
                            ["unattended"] = true,                       // pas d'interface qui attend un clic
                            ["exec_mode"] = "ExecuteFile"
                        };
                        byte[] octets = Message("command", ed.id, data);
                        flux.Write(octets, 0, octets.Length);

                        ResultatUnreal r = Lire(flux);
                        res.Add(r);
                        if (parCommande != null) parCommande(i, r);
                        // After "gone" the remaining commands are not sent, so the result list can
                        // be shorter than the command list, and index i in parCommande is the only
                        // reliable link to the input.
                        if (r.code == "gone") break;
                    }

                    // Best effort: the connection is closed in finally whether or not this
                    // datagram arrives.
                    try { diffusion.SendTo(Message("close_connection", ed.id, null), groupe); } catch { }
                }
                catch (Exception ex)
                {
                    // Results gathered before the exception are kept, and the exception becomes
                    // one final "gone" entry that carries its message.
                    res.Add(new ResultatUnreal { code = "gone", error = ex.Message });
                }
                finally
                {
                    if (client != null) client.Close();
                    if (ecoute != null) ecoute.Stop();
                    if (diffusion != null) diffusion.Close();
                }
                return res;
            });
        }

        /// <summary>
        /// La réponse de l'éditeur peut arriver en plusieurs paquets. On cumule les paquets jusqu'à avoir un
        /// message JSON complet, pour ne pas le lire depuis un bout de message.
        /// </summary>
        private static ResultatUnreal Lire(NetworkStream flux)
        {
            // The buffer holds everything received since the last discarded message, so a reply
            // split over several reads is parsed as a whole.
            MemoryStream tampon = new MemoryStream();
            byte[] buf = new byte[65536];
            while (true)
            {
                int n;
                try
                {
                    n = flux.Read(buf, 0, buf.Length);
                }
                catch { return new ResultatUnreal { code = "gone" }; }
                // A read of zero bytes means the editor closed the socket.
                if (n <= 0) return new ResultatUnreal { code = "gone" };

                tampon.Write(buf, 0, n);
                // Past 32 MiB without a complete message, the read stops with a "python" error
                // instead of growing the buffer further.
                if (tampon.Length > 32 * 1024 * 1024) return new ResultatUnreal { code = "python", error = "Answer too long" };

                JObject m;
                try
                {
                    // The whole buffer is decoded and parsed again after each read; a parse error
                    // means the JSON is not complete yet.
                    m = JObject.Parse(Encoding.UTF8.GetString(tampon.ToArray()));
                }
                catch (JsonReaderException) { continue; }  // pas encore complet, on attend la suite

                if ((string)m["type"] != "command_result")
                {
                    // A complete message of another type is dropped entirely before the reading
                    // continues.
                    tampon.SetLength(0);   // un message qui n'est pas le résultat, on l'oublie
                    continue;
                }
                return Resultat(m["data"] as JObject);
            }
        }

        /// <summary>
        /// Turns the editor's command_result data into a ResultatUnreal; missing data gives code
        /// "python".
        /// </summary>
        private static ResultatUnreal Resultat(JObject d)
        {
            ResultatUnreal r = new ResultatUnreal();
            if (d == null) { r.code = "python"; return r; }

            // La ligne TSRESULT de la sortie Python donne le résultat; on garde les lignes d'erreur à côté.
            StringBuilder erreurs = new StringBuilder();
            JArray sorties = d["output"] as JArray;
            if (sorties != null)
            {
                foreach (JToken o in sorties)
                {
                    // Output entries may be objects with "output" and "type", or plain strings;
                    // plain strings have no type and so are never counted as errors.
                    string texte = o.Type == JTokenType.Object ? (string)o["output"] : (string)o;
                    string type = o.Type == JTokenType.Object ? (string)o["type"] : "";
                    if (texte == null) continue;

                    // Everything after the marker on that line is parsed as JSON. A line that
                    // fails to parse is skipped, not counted as an error, and a later TSRESULT
                    // line replaces an earlier one.
                    int i = texte.IndexOf("TSRESULT:", StringComparison.Ordinal);
                    if (i >= 0)
                    {
                        try { r.data = JObject.Parse(texte.Substring(i + "TSRESULT:".Length).Trim()); }
                        catch { }
                        continue;
                    }
                    if (type == "Error") erreurs.AppendLine(texte);
                }
            }

            // Counts only when "success" is a real boolean true; a missing value or a string does
            // not.
            bool total = d["success"] != null && d["success"].Type == JTokenType.Boolean && (bool)d["success"];

            if (r.data != null)
            {
                // Same strict rule for "ok". The code falls back to "" on success and to "python"
                // on failure when the script gave none.
                r.ok = r.data["ok"] != null && r.data["ok"].Type == JTokenType.Boolean && (bool)r.data["ok"];
                r.code = (string)r.data["code"] ?? (r.ok ? "" : "python");
                r.error = (string)r.data["error"] ?? "";
            }
            else
            {
                // le script n'a pas donné de résultat
                r.code = "python";
                // Without a TSRESULT line, the error is the collected Error lines, followed by the
                // editor's "result" text when the run as a whole did not succeed.
                r.error = (erreurs.ToString() + (total ? "" : (string)d["result"] ?? "")).Trim();
            }
            // Errors are capped at 2000 characters before they reach the caller.
            if (r.error.Length > 2000) r.error = r.error.Substring(0, 2000);
            return r;
        }

        /// <summary>
        /// On glisse les paramètres dans le script en base64: une chaîne UTF-8 sans aucun souci d'échappement
        /// pour les caractères non ASCII.
        /// </summary>
        private static string Commande(string modele, JObject parametres)
        {
            // Base64 uses only letters, digits, "+", "/" and "=", so the block sits inside a
            // single-quoted Python literal with no escaping. A null parametres becomes an empty
            // object.
            string bloc = Convert.ToBase64String(Encoding.UTF8.GetBytes((parametres ?? new JObject()).ToString(Formatting.None)));

            // Prelude shared by every script: P holds the decoded parameters, out prints the
            // marker line that Resultat looks for, setp reports failure instead of raising,
            // by_class first tries the TopLevelAssetPath form and falls back to a plain class
            // name, exists checks for a package, and save has a second way to save.
            string assemblage =
                @"import unreal, json, base64, os" + "\n" +
                @"P = json.loads(base64.b64decode('{P}').decode('utf-8'))" + "\n" +
                @"def out(r):" + "\n" +
                @"    print('TSRESULT:' + json.dumps(r))" + "\n" +
                @"def setp(o, k, v):" + "\n" +
                @"    try:" + "\n" +
                @"        o.set_editor_property(k, v)" + "\n" +
                @"        return True" + "\n" +
                @"    except Exception:" + "\n" +
                @"        return False" + "\n" +
                @"reg = unreal.AssetRegistryHelpers.get_asset_registry()" + "\n" +
                @"def by_class(name):" + "\n" +
                @"    try:" + "\n" +
                @"        return list(reg.get_assets_by_class(unreal.TopLevelAssetPath('/Script/Engine', name), True))" + "\n" +
                @"    except Exception:" + "\n" +
                @"        return list(reg.get_assets_by_class(name, True))" + "\n" +
                @"def obj_path(a):" + "\n" +
                @"    return str(a.package_name) + '.' + str(a.asset_name)" + "\n" +
                @"def exists(pkg):" + "\n" +
                @"    try:" + "\n" +
                @"        return len(reg.get_assets_by_package_name(pkg)) > 0" + "\n" +
                @"    except Exception:" + "\n" +
                @"        return False" + "\n" +
                @"def save(o):" + "\n" +
                @"    try:" + "\n" +
                @"        unreal.EditorAssetLibrary.save_loaded_asset(o, False)" + "\n" +
                @"    except Exception:" + "\n" +
                @"        unreal.EditorLoadingAndSavingUtils.save_packages([o.get_outermost()], True)" + "\n" +
                @"def ours(p):" + "\n" +
                @"    return not (p.startswith('/Engine/') or p.startswith('/Script/') or p.startswith('/Temp/'))" + "\n";

            // "{P}" is replaced in the prelude before the template is appended, so a template
            // containing "{P}" is left untouched. The template must define main(); its return
            // value is printed through out, and any exception becomes ok False with code "python"
            // and at most 1500 characters of message.
            return assemblage.Replace("{P}", bloc) + modele + "\n" +
                @"try:" + "\n" +
                @"    out(main())" + "\n" +
                @"except Exception as e:" + "\n" +
                @"    out({'ok': False, 'code': 'python', 'error': str(e)[:1500]})" + "\n";
        }

        // ------------------------------------------------------------------------------------ les squelettes

        /// <summary>
        /// Le squelette d'une animation ne se lit pas dans le fichier: on demande à l'éditeur les squelettes et
        /// les maillages squelettiques de son projet, et on les garde pour cet éditeur.
        /// </summary>
        public async Task<ResultatUnreal> Verifier(EditeurUnreal ed)
        {
            // Engines older than 4.26 get "old" with no connection attempt; a major number of 0
            // skips this check and goes on to the connection.
            if (ed.Majeure > 0 && (ed.Majeure < 4 || (ed.Majeure == 4 && ed.Mineure < 26)))
            {
                return new ResultatUnreal { code = "old" };
            }
            // One script lists the Skeleton assets under /Game/ and the SkeletalMesh assets under
            // /Game/ with their skeleton tag, each list sorted and cut at 800 entries. The
            // fallback "connect" is used only if Executer returns no result at all.
            ResultatUnreal r = (await Executer(ed, new[] { Commande(
                "def main():" + "\n" +
                "    r = {'ok': True, 'version': unreal.SystemLibrary.get_engine_version(), 'skeletons': [], 'meshes': []}" + "\n" +
                "    for a in by_class('Skeleton'):" + "\n" +
                "        if str(a.package_name).startswith('/Game/'):" + "\n" +
                "            r['skeletons'].append(obj_path(a))" + "\n" +
                "    for a in by_class('SkeletalMesh'):" + "\n" +
                "        if not str(a.package_name).startswith('/Game/'):" + "\n" +
                "            continue" + "\n" +
                "        sk = ''" + "\n" +
                "        try:" + "\n" +
                "            sk = str(a.get_tag_value('Skeleton') or '')" + "\n" +
                "        except Exception:" + "\n" +
                "            sk = ''" + "\n" +
                "        parts = sk.split(chr(39))" + "\n" +   // le registre le donne entre apostrophes: Skeleton'/Game/...'
                "        if len(parts) > 1:" + "\n" +
                "            sk = parts[1]" + "\n" +
                "        r['meshes'].append([obj_path(a), sk])" + "\n" +
                "    r['skeletons'] = sorted(r['skeletons'])[:800]" + "\n" +
                "    r['meshes'] = sorted(r['meshes'])[:800]" + "\n" +
                "    return r" + "\n", null) }, null)).FirstOrDefault() ?? new ResultatUnreal { code = "connect" };

            // The caches are replaced only after a successful check; a failed check leaves the
            // data from the previous one in place.
            if (r.ok && r.data != null)
            {
                // Skeletons and mesh paths go into one set, so Connu accepts either kind of path.
                HashSet<string> tous = new HashSet<string>(StringComparer.Ordinal);
                foreach (JToken t in r.data["skeletons"] as JArray ?? new JArray())
                    if (t.Type == JTokenType.String) tous.Add((string)t);
                List<string[]> lesMaillages = new List<string[]>();
                foreach (JToken t in r.data["meshes"] as JArray ?? new JArray())
                {
                    JArray paire = t as JArray;
                    // Malformed pairs are skipped. A mesh whose skeleton is not a string is kept
                    // with an empty skeleton, so it never matches in MaillageDe.
                    if (paire == null || paire.Count < 2 || paire[0].Type != JTokenType.String) continue;
                    tous.Add((string)paire[0]);
                    lesMaillages.Add(new[] { (string)paire[0], paire[1].Type == JTokenType.String ? (string)paire[1] : "" });
                }
                connus[ed.id] = tous;
                maillages[ed.id] = lesMaillages;
            }
            return r;
        }

        /// <summary>
        /// Un chemin n'est accepté que s'il figure dans ce que cet éditeur nous a donné à la vérification.
        /// </summary>
        public bool Connu(string editeur, string chemin)
        {
            HashSet<string> tous;
            // False for a null path and for an editor that has not passed Verifier; a null editor
            // id is looked up as "".
            return chemin != null && connus.TryGetValue(editeur ?? "", out tous) && tous.Contains(chemin);
        }

        /// <summary>
        /// Le premier maillage squelettique du projet qui utilise ce squelette.
        /// </summary>
        public string MaillageDe(string editeur, string squelette)
        {
            List<string[]> l;
            // Null when the skeleton is null or the editor has no cache. The match is ordinal and
            // exact, and because the script sorted the pairs, the first match is the one with the
            // lowest mesh path.
            if (squelette == null || !maillages.TryGetValue(editeur ?? "", out l)) return null;
            string[] b = l.FirstOrDefault(x => string.Equals(x[1], squelette, StringComparison.Ordinal));
            return b == null ? null : b[0];
        }

        /// <summary>
        /// Le reciblage demande Unreal 5.4 ou plus.
        /// </summary>
        public static bool ReciblagePossible(EditeurUnreal ed)
        {
            // 5.3 gives false, 5.4 and 6.0 give true; a null editor gives false.
            return ed != null && (ed.Majeure > 5 || (ed.Majeure == 5 && ed.Mineure >= 4));
        }

        public static bool DossierValide(string d)
        {
            // Accepts "/Game" alone or followed by up to 8 segments of 1 to 64 letters, digits,
            // "_" or "-", with 200 characters at most. "/Game/Anims/Run" passes; "/Game/" and
            // "/Game/My Folder" fail.
            return d != null && d.Length <= 200 && Regex.IsMatch(d, @"^/Game(/[A-Za-z0-9_-]{1,64}){0,8}$");
        }

        /// <summary>
        /// Builds the asset name from the file name. "Run Cycle (v2).fbx" becomes "Run_Cycle__v2_",
        /// then "Run_Cycle_v2_" after collapsing, then "Run_Cycle_v2" after trimming; "3D-walk.fbx"
        /// becomes "A_3D_walk"; "###.fbx" ends up empty and becomes "Animation". The result is at
        /// most 100 characters.
        /// </summary>
        public static string NomAsset(string fichier)
        {
            string n = Regex.Replace(Path.GetFileNameWithoutExtension(fichier) ?? "", "[^A-Za-z0-9_]", "_");
            n = Regex.Replace(n, "_{2,}", "_").Trim('_');
            if (n.Length == 0) n = "Animation";
            if (char.IsDigit(n[0])) n = "A_" + n;
            return n.Length <= 100 ? n : n.Substring(0, 100);
        }

        // ---------------------------------------------------------------------------------------- l'envoi

        /// <summary>
        /// Toutes les animations sur un même squelette, une commande par fichier sur une seule connexion.
        /// Avec une cible, les animations importées sont aussi reciblées vers elle dans <see cref="DossierReciblage"/>.
        /// </summary>
        public async Task<List<ResultatUnreal>> Envoyer(EditeurUnreal ed, IList<string> fichiers, string squelette, string dossier, bool racine, string source, string cible, Action<int, ResultatUnreal> parFichier)
        {
            // Two files with the same base name give the same asset name and package, so the
            // second one meets the existing-asset check in the script.
            List<string> commandes = new List<string>();
            foreach (string fichier in fichiers)
            {
                // Source and target may be null and are sent as empty strings; an empty target is
                // what makes the script skip retargeting.
                JObject parametres = new JObject
                {
                    ["file"] = fichier,
                    ["asset"] = NomAsset(fichier),
                    ["folder"] = dossier,
                    ["skeleton"] = squelette,
                    ["root"] = racine,
                    ["source"] = source ?? "",
                    ["target"] = cible ?? "",
                    ["rtFolder"] = DossierReciblage
                };
                // The script refuses an existing asset ("exists") unless it is an AnimSequence
                // imported from a file with the same base name, ignoring case, in which case it is
                // reimported over it. It then loads the skeleton ("skeleton" if missing), imports
                // animation only with the FBX options, turns the Interchange FBX flag off for the
                // import and back on afterwards, and keeps the AnimSequence results ("import" if
                // none). When a target is given, it reuses or creates IK_ rigs and an RTG_
                // retargeter in rtFolder; retarget failures go to rtError and leave ok true.
                commandes.Add(Commande(
                    "def retarget(anims):\n" +
                    "    res = {'retargeted': [], 'rtError': ''}\n" +
                    "    try:\n" +
                    "        src = unreal.load_asset(P['source'])\n" +
                    "        tgt = unreal.load_asset(P['target'])\n" +
                    "        if src is None or tgt is None:\n" +
                    "            res['rtError'] = 'mesh'\n" +
                    "            return res\n" +
                    "        folder = P['rtFolder']\n" +
                    "        tools = unreal.AssetToolsHelpers.get_asset_tools()\n" +
                    "        def rig_for(mesh):\n" +
                    "            name = 'IK_' + mesh.get_name()\n" +
                    "            path = folder + '/' + name\n" +
                    "            if exists(path):\n" +
                    "                return unreal.load_asset(path + '.' + name)\n" +
                    "            rig = tools.create_asset(name, folder, unreal.IKRigDefinition, unreal.IKRigDefinitionFactory())\n" +
                    "            c = unreal.IKRigController.get_controller(rig)\n" +
                    "            c.set_skeletal_mesh(mesh)\n" +
                    "            c.apply_auto_generated_retarget_definition()\n" +
                    "            try:\n" +
                    "                c.apply_auto_fbik()\n" +
                    "            except Exception:\n" +
                    "                pass\n" +
                    "            save(rig)\n" +
                    "            return rig\n" +
                    "        rs = rig_for(src)\n" +
                    "        rt = rig_for(tgt)\n" +
                    "        name = 'RTG_' + src.get_name() + '_' + tgt.get_name()\n" +
                    "        path = folder + '/' + name\n" +
                    "        if exists(path):\n" +
                    "            rtg = unreal.load_asset(path + '.' + name)\n" +
                    "        else:\n" +
                    "            rtg = tools.create_asset(name, folder, unreal.IKRetargeter, unreal.IKRetargetFactory())\n" +
                    "            c = unreal.IKRetargeterController.get_controller(rtg)\n" +
                    "            c.set_ik_rig(unreal.RetargetSourceOrTarget.SOURCE, rs)\n" +
                    "            c.set_ik_rig(unreal.RetargetSourceOrTarget.TARGET, rt)\n" +
                    "            try:\n" +
                    "                c.auto_map_chains(unreal.AutoMapChainType.FUZZY, True)\n" +
                    "            except Exception:\n" +
                    "                pass\n" +
                    "            save(rtg)\n" +
                    "        items = [unreal.AssetRegistryHelpers.create_asset_data(a) for a in anims]\n" +
                    "        suffix = '_' + tgt.get_name()\n" +
                    "        try:\n" +
                    "            done = unreal.IKRetargetBatchOperation.duplicate_and_retarget(items, src, tgt, rtg, '', '', '', suffix, True)\n" +
                    "        except TypeError:\n" +
                    "            done = unreal.IKRetargetBatchOperation.duplicate_and_retarget(items, src, tgt, rtg, '', '', '', suffix)\n" +
                    "        for d in done:\n" +
                    "            o = d.get_asset()\n" +
                    "            if o is None:\n" +
                    "                continue\n" +
                    "            if P.get('root') and isinstance(o, unreal.AnimSequence):\n" +
                    "                setp(o, 'enable_root_motion', True)\n" +
                    "            save(o)\n" +
                    "            res['retargeted'].append(o.get_path_name())\n" +
                    "    except Exception as e:\n" +
                    "        res['rtError'] = str(e)[:800]\n" +
                    "    return res\n" +
                    "\n" +
                    "def main():\n" +
                    "    r = {'ok': False, 'paths': []}\n" +
                    "    src = P['file']\n" +
                    "    dest = P['folder']\n" +
                    "    name = P['asset']\n" +
                    "    pkg = dest + '/' + name\n" +
                    "    if exists(pkg):\n" +
                    "        old = unreal.load_asset(pkg + '.' + name)\n" +
                    "        same = False\n" +
                    "        if old is not None and isinstance(old, unreal.AnimSequence):\n" +
                    "            try:\n" +
                    "                files = old.get_editor_property('asset_import_data').extract_filenames()\n" +
                    "                same = any(os.path.basename(f).lower() == os.path.basename(src).lower() for f in files)\n" +
                    "            except Exception:\n" +
                    "                same = False\n" +
                    "        if not same:\n" +
                    "            r['code'] = 'exists'\n" +
                    "            return r\n" +
                    "    skel = unreal.load_asset(P['skeleton'])\n" +
                    "    if skel is None:\n" +
                    "        r['code'] = 'skeleton'\n" +
                    "        return r\n" +
                    "    ui = unreal.FbxImportUI()\n" +
                    "    setp(ui, 'import_mesh', False)\n" +
                    "    setp(ui, 'import_animations', True)\n" +
                    "    setp(ui, 'import_as_skeletal', True)\n" +
                    "    setp(ui, 'import_materials', False)\n" +
                    "    setp(ui, 'import_textures', False)\n" +
                    "    setp(ui, 'create_physics_asset', False)\n" +
                    "    setp(ui, 'automated_import_should_detect_type', False)\n" +
                    "    setp(ui, 'mesh_type_to_import', unreal.FBXImportType.FBXIT_ANIMATION)\n" +
                    "    setp(ui, 'skeleton', skel)\n" +
                    "    ad = ui.get_editor_property('anim_sequence_import_data')\n" +
                    "    setp(ad, 'animation_length', unreal.FBXAnimationLengthImportType.FBXALIT_EXPORTED_TIME)\n" +
                    "    setp(ad, 'import_meshes_in_bone_hierarchy', True)\n" +
                    "    setp(ad, 'use_default_sample_rate', True)\n" +
                    "    setp(ad, 'import_custom_attribute', False)\n" +
                    "    setp(ad, 'import_bone_tracks', True)\n" +
                    "    setp(ad, 'delete_existing_morph_target_curves', False)\n" +
                    "    setp(ad, 'do_not_import_curve_with_zero', False)\n" +
                    "    setp(ad, 'preserve_local_transform', False)\n" +
                    "    setp(ad, 'import_uniform_scale', 1.0)\n" +
                    "    setp(ad, 'convert_scene', True)\n" +
                    "    t = unreal.AssetImportTask()\n" +
                    "    setp(t, 'filename', src)\n" +
                    "    setp(t, 'destination_path', dest)\n" +
                    "    setp(t, 'destination_name', name)\n" +
                    "    setp(t, 'replace_existing', True)\n" +
                    "    setp(t, 'automated', True)\n" +
                    "    setp(t, 'save', True)\n" +
                    "    setp(t, 'options', ui)\n" +
                    "    # Unreal 5 récent : l'importation FBX peut passer par Interchange, qui ignore ces réglages. On le coupe le temps\n" +
                    "    # de l'importation, puis on remet la valeur d'avant\n" +
                    "    cv = 'Interchange.FeatureFlags.Import.FBX'\n" +
                    "    inter = False\n" +
                    "    try:\n" +
                    "        inter = unreal.SystemLibrary.get_console_variable_bool_value(cv)\n" +
                    "    except Exception:\n" +
                    "        inter = False\n" +
                    "    if inter:\n" +
                    "        unreal.SystemLibrary.execute_console_command(None, cv + ' 0')\n" +
                    "    try:\n" +
                    "        unreal.AssetToolsHelpers.get_asset_tools().import_asset_tasks([t])\n" +
                    "    finally:\n" +
                    "        if inter:\n" +
                    "            unreal.SystemLibrary.execute_console_command(None, cv + ' 1')\n" +
                    "    anims = []\n" +
                    "    paths = []\n" +
                    "    try:\n" +
                    "        paths = [str(p) for p in t.get_editor_property('imported_object_paths')]\n" +
                    "    except Exception:\n" +
                    "        paths = []\n" +
                    "    if not paths:\n" +
                    "        paths = [pkg + '.' + name]\n" +
                    "    for p in paths:\n" +
                    "        o = unreal.load_asset(p)\n" +
                    "        if o is not None and isinstance(o, unreal.AnimSequence):\n" +
                    "            anims.append(o)\n" +
                    "    if not anims:\n" +
                    "        r['code'] = 'import'\n" +
                    "        return r\n" +
                    "    for a in anims:\n" +
                    "        if P.get('root'):\n" +
                    "            setp(a, 'enable_root_motion', True)\n" +
                    "            save(a)\n" +
                    "        r['paths'].append(a.get_path_name())\n" +
                    "    if P.get('target'):\n" +
                    "        r.update(retarget(anims))\n" +
                    "    r['ok'] = True\n" +
                    "    return r\n",
                    parametres));
            }
            // Every file shares one connection; parFichier receives the file index with each
            // result.
            return await Executer(ed, commandes, parFichier);
        }

        /// <summary>
        /// Chaque fichier va dans son propre dossier, sans squelette imposé, une commande par fichier sur une
        /// seule connexion.
        /// </summary>
        public async Task<List<ResultatUnreal>> EnvoyerFichiers(EditeurUnreal ed, IList<string> fichiers, IList<string> dossiers, Action<int, ResultatUnreal> parFichier)
        {
            // Files and folders are paired by index, so dossiers needs at least as many entries as
            // fichiers.
            List<string> commandes = new List<string>();
            for (int i = 0; i < fichiers.Count; i++)
            {
                // With no options set on the task, the editor picks the importer by file type. An
                // existing package is replaced only when its import data names a file with the
                // same base name; if the old asset cannot be loaded or has no import data, the
                // result is "exists". The package itself serves as the fallback path only when it
                // exists after the import.
                commandes.Add(Commande(
                    "def main():\n" +
                    "    r = {'ok': False, 'paths': []}\n" +
                    "    src = P['file']\n" +
                    "    dest = P['folder']\n" +
                    "    name = P['asset']\n" +
                    "    pkg = dest + '/' + name\n" +
                    "    if exists(pkg):\n" +
                    "        old = unreal.load_asset(pkg + '.' + name)\n" +
                    "        same = False\n" +
                    "        try:\n" +
                    "            files = old.get_editor_property('asset_import_data').extract_filenames()\n" +
                    "            same = any(os.path.basename(f).lower() == os.path.basename(src).lower() for f in files)\n" +
                    "        except Exception:\n" +
                    "            same = False\n" +
                    "        if not same:\n" +
                    "            r['code'] = 'exists'\n" +
                    "            return r\n" +
                    "    t = unreal.AssetImportTask()\n" +
                    "    setp(t, 'filename', src)\n" +
                    "    setp(t, 'destination_path', dest)\n" +
                    "    setp(t, 'destination_name', name)\n" +
                    "    setp(t, 'replace_existing', True)\n" +
                    "    setp(t, 'automated', True)\n" +
                    "    setp(t, 'save', True)\n" +
                    "    unreal.AssetToolsHelpers.get_asset_tools().import_asset_tasks([t])\n" +
                    "    paths = []\n" +
                    "    try:\n" +
                    "        paths = [str(p) for p in t.get_editor_property('imported_object_paths')]\n" +
                    "    except Exception:\n" +
                    "        paths = []\n" +
                    "    if not paths and exists(pkg):\n" +
                    "        paths = [pkg + '.' + name]\n" +
                    "    if not paths:\n" +
                    "        r['code'] = 'import'\n" +
                    "        return r\n" +
                    "    r['ok'] = True\n" +
                    "    r['paths'] = paths\n" +
                    "    return r\n",
                    new JObject
                    {
                        ["file"] = fichiers[i],
                        ["asset"] = NomAsset(fichiers[i]),
                        ["folder"] = dossiers[i]
                    }));
            }
            return await Executer(ed, commandes, parFichier);
        }

        /// <summary>
        /// True as soon as any of the listed process names has a running process; an error while
        /// checking one name is ignored and the next name is tried, and every Process object
        /// returned is disposed.
        /// </summary>
        public static bool EditeurOuvert()
        {
            foreach (string n in Editeurs)
            {
                Process[] ps = null;
                try
                {
                    ps = Process.GetProcessesByName(n);
                    if (ps.Length > 0) return true;
                }
                catch { }
                finally
                {
                    if (ps != null) foreach (Process p in ps) p.Dispose();
                }
            }
            return false;
        }

        /// <summary>Vrai si le .ini du projet a déjà la commande à distance allumée.</summary>
        public static bool Autorise(string uproject)
        {
            // The ini is Config/DefaultEngine.ini next to the .uproject. A missing file, a read
            // error or a key not set to True all give false, since IniAvecPython returns null only
            // when the key is already True.
            try
            {
                string ini = Path.Combine(Path.GetDirectoryName(uproject), "Config", "DefaultEngine.ini");
                Encoding enc;
                return File.Exists(ini) && IniAvecPython(LireTexte(ini, out enc)) == null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Tous les éditeurs Unreal qui tournent sur cette machine et le projet qu'on leur a ouvert.
        /// On passe par les processus du système: le projet se lit sur la ligne de commande de l'éditeur.
        /// </summary>
        public static List<ProjetOuvert> ProjetsOuverts()
        {
            // A failed WMI query is swallowed and gives an empty list.
            List<ProjetOuvert> trouves = new List<ProjetOuvert>();
            try
            {
                // Only the UnrealEditor.exe and UE4Editor.exe image names are queried, which is
                // fewer than the names EditeurOuvert checks.
                using (ManagementObjectSearcher cherche = new ManagementObjectSearcher(
                    "SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process " +
                    "WHERE Name = 'UnrealEditor.exe' OR Name = 'UE4Editor.exe'"))
                using (ManagementObjectCollection processus = cherche.Get())
                {
                    foreach (ManagementBaseObject p in processus)
                    {
                        string args = p["CommandLine"] as string;
                        string exe = p["ExecutablePath"] as string;
                        if (args == null || exe == null) continue;
                        // Takes the first .uproject on the command line: a quoted path (group 1)
                        // when one comes first, otherwise an unquoted token (group 2).
                        Match m = Regex.Match(args, "\"([^\"]+\\.uproject)\"|(\\S+\\.uproject)", RegexOptions.IgnoreCase);
                        if (!m.Success) continue;
                        // Forward slashes become backslashes, and processes whose project file
                        // does not exist are skipped.
                        string uproject = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Replace('/', '\\');
                        if (!File.Exists(uproject)) continue;
                        trouves.Add(new ProjetOuvert
                        {
                            pid = Convert.ToInt32(p["ProcessId"]),
                            exe = exe,
                            uproject = uproject
                        });
                    }
                }
            }
            catch { }
            return trouves;
        }

        // ---------------------------------------------------------------- les fichiers du projet

        /// <summary>
        /// Met le projet en état: Python Script Plugin allumé dans le .uproject, commande à distance dans le
        /// .ini du projet. Chacun des deux n'est fait que s'il ne l'est pas déjà, et chacun est copié d'abord.
        /// 'editorOpen' si un éditeur est ouvert.
        /// </summary>
        public static string Preparer(string uproject, Etat etat, bool editeurFerme = false)
        {
            // Return values: "editorOpen", "unreadable", "already", "failed" or "ok". editeurFerme
            // lets the caller skip the process check.
            if (!editeurFerme && EditeurOuvert()) return "editorOpen";
            string ini = Path.Combine(Path.GetDirectoryName(uproject), "Config", "DefaultEngine.ini");

            // --- le .uproject
            JObject o;
            Encoding encProj;
            try { o = JObject.Parse(LireTexte(uproject, out encProj)); }
            catch { return "unreadable"; }
            JArray plugins = o["Plugins"] as JArray;
            // A Plugins value that is not an array is treated as unreadable rather than
            // overwritten.
            if (o["Plugins"] != null && plugins == null) return "unreadable";
            // The plugin entry is matched by name, ignoring case, and only counts as enabled when
            // Enabled is a boolean true.
            JObject python = plugins == null ? null : plugins.OfType<JObject>().FirstOrDefault(p => string.Equals((string)p["Name"], "PythonScriptPlugin", StringComparison.OrdinalIgnoreCase));
            bool pythonAllume = python != null && python["Enabled"] != null && python["Enabled"].Type == JTokenType.Boolean && (bool)python["Enabled"];

            // --- le .ini, lu en gardant son encodage
            string iniAvant = null;
            // Default for a DefaultEngine.ini that does not exist yet: UTF-8 without a BOM. An
            // existing file keeps the encoding detected by LireTexte.
            Encoding encIni = new UTF8Encoding(false);
            bool iniExiste = File.Exists(ini);
            try
            {
                if (iniExiste) iniAvant = LireTexte(ini, out encIni);
            }
            catch { return "unreadable"; }
            // Null means the key is already True, so the ini needs no change.
            string iniApres = IniAvecPython(iniAvant ?? "");

            if (pythonAllume && iniApres == null) return "already";
            // Shared by both backups and the record, so Annuler can tell which backups go
            // together.
            string horodatage = DateTime.Now.ToString("yyyy-MM-dd-HHmmss");

            PreparationUnreal prep = new PreparationUnreal { uproject = uproject, ini = ini, date = horodatage };
            try
            {
                // les copies sont faites avant toute écriture
                if (!pythonAllume)
                {
                    // A backup is made only of a file that is about to change, and without
                    // overwriting any existing backup.
                    prep.uprojectBak = uproject + "." + horodatage + ".bak";
                    File.Copy(uproject, prep.uprojectBak, false);
                }
                if (iniApres != null)
                {
                    if (iniExiste)
                    {
                        prep.iniBak = ini + "." + horodatage + ".bak";
                        File.Copy(ini, prep.iniBak, false);
                    }
                    else prep.iniCree = true;
                }
                if (etat.uePreparations == null)
                {
                    etat.uePreparations = new List<PreparationUnreal>();
                }
                // The record is saved before any file is written, so if writing fails the backups
                // are still listed for Annuler.
                etat.uePreparations.Add(prep);
                etat.Enregistrer();

                // --- l'écriture
                if (!pythonAllume)
                {
                    // An existing entry is switched on in place; otherwise an entry is appended,
                    // and a Plugins array is created first if there was none.
                    if (python != null)
                    {
                        python["Enabled"] = true;
                    }
                    else
                    {
                        if (plugins == null)
                        {
                            plugins = new JArray();
                            o["Plugins"] = plugins;
                        }
                        plugins.Add(new JObject { ["Name"] = "PythonScriptPlugin", ["Enabled"] = true });
                    }
                    // Rewritten with tab indentation and in the encoding the file was read with,
                    // so the BOM state is kept.
                    EcrireTexte(uproject, AvecTabulations(o), encProj);
                }
                if (iniApres != null)
                {
                    // The Config folder may not exist yet in a project that has never had a
                    // DefaultEngine.ini.
                    Directory.CreateDirectory(Path.GetDirectoryName(ini));
                    EcrireTexte(ini, iniApres, encIni);
                }
            }
            catch { return "failed"; }
            return "ok";
        }

        /// <summary>
        /// On remet la dernière préparation de ce projet dans l'état où elle l'avait trouvé.
        /// </summary>
        public static string Annuler(string uproject, Etat etat)
        {
            // Returns "editorOpen", "none", "failed" or "ok".
            if (EditeurOuvert()) return "editorOpen";   // l'éditeur pourrait réécrire les fichiers sous nous
            // Uses the most recent preparation for this project path, compared without regard to
            // case; earlier ones stay for later calls.
            PreparationUnreal prep = (etat.uePreparations ?? new List<PreparationUnreal>()).LastOrDefault(p =>
                string.Equals(p.uproject, uproject, StringComparison.OrdinalIgnoreCase));
            if (prep == null) return "none";
            string date = DateTime.Now.ToString("yyyy-MM-dd-HHmmss");
            try
            {
                if (prep.uprojectBak != null && File.Exists(prep.uprojectBak))
                {
                    // on garde aussi celui qui est là avant de le remplacer
                    if (File.Exists(uproject)) File.Copy(uproject, uproject + "." + date + ".avant-annulation.bak", false);
                    File.Copy(prep.uprojectBak, uproject, true);
                }
                if (prep.iniBak != null && File.Exists(prep.iniBak))
                {
                    if (File.Exists(prep.ini)) File.Copy(prep.ini, prep.ini + "." + date + ".avant-annulation.bak", false);
                    File.Copy(prep.iniBak, prep.ini, true);
                }
                else if (prep.iniCree && File.Exists(prep.ini))
                {
                    File.Move(prep.ini, prep.ini + "." + date + ".avant-annulation.bak");
                }
            }
            catch { return "failed"; }
            // The record is removed only when every step succeeded, so a failed undo can be tried
            // again.
            etat.uePreparations.Remove(prep);
            etat.Enregistrer();
            return "ok";
        }

        /// <summary>
        /// Returns null when the section already sets the key to True, and otherwise the full new
        /// text. Lines are rejoined with one line ending, so mixed CRLF and LF endings come out
        /// uniform.
        /// </summary>
        private static string IniAvecPython(string texte)
        {
            // CRLF if the text has any, otherwise LF if it has any, otherwise CRLF for one-line or
            // empty text.
            string finLigne = texte.Contains("\r\n") ? "\r\n" : (texte.Contains("\n") ? "\n" : "\r\n");
            List<string> l = texte.Length == 0 ? new List<string>() : Regex.Split(texte, "\r\n|\n").ToList();

            int debut = l.FindIndex(x => string.Equals(x.Trim(), SectionPython, StringComparison.OrdinalIgnoreCase));
            if (debut >= 0)
            {
                // The section ends at the next line whose first non-blank character is "[", or at
                // the end of the file.
                int finSection = l.FindIndex(debut + 1, x => x.TrimStart().StartsWith("["));
                if (finSection < 0) finSection = l.Count;
                for (int i = debut + 1; i < finSection; i++)
                {
                    // Only the first line with this key in the section counts; its value is the
                    // run of characters up to the first whitespace, and anything other than True,
                    // such as False or an empty value, is replaced with True.
                    Match m = Regex.Match(l[i], "^\\s*" + ClePython + "\\s*=\\s*(\\S*)", RegexOptions.IgnoreCase);
                    if (!m.Success) continue;
                    if (string.Equals(m.Groups[1].Value, "True", StringComparison.OrdinalIgnoreCase)) return null;
                    l[i] = ClePython + "=True";
                    return string.Join(finLigne, l);
                }
                // The key is missing from an existing section, so it goes right after the header.
                l.Insert(debut + 1, ClePython + "=True");
                return string.Join(finLigne, l);
            }
            // No such section: it is appended at the end after a blank line. "A=1" with no newline
            // gives "A=1", CRLF, CRLF, the header, CRLF, "bRemoteExecution=True", CRLF; empty text
            // gives only the header and key lines.
            string avant = texte.Length == 0 || texte.EndsWith("\n") ? texte : texte + finLigne;
            return avant + (texte.Length == 0 ? "" : finLigne) + SectionPython + finLigne + ClePython + "=True" + finLigne;
        }

        /// <summary>
        /// Indented JSON with one tab per level, the layout used when the .uproject is written
        /// back.
        /// </summary>
        private static string AvecTabulations(JObject o)
        {
            StringWriter sw = new StringWriter();
            using (JsonTextWriter w = new JsonTextWriter(sw) { Formatting = Formatting.Indented, Indentation = 1, IndentChar = '\t' })
                o.WriteTo(w);
            return sw.ToString();
        }

        /// <summary>
        /// Encoding detection follows any byte order mark, with BOM-less UTF-8 as the default. For
        /// UTF-8 the returned encoding writes a BOM only if the file started with one, so
        /// EcrireTexte keeps that state.
        /// </summary>
        private static string LireTexte(string f, out Encoding enc)
        {
            using (StreamReader r = new StreamReader(f, new UTF8Encoding(false), true))
            {
                string t = r.ReadToEnd();
                enc = r.CurrentEncoding;
                if (enc is UTF8Encoding) enc = new UTF8Encoding(HasBom(f));
                return t;
            }
        }

        /// <summary>
        /// True only if the first three bytes are EF BB BF; a read error gives false.
        /// </summary>
        private static bool HasBom(string f)
        {
            try
            {
                using (FileStream s = File.OpenRead(f))
                {
                    byte[] b = new byte[3];
                    return s.Read(b, 0, 3) == 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The text is written to a sibling temp file first, then swapped in with File.Replace, or
        /// moved into place when there is no file yet. A failure while writing leaves the temp file
        /// behind instead of a partly written target.
        /// </summary>
        private static void EcrireTexte(string f, string texte, Encoding enc)
        {
            string tmp = f + ".galrotor-tmp";
            File.WriteAllText(tmp, texte, enc);
            if (File.Exists(f)) File.Replace(tmp, f, null);
            else File.Move(tmp, f);
        }
    }
}
