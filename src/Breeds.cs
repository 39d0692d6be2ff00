using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Leash;

// Breeds
// You name a breed by pressing the breed key while looking at one
// of yours. The name belongs to the whole world: the server keeps it
// in a file in the world's folder and in memory, and sends the list
// to clients that ask for it.
internal static class Breeds
{
    // One name taken: the name, who named it and by whose name.
    // Only the namer or an admin may change or remove it.
    private sealed class Entry
    {
        public string Name;
        /// <summary>
        /// The namer's socket host name, which is what ownership is checked against. It is kept
        /// only on the server and never sent, so on clients it stays null.
        /// </summary>
        public string By;
        public string ByName;
    }

    /// <summary>
    /// Breed key to its entry. The server fills it from the world's file; a client replaces it
    /// whole with each list the server sends.
    /// </summary>
    private static readonly Dictionary<string, Entry> register = new();

    private const string RpcAsk = "WelvotraLeash_BreedsAsk";
    private const string RpcName = "WelvotraLeash_BreedName";
    private const string RpcList = "WelvotraLeash_Breeds";
    private const string RpcReply = "WelvotraLeash_BreedReply";
    private const int MaxName = 32;
    /// <summary>
    /// Once true, Tick stops asking. The server sets it after loading, so it never asks itself.
    /// </summary>
    private static bool got;
    private static float askAt;

    // The breed key from the link's own saved traits: the adult's
    // kind - a child counts as its group's - and the stepped shares.
    internal static string Profile(Link link)
    {
        // Null means the link has no breed, either because its view is invalid or its traits are
        // not set yet. Every caller treats null as "nothing to show or name".
        if (link == null || link.nview == null || !link.nview.IsValid()
            || !link.nview.GetZDO().GetBool(Traits.KSet, false))
        {
            return null;
        }
        string prefab = Utils.GetPrefabName(link.gameObject);
        LeashMath.Traits t = Traits.Read(link.nview.GetZDO());
        // A child is keyed by its adult kind, so young and grown share one breed name. Traits are
        // grouped by BreedStep, so close values share a key.
        return LeashMath.BreedKey(Herds.AdultOf(prefab) ?? prefab,
            t.Coat, t.Power, t.Size, t.Speed,
            Plugin.BreedStep.Value);
    }

    internal static string NameOf(Link link)
    {
        if (!On)
        {
            return null;
        }
        string profile = Profile(link);
        return profile != null && register.TryGetValue(profile, out Entry entry)
            ? entry.Name : null;
    }

    private static bool On => Plugin.On(Plugin.BreedsOn) && Plugin.On(Plugin.TraitsOn);

