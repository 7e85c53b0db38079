/*
 * Scripts the example host through Fusion sessions and ImpactRagdoll locks, then checks the log
 * with InOrder, which also accepts a text on the same line as the one before. The Fusion cases
 * cover a shift or unshift in a session requesting a network Spawnable by barcode that follows and
 * despawns on its lifetime. They also check that a missing session, crate, bridge switch or
 * barcode falls back to the local VFX and SFX. The ragdoll cases check that rig recovery waits for
 * a held lock's release or a 10 s failsafe, and does not wait without the assembly.
 */
using Xunit;

namespace ErenTitanShifter.Tests;

public class FusionTests
{
    [Fact]
    public void In_a_session_the_shift_spawns_network_FX_that_follows_and_is_despawned()
    {
        // The Titan script waits 0.35 s and then 2.5 s, so the statuses fall near 2.85 s, 7.85 s
        // and 8.85 s. The 8.0 s cleanup passes between the last two, leaving the final EFFECTS
        // line bare.
        var run = ExampleRun.Of(ExampleRun.Script(new[] { "fusion on" }, ExampleRun.Titan, new[] { "status", "wait 5", "status", "wait 1", "status" }));

        run.InOrder("SHIFT requested (finger bite)",
            "Fusion network FX requested: MeldaNor.ErenTitanShifting.Spawnable.ErenShiftFX",
            "Fusion network FX SHIFT",
            "Fusion shift sequence: start=0.000s, charge=0.055s, intensify=0.140s, blast=0.225s, swap=0.340s.",
            "Fusion FX spawned as entity 1; follow=enabled, cleanup in 8.0s.",
            "Avatar swap dispatched -> MeldaNor.ErenTitanShifting.Avatar.AttackTitan",
            "State -> TITAN",
            "EFFECTS ErenShiftFX@(0.00, 1.52, 0.00)",
            "EFFECTS ErenShiftFX",
            "Fusion FX despawn requested for entity 1.",
            "EFFECTS ");
        Assert.Equal("EFFECTS ", run.LastLine("EFFECTS"));
        // In a session the local bite sound is not played, unlike the fallback runs below.
        run.Lacks("SOUND ETS_Bite_v4");
    }

    [Fact]
    public void In_a_session_the_unshift_spawns_its_own_network_FX()
    {
        // The shift happens before fusion on, so only the unshift goes through the bridge, and 6.5
        // s outlasts its 6.0 s cleanup.
        var run = ExampleRun.Of(ExampleRun.Script(ExampleRun.Titan, new[] { "fusion on" }, ExampleRun.Nape, new[] { "wait 6.5" }));

        run.InOrder("UNSHIFT requested (deliberate armed nape gesture)",
            "Fusion network FX requested: MeldaNor.ErenTitanShifting.Spawnable.ErenUnshiftFX",
            "Fusion network FX UNSHIFT",
            "Fusion FX spawned as entity 1; follow=enabled, cleanup in 6.0s.",
            "State -> HUMAN",
            "Fusion FX despawn requested for entity 1.");
    }

    [Fact]
    public void Without_a_session_crate_bridge_or_barcode_the_local_sequence_plays()
    {
        string[] Shift(params string[] setup) => ExampleRun.Script(setup, ExampleRun.Titan);

        ExampleRun.Of(Shift()).Lacks("Fusion network FX");
        // With the shift crate removed the session stays, but the local sequence plays with its
        // bite sound and swap.
        var missing = ExampleRun.Of(Shift("fusion on", "crate MeldaNor.ErenTitanShifting.Spawnable.ErenShiftFX none"));
        missing.Contains("Fusion FX Spawnable is not installed locally: MeldaNor.ErenTitanShifting.Spawnable.ErenShiftFX. Using local VFX/SFX sequence instead.", "SOUND ETS_Bite_v4", "State -> TITAN");
        var bridgeOff = ExampleRun.Of(Shift("fusion on", "menu Fusion/Fusion Bridge = false"));
        bridgeOff.Contains("SOUND ETS_Bite_v4", "State -> TITAN");
        bridgeOff.Lacks("Fusion network FX");
        // An empty barcode skips the bridge without even the not-installed message.
        var blank = ExampleRun.Of(Shift("fusion on", "menu Fusion/Shift FX Barcode ="));
        blank.Contains("MENU Fusion/Shift FX Barcode = \"\"", "SOUND ETS_Bite_v4", "State -> TITAN");
        blank.Lacks("Fusion network FX", "not installed locally");
    }

    [Fact]
    public void Diagnostics_and_test_buttons_report_the_bridge()
    {
        // The shift button is pressed before the session exists, so test #1 fails. The unshift
        // button after fusion on succeeds, and its FX is gone after the 6.0 s cleanup.
        var run = ExampleRun.Of("menu Fusion/Test Network Shift FX", "fusion on", "menu Fusion/Log Fusion Diagnostics",
            "menu Fusion/Test Network Unshift FX", "wait 0.5", "status", "wait 6", "status");

        run.InOrder("FUSION TEST #1: SHIFT FX could not resolve an installed network Spawnable/session.",
            "FUSION DIAGNOSTICS: activeSession=False, apiResolved=True, LabFusionVersion=1.0.0.0, shiftCrate=True, unshiftCrate=True.",
            "FUSION DIAGNOSTICS: activeSession=True, apiResolved=True, LabFusionVersion=1.0.0.0, shiftCrate=True, unshiftCrate=True.",
            "FUSION DIAGNOSTICS: Spawnable=Il2CppSLZ.Marrow.Data.Spawnable, crateRefProperty=Il2CppSLZ.Marrow.Warehouse.SpawnableCrateReference/writable=True",
            "Fusion network FX requested: MeldaNor.ErenTitanShifting.Spawnable.ErenUnshiftFX",
            "FUSION TEST #2: request submitted.",
            "Fusion FX spawned as entity 1; follow=enabled, cleanup in 6.0s.",
            "EFFECTS ErenUnshiftFX",
            "Fusion FX despawn requested for entity 1.");
        Assert.Equal("EFFECTS ", run.LastLine("EFFECTS"));
        run.Lacks("Avatar swap");
    }

