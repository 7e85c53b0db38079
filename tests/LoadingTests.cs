/*
 * Checks what loading the mod leaves behind and how it reacts to level loads and to quitting. Most
 * cases run the example host as a child process. The last one loads the mod in the test process
 * through Loader and Game, so it can call hooked methods after Loader.Quit and compare the log
 * file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Xunit;

namespace ErenTitanShifter.Tests;

public class LoadingTests
{
    [Fact]
    public void Loading_writes_every_default_the_readmes_and_the_menu()
    {
        var run = ExampleRun.Of("menu");

        string cfg = run.Cfg;
        Assert.StartsWith("[ErenTitanShifter]", cfg);
        // Each of the 70 matching lines is one preference entry; MenuTests expects the same count
        // after saving.
        Assert.Equal(70, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
        Assert.Contains("BiteHoldSeconds = 0.28", cfg);
        Assert.Contains("TitanHealthMultiplier = 3", cfg);
        Assert.Contains("FusionShiftFxSpawnableBarcode = \"MeldaNor.ErenTitanShifting.Spawnable.ErenShiftFX\"", cfg);
        Assert.Contains("EREN TITAN SHIFTER - CUSTOM SFX", File.ReadAllText(Path.Combine(run.Sfx, "README.txt")));
        Assert.Contains("EREN TITAN SHIFTER - CUSTOM VFX BUNDLE", File.ReadAllText(Path.Combine(run.Vfx, "README.txt")));
        run.Contains("Eren Titan Shifter v0.7.5 initialized.", "Eren Titan Shifter v0.7.5/");
        // Lines with exactly two leading spaces and a trailing slash are the nine top-level pages,
        // from Shift & Gestures to Debug.
        Assert.Equal(9, run.Lines.Count(l => Regex.IsMatch(l, @"^  [^ ].*/$")));
        Assert.Contains("Eren Titan Shifter v0.7.5 initialized.", File.ReadAllText(Path.Combine(run.Root, "MelonLoader", "Latest.log")));
    }

    [Fact]
    public void A_value_saved_before_loading_is_the_one_the_mod_uses()
    {
        var run = new ExampleRun();
        // The file exists before the process starts, so these values must be read at load; key T
        // shifting shows DebugKeyboardKeys took effect.
        File.WriteAllText(Path.Combine(run.UserData, "MelonPreferences.cfg"), "[ErenTitanShifter]\nDebugKeyboardKeys = true\nBiteHoldSeconds = 0.9\n");
        run.Run("menu", "key T", "wait 0.1");

        run.Contains("Keyboard Debug Keys = true", "Bite Hold (s) = 0.9", "SHIFT requested (debug key)");
        Assert.Contains("BiteHoldSeconds = 0.9", run.Cfg);
    }

    [Fact]
    public void Level_load_sets_the_form_from_the_worn_avatar()
    {
        // Once as the avatar is put on at spawn, then once for each level load.
        var human = ExampleRun.Of("level", "wait 0.5");
        Assert.Equal(3, human.Count("State -> HUMAN"));

        // A level reloaded as the Titan spawns a fresh rig at native health, which the mod scales again.
        var titan = ExampleRun.Of(ExampleRun.Script(ExampleRun.Titan, new[] { "level", "wait 0.5", "status" }));
        // 1770 is the default TitanHealthMultiplier of 3 times 590, the native health the
        // in-process test below gives the AttackTitan crate.
        Assert.Contains("avatar=MeldaNor.ErenTitanShifting.Avatar.AttackTitan health=1770/1770", titan.LastLine("STATUS"));

        // While another avatar is worn, level loads log no form change and no shift.
        var other = new ExampleRun("Someone.Else.Avatar").Run("level", "wait 0.5", "key T", "wait 1");
        other.Contains("initialized.");
        other.Lacks("State ->", "SHIFT requested");
    }

    [Fact]
    public void Quit_detaches_the_hooks_and_the_patch()
    {
        var run = new ExampleRun();
        MelonEnvironment.UserDataDirectory = run.UserData;
        // A forced shift chance of 1 means damage reaching a live hook would shift and log.
        File.WriteAllText(Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"), "[ErenTitanShifter]\nForceShiftChancePerInjury = 1\n");
        var warehouse = new AssetWarehouse();
        warehouse.Install(new AvatarCrate("MeldaNor.ErenTitanShifting.Avatar.ErenShiftable", "Eren", 1.76f, 75f, 100f));
        warehouse.Install(new AvatarCrate("MeldaNor.ErenTitanShifting.Avatar.AttackTitan", "Titan", 5.5f, 800f, 590f));
        Loader.Load(Path.Combine(AppContext.BaseDirectory, "ErenTitanShifter.dll"));
        RigManager rig = Game.SpawnPlayer(Vector3.zero, "MeldaNor.ErenTitanShifting.Avatar.ErenShiftable");
        Game.LoadLevel("Test");
        string log = Path.Combine(run.Root, "MelonLoader", "Latest.log");
        Assert.Contains("State -> HUMAN", File.ReadAllText(log));

        // After Quit, damage, a swap, a frame and a level load must add nothing to the log, and
        // the crate stays as SwapAvatarCrate set it.
        Loader.Quit();
        string before = File.ReadAllText(log);
        ((Player_Health)rig.health).TAKEDAMAGE(10f);
        rig.SwapAvatarCrate(new Barcode("MeldaNor.ErenTitanShifting.Avatar.AttackTitan"));
        Loader.Frame(1f / 90f);
        Game.LoadLevel("Test");
        ((Player_Health)rig.health).TAKEDAMAGE(10f);

        Assert.Equal("MeldaNor.ErenTitanShifting.Avatar.AttackTitan", rig.AvatarCrate.Barcode.ID);
        Assert.Equal(before, File.ReadAllText(log));
    }
}