    // The server loads the world's file here and answers the
    // clients' requests with its list.
    internal static void Register()
    {
        // Each session starts empty, and a client asks again.
        register.Clear();
        got = false;
        askAt = 0f;
        if (ZRoutedRpc.instance == null)
        {
            return;
        }
        // Registered on every peer, but Send answers only on the server.
        ZRoutedRpc.instance.Register(RpcAsk, (long sender) =>
        {
            Send(sender);
        });
        ZRoutedRpc.instance.Register<string, string>(RpcName, Named);
        ZRoutedRpc.instance.Register<ZPackage>(RpcList, Got);
        ZRoutedRpc.instance.Register<int, string>(RpcReply, Replied);
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            Load();
            got = true;
        }
    }

    // A client asks for the world's breeds until it has them.
    internal static void Tick()
    {
        if (got || !On
            || ZRoutedRpc.instance == null
            || ZNet.instance == null
            || ZNet.instance.IsServer()
            || Time.time < askAt)
        {
            return;
        }
        // Asks at most every 10 seconds and keeps asking until a list arrives.
        askAt = Time.time + 10f;
        ZRoutedRpc.instance.InvokeRoutedRPC(RpcAsk);
    }

    private static void Send(long peer)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }
        ZPackage pkg = new();
        // Wire format: count, then key, name and namer's name for each entry. Got reads in this
        // exact order.
        pkg.Write(register.Count);
        foreach (KeyValuePair<string, Entry> entry in register)
        {
            pkg.Write(entry.Key);
            pkg.Write(entry.Value.Name);
            pkg.Write(entry.Value.ByName ?? "");
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcList, pkg);
    }

    private static void Got(long sender, ZPackage pkg)
    {
        // The server keeps its own register, which holds By; the wire form lacks By, so
        // overwriting from it would lose every owner.
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            return;
        }
        // The list is replaced whole, so names cleared on the server vanish here too.
        register.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            register[key] = new Entry
            {
                Name = pkg.ReadString(),
                ByName = pkg.ReadString()
            };
        }
        got = true;
    }

    private static void Named(long sender, string profile, string name)
    {
        // Only the server decides. A request without a peer is the
        // host's own and counts as an admin's. A key with control characters would break the
        // file's lines and tabs, so it is refused.
        if (ZNet.instance == null || !ZNet.instance.IsServer()
            || string.IsNullOrEmpty(profile) || profile.Any(char.IsControl))
        {
            return;
        }
        ZNetPeer peer = ZNet.instance.GetPeer(sender);
        // The host's own request has no peer and is recorded as "host".
        string who = peer != null ? peer.m_socket.GetHostName() : "host";
        // The host's own name is the local player's.
        string whoName = peer != null ? peer.m_playerName
            : (Player.m_localPlayer?.GetPlayerName() ?? "host");
        bool admin = peer == null || ZNet.instance.IsAdmin(who);
        // Cleaned here as well as in SetText, so the stored name keeps Clean's rules whatever the
        // sender did.
        name = Clean(name);
        register.TryGetValue(profile, out Entry have);
        // A stranger can neither rename nor clear; the reply names who holds it. An entry loaded
        // with an empty By matches no peer, so only an admin can change it.
        if (have != null && have.By != who && !admin)
        {
            Reply(sender, (int)Note.TakenBy, have.ByName);
            return;
        }
        // An empty name clears. Clearing an unnamed breed does nothing: no reply, save or
        // broadcast.
        if (name.Length == 0)
        {
            if (have == null)
            {
                return;
            }
            register.Remove(profile);
            Reply(sender, (int)Note.Cleared, have.Name);
        }
        else
        {
            // Names are unique across breeds, ignoring case. The breed's own key is excluded, so
            // recasing its own name is allowed.
            if (register.FirstOrDefault(p => p.Key != profile
                && string.Equals(p.Value.Name, name,
                    System.StringComparison.OrdinalIgnoreCase)).Value != null)
            {
                Reply(sender, (int)Note.NameUsed, name);
                return;
            }
            // An admin's rename keeps the first namer as owner.
            register[profile] = new Entry
            {
                Name = name,
                By = have?.By ?? who,
                ByName = have?.ByName ?? whoName
            };
            Reply(sender, (int)Note.Named, name);
        }
        // Every change rewrites the file and sends the full list to all.
        Save();
        Send(ZRoutedRpc.Everybody);
    }

    // What the server tells the asker, shown in the middle of their
    // screen. The name travels as the message's own parameter, so
    // the text is made on the player's side; an unknown code shows
    // nothing.
    private enum Note
    {
        /// <summary>
        /// Codes travel as ints, so keep these values stable; 0 matches none of them.
        /// </summary>
        Named = 1,
        TakenBy,
        NameUsed,
        Cleared
    }

    private static void Reply(long peer, int code, string text)
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcReply,
            code, text ?? "");
    }

    private static void Replied(long sender, int code, string text)
    {
        string message = code switch
        {
            (int)Note.Named => Plugin.T(
                "Порода названа: «" + text + "»",
                "Breed named: \"" + text + "\""),
            (int)Note.TakenBy => Plugin.T(
                "Эту породу уже назвал " + text + ": переименовать может он или админ",
                text + " named this breed: only they or an admin may rename it"),
            (int)Note.NameUsed => Plugin.T(
                "Имя «" + text + "» уже у другой породы",
                "\"" + text + "\" is already another breed's name"),
            (int)Note.Cleared => Plugin.T(
                "Название породы «" + text + "» снято",
                "The breed name \"" + text + "\" is cleared"),
            _ => null
        };
        if (message != null)
        {
            Player.m_localPlayer?.Message(
                MessageHud.MessageType.Center, message);
        }
    }

    internal static string Clean(string name)
    {
        if (name == null)
        {
            return "";
        }
        // Dropping control characters keeps a name on one file line and out of the tab separators.
        // Dropping angle brackets stops it forming rich-text tags inside Hover's color markup.
        string clean = new string(name.Where(ch =>
            !char.IsControl(ch) && ch != '<' && ch != '>' && ch != '\t').ToArray()).Trim();
        // Trimmed again after the cut, since it can end on a space. A 40-character name keeps its
        // first 32, minus any trailing spaces.
        return clean.Length <= MaxName ? clean : clean.Substring(0, MaxName).Trim();
    }

    private static string FilePath()
    {
        World world = ZNet.World;
        // No world name means no file, so Load and Save do nothing and names live in memory only.
        return world == null || string.IsNullOrEmpty(world.m_worldName)
            ? null
            : SaveSystem.GetWorldsSaveRootPath(FileHelpers.FileSource.Legacy)
                + "/" + world.m_worldName + ".leash_breeds.txt";
    }

    private static void Load()
    {
        register.Clear();
        try
        {
            string path = FilePath();
            if (path == null || !File.Exists(path))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                // One entry per line: key, name, By, ByName, split by tabs. Lines without a key or
                // name are skipped; a missing namer loads as "". A repeated key keeps its last
                // line.
                string[] f = line.Split('\t');
                if (f.Length >= 2 && f[0].Length > 0 && f[1].Length > 0)
                {
                    register[f[0]] = new Entry
                    {
                        Name = f[1],
                        By = f.Length > 2 ? f[2] : "",
                        ByName = f.Length > 3 ? f[3] : ""
                    };
                }
            }
            Plugin.Log($"breeds: {register.Count} named in this world");
        }
        catch (System.Exception e)
        {
            Plugin.Warn("breeds load: " + e.Message);
        }
    }

    private static void Save()
    {
        try
        {
            string path = FilePath();
            if (path == null)
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path,
                register.Select(p => p.Key + "\t" + p.Value.Name
                    + "\t" + p.Value.By + "\t" + p.Value.ByName));
        }
        catch (System.Exception e)
        {
            Plugin.Warn("breeds save: " + e.Message);
        }
    }

    // The naming prompt for the link's breed. The name itself goes
    // to the server, which shares it with everyone.
    internal static bool Key(Player player, Link link)
    {
        // Acts only on the key's press, and only when a key is bound. True means the prompt
        // opened.
        if (!On
            || link == null
            || Plugin.BreedKey.Value == KeyCode.None
            || !ZInput.GetKeyDown(Plugin.BreedKey.Value, false)
            || TextInput.instance == null)
        {
            return false;
        }
        string profile = Profile(link);
        if (profile == null)
        {
            return false;
        }
        // The prompt starts with the current name; submitting it empty clears it.
        TextInput.instance.RequestText(
            new Naming(profile, NameOf(link)),
            Plugin.T("Название породы (пусто — снять)", "Breed name (empty clears it)"),
            MaxName);
        return true;
    }

    // The hovering line: the breed's name, or the offer to name it.
    internal static string Hover(Link link)
    {
        if (!On || Profile(link) == null)
        {
            return "";
        }
        string named = NameOf(link);
        if (named != null)
        {
            return "\n<color=#8BD16A>" + Plugin.T("Порода: ", "Breed: ") + named + "</color>";
        }
        return Plugin.BreedKey.Value == KeyCode.None
            ? ""
            : "\n<color=#9AA4AE>" + Plugin.Hint(Plugin.BreedKey.Value.ToString())
                + Plugin.T(" назвать породу", " name this breed") + "</color>";
    }

    private sealed class Naming : TextReceiver
    {
        /// <summary>
        /// The profile is fixed when the prompt opens, so the answer names that breed even if the
        /// creature changes meanwhile.
        /// </summary>
        private readonly string profile, current;

        internal Naming(string profile, string current)
        {
            this.profile = profile;
            this.current = current;
        }

        public string GetText()
        {
            return current ?? "";
        }

        public void SetText(string text)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcName, profile, Clean(text));
        }
    }
}
