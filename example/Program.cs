// The host's part, and no more: what the loader, the game and the player do around the mod. It points
// UserData at a folder, installs the crates, loads every mod as the loader does, builds a level (a
// floor) with the player wearing the Human crate, raises level-loaded, then reads one action a line
// from standard input and runs frames at 90 per second. The mod's log lines print as they come, and
// each sound the audio device plays prints a line.
// Arguments: [UserData folder] [barcode of the avatar the player spawns wearing].
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace ErenTitanShifter.Example;

/// <summary>
/// Main sets up the level once and then hands each input line to Run. Objects the host places are
/// kept in LevelObjects, so Status can report every other root object as something the mods made.
/// Sounds are printed on their own schedule: _printedSounds marks how far through Audio.Played
/// printing has reached.
/// </summary>
public static class Program
{
    private const string HumanBarcode = "MeldaNor.ErenTitanShifting.Avatar.ErenShiftable";
    private const string TitanBarcode = "MeldaNor.ErenTitanShifting.Avatar.AttackTitan";
    /// <summary>
    /// One frame at 90 per second, about 0.0111 s. For example, "wait 1" gives RoundToInt(1 /
    /// 0.0111) = 90 frames.
    /// </summary>
    private const float FrameSeconds = 1f / 90f;

    /// <summary>
    /// Printed after any command that fails to parse, so a script author sees the accepted forms.
    /// </summary>
    private const string Usage =
        "Accepted: wait <seconds> | hand <left|right> <mouth|nape|rest> | trigger <left|right> <down|up> | " +
        "hold <left|right> <name|none> | key <T|Y> | damage <amount> | ragdoll | lock <on|off> | " +
        "box <name> <x> <y> <z> <sx> <sy> <sz> [dynamic] | fusion <on|off> | menu | menu <page/.../item> [= value] | " +
        "dialog <yes|no> | level | status | crate <barcode> <avatar <height> <mass> <health>|spawnable|none> | quit";

    // Hand poses in the headset's space: at the mouth, behind the neck, down at the side.
    private static readonly Dictionary<string, Vector3> Poses = new Dictionary<string, Vector3>
    {
        ["mouth"] = new Vector3(0.02f, -0.08f, 0.11f),
        ["nape"] = new Vector3(0.15f, -0.10f, -0.22f),
        ["rest"] = new Vector3(0.25f, -0.65f, 0.10f),
    };

    /// <summary>
    /// Holds the floor, boxes, held objects and each spawned rig. Status leaves these out, so
    /// EFFECTS lists only the other roots.
    /// </summary>
    private static readonly HashSet<GameObject> LevelObjects = new HashSet<GameObject>();
    /// <summary>
    /// Index into Audio.Played of the first sound not yet printed. It is never reset, so each sound
    /// prints exactly once.
    /// </summary>
    private static int _printedSounds;

    public static int Main(string[] args)
    {
        // With the invariant culture, the "0.###" formats and Vector3 text in the output use '.'
        // on any machine locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        MelonEnvironment.UserDataDirectory = Path.GetFullPath(args.Length > 0 ? args[0] : "UserData");
        Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);

        var warehouse = new AssetWarehouse();
        warehouse.Install(new AvatarCrate(HumanBarcode, "Eren", 1.76f, 75f, 100f));
        warehouse.Install(new AvatarCrate(TitanBarcode, "Attack Titan", 5.5f, 800f, 590f));
        warehouse.Install(new SpawnableCrate("MeldaNor.ErenTitanShifting.Spawnable.ErenShiftFX", "ErenShiftFX"));
        warehouse.Install(new SpawnableCrate("MeldaNor.ErenTitanShifting.Spawnable.ErenUnshiftFX", "ErenUnshiftFX"));

        // The avatar the player spawns wearing: the Human crate unless the second argument names another.
        string worn = args.Length > 1 ? args[1] : HumanBarcode;
        // An unknown barcode is installed as a generic avatar, so the spawn can find it. It takes
        // the barcode as its title, 1.8 height, 80 mass and 100 health, in the argument order the
        // crate command uses.
        if (!warehouse.HasCrate(new Barcode(worn))) warehouse.Install(new AvatarCrate(worn, worn, 1.8f, 80f, 100f));

        // The loader loads every mod it finds beside it.
        foreach (string mod in new[] { "LabFusion.dll", "ImpactRagdoll.dll", "ErenTitanShifter.dll" }.Select(m => Path.Combine(AppContext.BaseDirectory, m)))
            if (File.Exists(mod)) Loader.Load(mod);

