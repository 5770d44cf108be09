// Stand-in for the game's executable: loads each [BepInPlugin] class from the DLLs of the plugin
// folder (as BepInEx does from BepInEx/plugins), loads the world, runs about 50 frames a second,
// and reads typed actions from standard input (see Help below).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    private const string Help = "Actions: state, hit N, wait S, walk X Z, build, use, pick N, blank, close, esc, quit";
    private static readonly ConcurrentQueue<string> Typed = new ConcurrentQueue<string>();
    private static GameObject _manager;
    private static float _busyUntil;
    private static bool _quit;

    private static int Main(string[] args)
    {
        string pluginFolder = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "plugins"));
        AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
        {
            string path = Path.Combine(pluginFolder, new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        };
        LoadPlugins(pluginFolder);
        World.Load();
        World.Console(Help);
        Thread reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) Typed.Enqueue(line);
            Typed.Enqueue("quit");
        }) { IsBackground = true };
        reader.Start();

        while (!_quit)
        {
            if (Time.time >= _busyUntil && Typed.TryDequeue(out string line)) Act(line.Trim());
            Frame();
            Thread.Sleep(20);
        }
        UnityEngine.Object.Destroy(_manager);
        World.Save();
        World.Console("Quit.");
        return 0;
    }

    private static void LoadPlugins(string folder)
    {
        _manager = new GameObject("BepInEx_Manager");
        if (!Directory.Exists(folder)) return;
        // Only DLLs directly in this folder are scanned. BepInEx also searches the plugin folder's
        // subfolders.
        foreach (string dll in Directory.GetFiles(folder, "*.dll"))
        {
            Type[] types;
            try
            {
                types = Assembly.LoadFrom(dll).GetTypes();
            }
            catch (Exception)
            {
                continue;
            }
            // Plugins are added in file and type order, and their dependency and process
            // attributes are ignored. BepInEx's chainloader sorts plugins by their declared
            // dependencies and skips those whose hard dependencies are missing.
            foreach (Type type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttributes(typeof(BepInPlugin), false).Length > 0))
            {
                World.Console("Loading plugin " + type.FullName + " from " + Path.GetFileName(dll));
                Guard(() => _manager.AddComponent(type));
            }
        }
    }

    /// <summary>Start before an object's first Update, then Update, for each live behaviour.</summary>
    private static void Frame()
    {
        List<Behaviour> live = UnityEngine.Object.Live.OfType<Behaviour>()
            .Where(b => b.enabled && !b.gameObject.isAsset && !b.gameObject.InAsset() && b.gameObject.activeInHierarchy).ToList();
        // Each behaviour gets Start and then Update before the next behaviour runs. Unity runs all
        // of a frame's pending Start calls before any Update in that frame.
        foreach (Behaviour b in live)
        {
            if (b.destroyed || !b.gameObject.activeInHierarchy) continue;
            if (!b.started)
            {
                b.started = true;
                Guard(() => b.Send("Start"));
            }
            Guard(() => b.Send("Update"));
        }
        Input.PressedThisFrame.Clear();
    }

    private static void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Error  :Unity] " + (ex is TargetInvocationException ? ex.InnerException : ex));
        }
    }

    // ---------------- Typed actions ----------------

    private static void Act(string line)
    {
        string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        Player player = Player.m_localPlayer;
        switch (words[0])
        {
            case "state":
                State(player);
                break;
            case "hit" when words.Length == 2 && float.TryParse(words[1], out float damage):
                player.Damage(new HitData { m_damage = new DamageTypes { m_damage = damage }, m_point = player.GetCenterPoint() });
                World.Console($"Hit for {damage}: health {player.GetHealth():F0}/{player.GetMaxHealth():F0}.");
                break;
            case "wait" when words.Length == 2 && float.TryParse(words[1], out float seconds):
                _busyUntil = Time.time + seconds;
                break;
            case "walk" when words.Length == 3 && float.TryParse(words[1], out float x) && float.TryParse(words[2], out float z):
                if (!CanAct(player, "walk")) break;
                player.transform.position = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);
                World.Console("Walked to " + player.transform.position + ".");
                break;
            case "build":
                if (CanAct(player, "build")) Build(player);
                break;
            case "use":
                if (CanAct(player, "use")) Use(player);
                break;
            case "pick" when words.Length == 2 && int.TryParse(words[1], out int row):
                ClickPicker(row);
                break;
            case "blank":
            case "close":
                ClickPicker(words[0] == "blank" ? "Blank" : "Close");
                break;
            case "esc":
                Input.PressedThisFrame.Add(KeyCode.Escape);
                break;
            case "quit":
                _quit = true;
                break;
            default:
                World.Console("Unknown action '" + line + "'. " + Help);
                break;
        }
    }

    /// <summary>Acting goes through the input checks that the game makes.</summary>
    private static bool CanAct(Player player, string action)
    {
        if (player.TakeInput() && player.GetComponent<PlayerController>().TakeInput()) return true;
        World.Console("Input is blocked; '" + action + "' ignored.");
        return false;
    }

    private static void Build(Player player)
    {
        player.UpdateKnownRecipesList();
        Piece piece = player.AvailablePieces.FirstOrDefault(p => p.m_name == "VT Portrait");
        if (piece == null)
        {
            World.Console("The hammer has no 'VT Portrait' piece to build.");
            return;
        }
        if (!player.HaveRequirements(piece))
        {
            World.Console("Not enough materials for " + piece.m_name + ".");
            return;
        }
        player.SelectPiece(piece);
        Vector3 pos = player.transform.position + player.transform.forward * 2f;
        pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 1f;
        Guard(() => player.PlacePiece(piece, pos, player.transform.rotation));
        player.ClearPlacementGhost();
    }

    private static void Use(Player player)
    {
        Component target = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(b => b is Interactable)
            .OrderBy(b => Vector3.Distance(b.transform.position, player.transform.position)).FirstOrDefault();
        if (target == null || Vector3.Distance(target.transform.position, player.transform.position) > 5f)
        {
            World.Console("Nothing to use here.");
            return;
        }
        World.Console("Using " + ((Hoverable)target).GetHoverName() + ".");
        ((Interactable)target).Interact(player, false, false);
    }

    private static IEnumerable<GameObject> PickerRows() =>
        UnityEngine.Object.FindObjectsOfType<ScrollRect>().SelectMany(s => s.content.Children.Select(c => c.gameObject));

    private static Button PickerButton(object which)
    {
        GameObject panel = GUIManager.CustomGUIFront.transform.Children.Select(c => c.gameObject).FirstOrDefault(g => g.activeSelf);
        if (panel == null) return null;
        if (which is int row) return PickerRows().Skip(row - 1).FirstOrDefault()?.GetComponent<Button>();
        return panel.GetComponentsInChildren<Button>().FirstOrDefault(b => b.GetComponentInChildren<Text>()?.text == (string)which);
    }

    private static void ClickPicker(object which)
    {
        Button button = PickerButton(which);
        if (button == null)
        {
            World.Console("The picker has no '" + which + "' to click.");
            return;
        }
        button.onClick.Invoke();
    }

    private static void State(Player player)
    {
        Say($"health {player.GetHealth():F0}/{player.GetMaxHealth():F0}, position {player.transform.position}");
        Say("inventory: " + string.Join(", ", player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + " x" + i.m_stack + (i.m_equipped ? " (equipped)" : ""))));
        Say("effects: " + Effects(player) + "; " + World.OtherPlayer.m_name + ": " + Effects(World.OtherPlayer));
        Say("weather: " + EnvMan.instance.GetCurrentEnvironmentName() + (EnvMan.instance.IsForced ? " (forced)" : ""));
        Say("creatures: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<Character>().Where(c => !c.IsPlayer())
            .Select(c => $"{c.m_name} (level {c.GetLevel()}, health {c.GetHealth():F0}/{c.GetMaxHealth():F0})")));
        Say("on the ground: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<ItemDrop>().Select(d => $"{d.m_itemData.m_shared.m_name} x{d.m_itemData.m_stack} at {d.transform.position}")));
        RandomEvent active = RandEventSystem.instance.GetActiveEvent();
        Say("event: " + (active == null ? "none" : $"{active.m_name} at {active.m_pos}"));
        Say("portraits: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(b => b is Hoverable && b.transform.Find("image") != null).Select(Portrait)));
        bool open = GUIManager.CustomGUIFront.transform.Children.Any(c => c.gameObject.activeSelf);
        Say("picker: " + (open ? "open, rows: " + string.Join(" | ", PickerRows().Select(r => r.GetComponentInChildren<Text>()?.text)) : "closed"));
    }

    private static string Effects(Player player) => string.Join(", ", player.GetSEMan().GetStatusEffects().Select(e => e.name).DefaultIfEmpty("none"));

    private static string Portrait(MonoBehaviour portrait)
    {
        Texture texture = portrait.transform.Find("image").GetComponent<MeshRenderer>().sharedMaterial?.mainTexture;
        ZDO zdo = portrait.GetComponent<ZNetView>()?.GetZDO();
        string viewer = zdo?.GetString("Portrait.ViewerName", "");
        return $"at {portrait.transform.position} viewer '{viewer}' picture " + (texture == null ? "none" : $"{texture.name} {texture.width}x{texture.height}");
    }

    private static void Say(string text) => Console.WriteLine("[State] " + text);
}