    [Fact]
    public void A_safety_abort_despawns_the_shift_FX_now_or_when_its_callback_comes()
    {
        // After the bite, the wait sets when the ceiling box arrives. With 0.1 s the spawn
        // callback lands before the abort; with 0 s the abort comes first.
        string[] Abort(string delay) => new[] { "fusion on", "hand right mouth", "trigger right down", "wait 0.3", "trigger right up", "wait " + delay, "box ceiling 0 3.1 0 40 0.2 40", "wait 1", "status" };

        var early = ExampleRun.Of(Abort("0.1"));
        early.InOrder("Fusion FX spawned as entity 1", "Fusion shift FX entity 1 despawned early: Titan safety abort (Fusion intensify cue).",
            "SHIFT BLOCKED - TITAN WILL NOT FIT (finger bite): Fusion intensify cue:");
        Assert.Equal("EFFECTS ", early.LastLine("EFFECTS"));

        var late = ExampleRun.Of(Abort("0"));
        late.InOrder("SHIFT BLOCKED - TITAN WILL NOT FIT (finger bite): Fusion charge cue:",
            "Fusion shift FX entity 1 despawned early: late spawn callback arrived after Titan safety abort.");
        // The late entity is despawned as its callback arrives, so it never logs as spawned and no
        // swap follows.
        late.Lacks("Fusion FX spawned as entity", "Avatar swap dispatched");
        Assert.Equal("EFFECTS ", late.LastLine("EFFECTS"));

        // This shift is blocked before any session exists, and the later button spawn is not tied
        // to that abort, so nothing despawns early.
        var local = ExampleRun.Of("hand right mouth", "trigger right down", "wait 0.3", "box ceiling 0 2.3 0 40 0.2 40", "wait 0.5",
            "fusion on", "menu Fusion/Test Network Shift FX", "wait 1");
        local.InOrder("SHIFT BLOCKED - TITAN WILL NOT FIT (finger bite): pre-blast:", "Fusion FX spawned as entity 1; follow=enabled, cleanup in 8.0s.");
        local.Lacks("despawned early");
    }

    [Fact]
    public void ImpactRagdoll_lock_defers_rig_recovery_until_release_or_the_failsafe()
    {
        // Two seconds after the unshift, ball locomotion is still off while the lock holds.
        // Releasing the lock lets recovery finish and turn it back on.
        var released = ExampleRun.Of(ExampleRun.Script(ExampleRun.Titan, new[] { "ragdoll", "lock on" }, ExampleRun.Nape, new[] { "wait 2", "status", "lock off", "wait 1", "status" }));
        released.InOrder("State -> HUMAN",
            "ImpactRagdoll lock detected (post-unshift: deliberate armed nape gesture); deferring Eren rig recovery until its down-time ends.",
            "ballLoco=False", "ImpactRagdoll released ragdoll ownership (post-unshift: deliberate armed nape gesture).",
            "Post-avatar ragdoll recovery complete (post-unshift: deliberate armed nape gesture)", "ballLoco=True");

        // The lock is on before the shift, and 10 s of waiting passes the 10.0 s failsafe, which
        // releases it and forces a hard rig refresh.
        var stale = ExampleRun.Of(ExampleRun.Script(new[] { "lock on" }, ExampleRun.Titan, new[] { "wait 10", "status" }));
        stale.InOrder("ImpactRagdoll lock detected (Titan rig refresh: post-shift: finger bite)",
            "ImpactRagdoll lock exceeded 10.0s during Titan rig refresh: post-shift: finger bite; failsafe released the stale lock.",
            "Titan rig refresh HARD pass: ShutdownRig.", "lock=False");

        var idle = ExampleRun.Of("lock on", "wait 0.5", "lock off", "wait 1");
        idle.Contains("Post-avatar ragdoll recovery complete (ImpactRagdoll release watchdog)");
    }

    [Fact]
    public void Without_the_ImpactRagdoll_assembly_recovery_runs_without_waiting()
    {
        // Without copies every file but ImpactRagdoll.dll, so status reports the lock as absent
        // and recovery finishes at once.
        var run = ExampleRun.Without("ImpactRagdoll.dll").Run(ExampleRun.Script(ExampleRun.Titan, new[] { "ragdoll" }, ExampleRun.Nape, new[] { "wait 1", "status" }));

        run.InOrder("State -> HUMAN", "Post-avatar ragdoll recovery complete (post-unshift: deliberate armed nape gesture)", "lock=absent");
        run.Lacks("ImpactRagdoll lock detected");
    }
}