        // The centre is at -0.5 and the height is 1, so the floor spans y -1..0. The player
        // spawned at the origin therefore stands on its top face.
        AddBox("floor", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f), false);
        // The player is spawned before the level-loaded event, so handlers of that event already
        // find Game.Player set.
        SpawnPlayer(Vector3.zero, worn);
        Game.LoadLevel("Example Level");
        // Prints the sounds played while mods loaded and the level started, before the first
        // command is read.
        PrintSounds();

        string line;
        // The end of input ends the loop just as "quit" does.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with '#' are skipped, so scripts can carry remarks.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (line == "quit") break;
            // Only parse failures are caught. A missing word surfaces as IndexOutOfRangeException,
            // an unknown pose as KeyNotFoundException, and a bad KeyCode as ArgumentException. Any
            // other exception ends the program.
            try { Run(line); }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException || ex is KeyNotFoundException)
            {
                Console.WriteLine("Unknown or malformed command: " + line);
                Console.WriteLine(Usage);
            }
            // Runs after every command, so a sound from a command that runs no frame, such as a
            // menu press, still prints.
            PrintSounds();
        }
        Loader.Quit();
        return 0;
    }

    private static void Run(string line)
    {
        // Runs of spaces collapse, so w[0] is always the command word.
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        RigManager rig = Game.Player;
        switch (w[0])
        {
            case "wait":
                // For example, "wait 0.5" gives 0.5 / 0.0111 = 45 frames. A time under half a
                // frame, or a negative one, runs no frame at all.
                for (int i = Mathf.RoundToInt(F(w[1]) / FrameSeconds); i > 0; i--) Frame();
                break;
            case "hand":
                SetPose(w[1], w[2]);
                break;
            case "trigger":
                Controller(w[1]).TriggerDown = OnOff(w[2], "down", "up");
                break;
            case "hold":
                Hand hand = Hand(w[1]);
                // The object held before is destroyed, not dropped. The new one joins
                // LevelObjects, so it is not listed as an effect.
                if (hand.m_CurrentAttachedGO != null) UnityEngine.Object.Destroy(hand.m_CurrentAttachedGO);
                hand.m_CurrentAttachedGO = w[2] == "none" ? null : Level(new GameObject(w[2]));
                break;
            case "key":
                // The key press is followed by one frame, so it is handled before the next command
                // is read.
                Engine.PressKey(Enum.Parse<KeyCode>(w[1]));
                Frame();
                break;
            case "damage":
                ((Player_Health)rig.health).TAKEDAMAGE(F(w[1]));
                break;
            case "ragdoll":
                rig.physicsRig.RagdollRig();
                break;
            case "lock":
                // If ImpactRagdoll.dll is not loaded, the call fails with FileNotFoundException
                // when it tries to reach the mod's type. The lock command then reports that,
                // instead of printing usage.
                try { SetImpactRagdollLock(OnOff(w[1], "on", "off")); }
                catch (FileNotFoundException) { Console.WriteLine("ImpactRagdoll is not loaded."); }
                break;
            case "fusion":
                LabFusion.Network.NetworkInfo.HasServer = OnOff(w[1], "on", "off");
                break;
            case "box":
                // The command needs a name and six numbers, eight words in all. A ninth word
                // "dynamic" adds a Rigidbody.
                if (w.Length < 8) throw new FormatException();
                AddBox(w[1], new Vector3(F(w[2]), F(w[3]), F(w[4])), new Vector3(F(w[5]), F(w[6]), F(w[7])), w.Length > 8 && w[8] == "dynamic");
                break;
            case "crate":
                // The barcode doubles as the crate's title. "none" uninstalls the crate with that
                // barcode.
                if (w[2] == "avatar") AssetWarehouse.Instance.Install(new AvatarCrate(w[1], w[1], F(w[3]), F(w[4]), F(w[5])));
                else if (w[2] == "spawnable") AssetWarehouse.Instance.Install(new SpawnableCrate(w[1], w[1]));
                else if (w[2] == "none") AssetWarehouse.Instance.Uninstall(w[1]);
                else throw new FormatException();
                break;
            case "menu":
                // "menu" has four letters, so this passes on whatever follows the command word,
                // trimmed.
                Menu(line.Substring(4).Trim());
                break;
            case "dialog":
                // Answer clears CurrentDialog before running the callback, so the callback may
                // open a new dialog.
                if (BoneLib.BoneMenu.Menu.CurrentDialog == null) Console.WriteLine("No dialog is open.");
                else BoneLib.BoneMenu.Menu.CurrentDialog.Answer(OnOff(w[1], "yes", "no"));
                break;
            case "level":
                // As in the game, loading a level spawns the player afresh, wearing the same avatar at full health.
                LevelObjects.Remove(rig.gameObject);
                // The old rig is taken out of LevelObjects first, so the set does not keep a
                // destroyed object.
                UnityEngine.Object.Destroy(rig.gameObject);
                SpawnPlayer(rig.transform.position, rig.AvatarCrate.Barcode.ID);
                Game.LoadLevel("Example Level");
                break;
            case "status":
                Status(rig);
                break;
            default:
                throw new FormatException();
        }
    }

    private static void Frame()
    {
        Loader.Frame(FrameSeconds);
        PrintSounds();
    }

    /// <summary>
    /// Parsing ignores the locale. "1.5" parses, while "1,5" throws a FormatException that the loop
    /// reports as malformed.
    /// </summary>
    private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// The match is exact and case-sensitive. Any word other than the two given throws
    /// FormatException.
    /// </summary>
    private static bool OnOff(string word, string yes, string no) =>
        word == yes ? true : word == no ? false : throw new FormatException();

    /// <summary>The game spawns the player wearing that avatar, hands down at the side.</summary>
    private static void SpawnPlayer(Vector3 at, string barcode)
    {
        // The new rig is registered so that Status leaves it out. Both hands are then posed at
        // rest.
        LevelObjects.Add(Game.SpawnPlayer(at, barcode).gameObject);
        SetPose("left", "rest");
        SetPose("right", "rest");
    }

    /// <summary>
    /// Registers the object as the host's own and returns it, so a caller can create and register
    /// in one expression.
    /// </summary>
    private static GameObject Level(GameObject go)
    {
        LevelObjects.Add(go);
        return go;
    }

    private static void AddBox(string name, Vector3 center, Vector3 size, bool dynamic)
    {
        GameObject go = Level(new GameObject(name));
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
        if (dynamic) go.AddComponent<Rigidbody>();
    }

    /// <summary>
    /// A side other than "left" or "right" throws FormatException, which the loop reports as
    /// malformed.
    /// </summary>
    private static Hand Hand(string side) => side == "left" ? Game.Player.physicsRig.leftHand : side == "right" ? Game.Player.physicsRig.rightHand : throw new FormatException();
    private static BaseController Controller(string side) => side == "left" ? Game.Player.controllerRig.leftController : side == "right" ? Game.Player.controllerRig.rightController : throw new FormatException();

    /// <summary>Moves that controller and hand; the left side mirrors the right.</summary>
    private static void SetPose(string side, string pose)
    {
        // An unknown pose name throws KeyNotFoundException here.
        Vector3 local = Poses[pose];
        // Mirrors across the head. The mouth pose (0.02, -0.08, 0.11) becomes (-0.02, -0.08, 0.11)
        // on the left.
        if (side == "left") local.x = -local.x;
        // Controller and hand both sit under the headset, so one local offset places both at the
        // same point.
        Controller(side).transform.localPosition = local;
        Hand(side).transform.localPosition = local;
    }

    private static void PrintSounds()
    {
        // Prints from the saved index to the current end of Played, advancing the index as it
        // goes.
        for (; _printedSounds < BoneLib.Audio.Played.Count; _printedSounds++)
        {
            BoneLib.PlayedSound s = BoneLib.Audio.Played[_printedSounds];
            // GetData fills interleaved samples, so the buffer needs samples × channels floats.
            // The first and last values go on the line.
            var data = new float[s.Clip.samples * s.Clip.channels];
            s.Clip.GetData(data, 0);
            Console.WriteLine($"SOUND {s.Clip.name} frames={s.Clip.samples} channels={s.Clip.channels} rate={s.Clip.frequency} " +
                $"mixer={s.Mixer.name} volume={s.Volume:0.###} pitch={s.Pitch:0.###} first={data[0]:0.####} last={data[^1]:0.####}");
        }
    }

    private static void Status(RigManager rig)
    {
        var health = rig.health;
        Console.WriteLine($"STATUS avatar={rig.AvatarCrate.Barcode.ID} health={health.curr_Health:0.#}/{health.max_Health:0.#} " +
            $"rig={rig.transform.position} torsoShutdown={rig.physicsRig.torso.shutdown} ballLoco={rig.physicsRig.ballLocoEnabled} " +
            $"arms={rig.physicsRig.leftHand.physHand.armInternalMult:0.###}/{rig.physicsRig.rightHand.physHand.armInternalMult:0.###} " +
            $"agility={rig.avatar._agility:0.###} lock={ImpactRagdollLock()} fusion={LabFusion.Network.NetworkInfo.HasServer}");
        // EFFECTS lists every root object the host did not place. Each entry gives its name, then
        // its child names in parentheses, then a live particle count in brackets if above zero,
        // then its position.
        var effects = Engine.Roots.Where(o => !LevelObjects.Contains(o)).Select(o =>
        {
            // Passing true counts particles in inactive children as well.
            int particles = o.GetComponentsInChildren<ParticleSystem>(true).Sum(p => p.particleCount);
            string children = o.transform.childCount == 0 ? string.Empty :
                "(" + string.Join(", ", Enumerable.Range(0, o.transform.childCount).Select(i => o.transform.GetChild(i).name)) + ")";
            return $"{o.name}{children}{(particles > 0 ? $"[{particles}]" : string.Empty)}@{o.transform.position}";
        });
        Console.WriteLine("EFFECTS " + string.Join(" ", effects));
    }

    // ImpactRagdoll is touched only in these two, so the host still runs when that mod is absent.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetImpactRagdollLock(bool on) => ImpactRagdoll.Core.lockUnragdoll = on;

    /// <summary>
    /// Without NoInlining, this read could be inlined into ImpactRagdollLock. The missing-assembly
    /// failure would then escape the catch there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ReadImpactRagdollLock() => ImpactRagdoll.Core.lockUnragdoll;

    private static string ImpactRagdollLock()
    {
        // Shows "absent" instead of a value when ImpactRagdoll.dll is not loaded.
        try { return ReadImpactRagdollLock().ToString(); }
        catch (FileNotFoundException) { return "absent"; }
    }

    private static void Menu(string command)
    {
        // A bare "menu" prints the whole tree, then the open page and any open dialog.
        if (command.Length == 0)
        {
            PrintPage(Page.Root, string.Empty);
            Console.WriteLine("Open page: " + (BoneLib.BoneMenu.Menu.CurrentPage?.Name ?? "none") +
                (BoneLib.BoneMenu.Menu.CurrentDialog != null ? "; dialog: " + BoneLib.BoneMenu.Menu.CurrentDialog.Title : string.Empty));
            return;
        }
        // "path = value"; an empty value (a cleared text field) leaves "path =" once the line is trimmed.
        int split = command.IndexOf(" =", StringComparison.Ordinal);
        string path = split < 0 ? command : command.Substring(0, split);
        string value = split < 0 ? null : command.Substring(split + 2).TrimStart();
        // The full path is searched from the root first. Failing that, it is searched inside each
        // page linked from the root, so the first page's name may be left out.
        Element element = Find(Page.Root, path) ?? Page.Root.Elements.OfType<PageLinkElement>().Select(l => Find(l.LinkedPage, path)).FirstOrDefault(e => e != null)
            ?? throw new ArgumentException("no menu item " + path);
        // A button only takes a press with no value, and a value element only takes an assignment.
        // Any other pairing throws FormatException. A toggle accepts "true" or "false" in any
        // case.
        switch (element)
        {
            case FunctionElement function when value == null: function.Press(); break;
            case BoolElement toggle when value != null: toggle.SetValue(OnOff(value.ToLowerInvariant(), "true", "false")); break;
            case FloatElement slider when value != null: slider.SetValue(F(value)); break;
            case StringElement text when value != null: text.SetValue(value); break;
            default: throw new FormatException();
        }
        // Describe reads the element after SetValue, so a slider shows its clamped value, not the
        // typed one.
        Console.WriteLine($"MENU {path}{(value == null ? " pressed" : " = " + Describe(element))}");
    }

    /// <summary>
    /// Depth-first. An exact name at this level wins. Otherwise a link whose name plus "/" prefixes
    /// the path is searched with the rest of the path. Among equal names, the first one listed
    /// wins.
    /// </summary>
    private static Element Find(Page page, string path)
    {
        foreach (Element element in page.Elements)
        {
            if (element.ElementName == path) return element;
            if (element is PageLinkElement link && path.StartsWith(link.ElementName + "/", StringComparison.Ordinal))
            {
                Element found = Find(link.LinkedPage, path.Substring(link.ElementName.Length + 1));
                if (found != null) return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Bools print as true or false, floats to three decimals, and strings in quotes. Buttons and
    /// links give an empty string.
    /// </summary>
    private static string Describe(Element element) => element switch
    {
        BoolElement b => b.Value ? "true" : "false",
        FloatElement f => f.Value.ToString("0.###", CultureInfo.InvariantCulture),
        StringElement s => "\"" + s.Value + "\"",
        _ => string.Empty
    };

    /// <summary>
    /// Recurses into each linked page, indenting two more spaces per level. Link lines end in "/".
    /// </summary>
    private static void PrintPage(Page page, string indent)
    {
        foreach (Element element in page.Elements)
        {
            switch (element)
            {
                case PageLinkElement link:
                    Console.WriteLine($"{indent}{link.ElementName}/");
                    PrintPage(link.LinkedPage, indent + "  ");
                    break;
                case FloatElement f:
                    Console.WriteLine($"{indent}{f.ElementName} = {Describe(f)}  (step {f.Increment:0.###}, {f.MinValue:0.###}..{f.MaxValue:0.###})");
                    break;
                case FunctionElement:
                    Console.WriteLine($"{indent}{element.ElementName}  [button]");
                    break;
                default:
                    Console.WriteLine($"{indent}{element.ElementName} = {Describe(element)}");
                    break;
            }
        }
    }
}
