/*
 * Builds the in-game BoneMenu settings tree, handles a confirmed reset to fixed defaults, runs
 * sound and effect previews, and tracks which form the player is in from the current avatar's
 * barcode. Each menu control is bound to a MelonPreferences entry, and every change is written
 * back and saved to file at once through SavePreferencesNow. The reset rewrites the entries,
 * saves, clears gesture state, and then destroys and rebuilds the menu, because each control reads
 * its value only when it is created. Level loads and avatar switches both go through
 * RefreshFormFromCurrentAvatar. That method sets _form, ends a pending swap once the expected
 * barcode shows up, and clears the per-form Titan health, stability and arm-baseline bookkeeping
 * when the form changes.
 */
using System;
using System.Collections;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace ErenTitanShifter;



public sealed partial class Core : MelonMod
    {
        /// <summary>
        /// Creates the root page and its subpages and stores the root in _boneMenuRoot.
        /// ResetAllSettingsToDefaults calls it a second time to rebuild. If BoneMenu's root page is
        /// not ready yet, it logs a warning and returns without touching _boneMenuRoot, so a
        /// rebuild can leave the field null. Any exception during setup is caught and logged, and
        /// the preferences file still works on its own.
        /// </summary>
        private void SetupBoneMenu()
        {
            try
            {
                // Creating pages needs BoneMenu's top-level page, and that page may not exist yet
                // when this runs.
                if (Page.Root == null)
                {
                    LoggerInstance.Warning("BoneMenu root was not ready; settings remain available in MelonPreferences.cfg.");
                    return;
                }

                // These tints are only for the page and button colours; they have no effect on any
                // setting.
                var red = new Color(0.90f, 0.16f, 0.12f, 1f);
                var orange = new Color(1.00f, 0.55f, 0.18f, 1f);
                var white = new Color(0.92f, 0.92f, 0.92f, 1f);
                var steelBlue = new Color(0.35f, 0.72f, 1.00f, 1f);

                // The root is kept in a field so the reset can destroy it, rebuild it and reopen
                // it.
                _boneMenuRoot = Page.Root.CreatePage("Eren Titan Shifter v0.7.5", red, 0, true);

                // Each AddFloat call passes a step, a minimum and a maximum for its slider. For
                // example, Mouth Radius moves in 0.01 m steps between 0.05 and 0.5, and its reset
                // default of 0.2 falls inside that range.
                Page behavior = _boneMenuRoot.CreatePage("Shift & Gestures", orange, 8, true);
                AddBool(behavior, "Injury Shift", _injuryShiftEnabled, "Allows damage/pressure to trigger a transformation.");
                AddBool(behavior, "Bite Requires Empty Hand", _requireEmptyHand, "Finger-bite shifting only accepts an empty hand.");
                AddFloat(behavior, "Mouth Radius (m)", _mouthRadius, 0.01f, 0.05f, 0.5f, "How close the controller must be to the mouth for a bite.");
                AddFloat(behavior, "Bite Hold (s)", _biteHoldSeconds, 0.02f, 0.05f, 1.0f, "How long trigger must be held near the mouth before shifting.");
                AddFloat(behavior, "Nape Tracked Hold (s)", _napeHoldSeconds, 0.02f, 0.05f, 1.5f, "Legacy tracked nape hold timing used by the gesture logic.");
                AddFloat(behavior, "Nape Min Side (m)", _napeBoxMinSide, 0.01f, 0.02f, 0.5f, "Closest side boundary of the head-local nape box.");
                AddFloat(behavior, "Nape Max Side (m)", _napeBoxMaxSide, 0.01f, 0.05f, 0.75f, "Farthest side boundary of the head-local nape box.");
                AddFloat(behavior, "Nape Back Start (m)", _napeBoxBackStart, 0.01f, 0.02f, 0.6f, "Where the nape zone begins behind the headset.");
                AddFloat(behavior, "Nape Back End (m)", _napeBoxBackEnd, 0.01f, 0.05f, 0.9f, "How far behind the headset the nape zone extends.");
                AddFloat(behavior, "Nape Down (m)", _napeBoxDown, 0.01f, 0.05f, 0.75f, "How far below the headset the nape zone extends.");
                AddFloat(behavior, "Nape Up (m)", _napeBoxUp, 0.01f, 0.02f, 0.5f, "How far above the headset the nape zone extends.");
                // The minimum here is 0.00, so the slider can switch the nape grace window off
                // entirely.
                AddFloat(behavior, "Nape Grace (s)", _napeTrackingGrace, 0.05f, 0.00f, 1.5f, "Short tracking grace when the controller briefly leaves the nape zone.");
                AddBool(behavior, "Empty Hand For Unshift", _requireEmptyHandForUnshift, "Requires an empty hand for manual nape unshift.");
                AddBool(behavior, "Block Unshift Holding Item", _unshiftBlockWhileHoldingObject, "Prevents accidental unshift while holding/throwing an object.");
                AddFloat(behavior, "Unshift Arm (s)", _unshiftArmSeconds, 0.01f, 0.05f, 1.0f, "Time the empty hand must settle in the nape zone before arming.");
                AddFloat(behavior, "Unshift Trigger Hold (s)", _unshiftSafeHoldSeconds, 0.02f, 0.2f, 1.5f, "Fresh trigger hold required after the nape gesture is armed.");

                Page pressure = _boneMenuRoot.CreatePage("Damage & Pressure", white, 8, true);
                AddFloat(pressure, "Pressure Per Damage", _pressurePerDamage, 0.1f, 0f, 10f, "Shift Pressure added per point of incoming damage.");
                AddFloat(pressure, "Pressure Decay / sec", _pressureDecayPerSecond, 0.1f, 0f, 20f, "How quickly Shift Pressure falls after the decay delay.");
                AddFloat(pressure, "Pressure Decay Delay", _pressureDecayDelay, 0.25f, 0f, 30f, "Seconds after damage before Shift Pressure begins to decay.");
                AddFloat(pressure, "Injury Shift Threshold", _injuryShiftThreshold, 1f, 0f, 99f, "Pressure value where injury-triggered shifting begins becoming possible.");
                AddFloat(pressure, "Max Injury Shift Chance", _maxInjuryShiftChance, 0.02f, 0f, 1f, "Maximum pressure-based per-hit shift chance at full Shift Pressure.");
                AddFloat(pressure, "Max Tease Chance", _teaseChanceAtMaxPressure, 0.02f, 0f, 1f, "Maximum chance of a small pre-shift electrical tease when an injury does not transform you.");
                // The slider works in 0.01 steps from 0 to 1, so the reset default of 0.06 is the
                // 6% the tooltip mentions.
                AddFloat(pressure, "Force Shift Chance / Hit", _forceShiftChancePerInjury, 0.01f, 0f, 1f, "Direct injury lottery independent of Shift Pressure. Default is 6%. Set to 0 to disable direct force shifting.");
                AddFloat(pressure, "Force Shift Min Damage", _forceShiftMinDamage, 1f, 0f, 100f, "Minimum damage a hit must deal before it can roll the direct force-shift chance.");
                AddBool(pressure, "Long Injury Transformation", _injuryCinematicShiftEnabled, "When an injury triggers a shift, stretches the buildup. Uses dedicated long_transform SFX / LongTransformFX VFX when present, then falls back to your existing authored tease/charge/blast/steam assets.");
                AddFloat(pressure, "Injury Transform Length", _injuryCinematicDuration, 0.1f, 0.8f, 6f, "Approximate buildup time before the injury-triggered transformation blast.");
                AddFloat(pressure, "Titan Stability Damage", _titanStabilityDamageMultiplier, 0.1f, 0f, 6f, "Multiplier converting Titan damage into stability loss.");
                AddFloat(pressure, "Stability Grace (s)", _titanStabilityGraceSeconds, 0.05f, 0f, 5f, "After entering Titan form, health damage still applies normally but Titan Stability cannot be drained for this many seconds. Prevents the injury hit that triggered a shift from immediately forcing an unshift.");

                // CreateFunction returns the created element, so the tooltip can be chained onto
                // it. This button and the next only preview effects and change no state.
                pressure.CreateFunction("Test Shift Tease", Color.white, PlayShiftTease)
                    .SetTooltip("Previews shift_tease.wav + ShiftTeaseFX, including authored fallback slots, without transforming or adding damage.");
                pressure.CreateFunction("Test Long Transform FX", Color.white, TestLongInjuryTransformationAssets)
                    .SetTooltip("Previews long_transform.wav + LongTransformFX (or authored fallback chain) without swapping avatar.");

                Page healing = _boneMenuRoot.CreatePage("Healing", new Color(0.72f, 0.90f, 0.86f, 1f), 8, true);
                AddBool(healing, "Steam Healing", _steamHealingEnabled, "Gradually regenerates Eren after the post-damage delay while emitting a small reused Steam_Linger effect.");
                AddFloat(healing, "Heal Per Second", _steamHealingRate, 0.5f, 0f, 100f, "Health restored per second while steam healing is active.");
                AddFloat(healing, "Heal Delay After Hit", _steamHealingDelay, 0.1f, 0f, 10f, "How long after taking damage Eren waits before steam regeneration begins.");
                AddFloat(healing, "Healing Steam Scale", _steamHealingVfxScale, 0.05f, 0.1f, 1.25f, "Base scale of healing Steam_Linger. Titan form automatically scales each puff to avatar size and distributes steam across the body.");
                AddFloat(healing, "Steam Pulse Interval", _steamHealingVfxInterval, 0.05f, 0.15f, 3f, "Seconds between small healing-steam puffs while health is regenerating.");
                AddBool(healing, "Shift Restores Full Health", _shiftRestoresFullHealth, "Immediately restores full player health when a Human -> Titan shift begins, and confirms full health after the avatar swap.");
                // The slider bottoms out at x1. Through this menu the Titan max health can
                // therefore never be set below its native value.
                AddFloat(healing, "Titan Health Multiplier", _titanHealthMultiplier, 0.25f, 1f, 10f, "Default x3.0. Multiplies only the Attack Titan's native max health; Human health is untouched. This build has been around ~590 native Titan HP, so x3 is roughly ~1,770 HP. Changes while Titan are applied automatically.");

                Page transformationSafety = _boneMenuRoot.CreatePage("Shift Safety", new Color(0.90f, 0.78f, 0.45f, 1f), 8, true);
                AddBool(transformationSafety, "Titan Space Check", _titanClearanceCheckEnabled, "Checks before and during Human -> Titan shifts, then re-checks immediately before the avatar swap. Blocks walls, ceilings, unstable physics supports, and late movement into unsafe space. Does not resize either avatar.");
                // The minimum of 0 is the value the tooltip tells players to use when they want
                // blocked shifts to fail instead of being nudged.
                AddFloat(transformationSafety, "Nearby Search Radius (m)", _titanClearanceSearchRadius, 0.05f, 0f, 3f, "If blocked, searches only this small radius for a verified safe placement. Set to 0 if you want blocked shifts to always fail with steam instead of nudging you nearby.");
                transformationSafety.CreateFunction("Test Titan Fit", Color.white, TestTitanClearance)
                    .SetTooltip("Checks the current/nearby area without moving or transforming. Results and the learned Titan proxy scale are written to Latest.log.");
                AddBool(transformationSafety, "Stable Neck Rig Refresh", _titanRigRefreshEnabled, "Default ON. After Human -> Titan swaps, performs the proven one-shot PhysicsRig reset that removes the giant-avatar neck oscillation. This is not a continuous neck/torso physics override.");

                // Middle-ground giant-body handling: it keeps native arm strength/mass/speed,
                // avoids torso/neck/leg drive changes, and gives both stock and authored/custom
                // giant arms a modest response assist.
                Page handling = _boneMenuRoot.CreatePage("Titan Handling", new Color(0.72f, 0.82f, 0.95f, 1f), 8, true);
                AddBool(handling, "Middle-Ground Handling", _titanHandlingAssistEnabled, "Default ON. Keeps native Titan mass, strength and speed, but uses a moderate agility target plus a light arm-response assist. No leg, torso or neck drive changes.");
                AddFloat(handling, "Agility Target", _titanAgilityTarget, 0.05f, 0.90f, 2.25f, "Default 1.55. Higher = less boat-like whole-body response. Native giant avatars have been around ~1.0; the old aggressive setup used 2.0. Re-enter Titan after changing this.");
                AddFloat(handling, "Arm Response", _titanArmResponseMultiplier, 0.05f, 1.00f, 1.75f, "Default x1.25. Reduces giant-arm trailing without changing direct force/spring/damping drives. Re-enter Titan or run the rig refresh after changing this.");

                Page vfxsfx = _boneMenuRoot.CreatePage("VFX & SFX", orange, 8, true);
                AddBool(vfxsfx, "VFX Enabled", _vfxEnabled, "Master toggle for all local transformation VFX.");
                AddBool(vfxsfx, "SFX Enabled", _sfxEnabled, "Master toggle for local transformation sounds.");
                AddFloat(vfxsfx, "VFX Intensity", _vfxIntensity, 0.1f, 0.25f, 2.5f, "Global density/strength multiplier for procedural VFX.");
                AddFloat(vfxsfx, "SFX Volume", _sfxVolume, 0.05f, 0f, 2f, "Global transformation sound volume.");
                AddFloat(vfxsfx, "WAV Tail Fade (s)", _customWavFadeOutSeconds, 0.02f, 0f, 2f, "Smooth fade added to custom WAV tails to prevent abrupt clipping.");
                AddFloat(vfxsfx, "Titan VFX Scale", _titanVfxScale, 0.25f, 1f, 8f, "Conceptual Titan effect scale used for anchors and procedural effects.");
                // The slider's lower bound of 0.24 s sets the shortest swap delay you can pick
                // from the menu. The reset default is 0.34.
                AddFloat(vfxsfx, "Shift Swap Delay", _shiftSwapDelay, 0.02f, 0.24f, 1.2f, "Delay from transformation start to Human -> Titan avatar swap.");
                AddFloat(vfxsfx, "Unshift Swap Delay", _unshiftSwapDelay, 0.02f, 0.30f, 1.5f, "Delay from unshift start to Titan -> Human avatar swap.");
                AddBool(vfxsfx, "Titan Arrival Roar", _titanArrivalRoar, "Plays the roar slot after Titan arrival.");
                AddBool(vfxsfx, "Local Flash", _localFlashEnabled, "Allows the smaller injury/tease flash effect.");

                Page external = _boneMenuRoot.CreatePage("External VFX", white, 8, true);
                AddBool(external, "External VFX Enabled", _externalVfxEnabled, "Loads authored VFX prefabs from UserData/ErenTitanShifter/VFX.");
                AddFloat(external, "External Scale Mult", _externalVfxScaleMultiplier, 0.05f, 0.1f, 4f, "User multiplier applied to authored external VFX root scale.");
                AddBool(external, "Replace Procedural Steam", _externalVfxReplaceProceduralSteam, "When authored steam exists, suppress the primitive steam fallback.");
                AddBool(external, "Follow Player", _externalVfxFollowPlayer, "Moves active authored effect roots with the current Human/Titan effect anchor.");
                AddFloat(external, "Follow Max (s)", _externalVfxFollowMaxSeconds, 0.25f, 0f, 10f, "Maximum time an external VFX emitter root follows the player.");
                AddFloat(external, "Max Emission (s)", _externalVfxMaxEmissionSeconds, 0.25f, 0.25f, 20f, "Safety cap before the mod stops runaway/looping emission.");
                AddFloat(external, "Cleanup Grace (s)", _externalVfxCleanupGraceSeconds, 0.05f, 0f, 3f, "Extra drain time after particles/audio finish.");
                AddFloat(external, "Hard Cleanup (s)", _externalVfxHardCleanupSeconds, 0.5f, 2f, 60f, "Absolute safety timeout for an external effect instance.");

                Page fusion = _boneMenuRoot.CreatePage("Fusion", steelBlue, 8, true);
                AddBool(fusion, "Fusion Bridge", _fusionBridgeEnabled, "Network-spawns the authored transformation Spawnables when Fusion is available.");
                AddBool(fusion, "Only When Connected", _fusionOnlyWhenConnected, "Use Fusion Spawnables only while actually in a Fusion session.");
                // Barcode fields go through AddString, which turns a null into an empty string
                // both when the field is shown and when it is saved.
                AddString(fusion, "Shift FX Barcode", _fusionShiftFxSpawnableBarcode, "Spawnable barcode used for network-visible transformation FX.");
                AddString(fusion, "Unshift FX Barcode", _fusionUnshiftFxSpawnableBarcode, "Spawnable barcode used for network-visible unshift FX.");
                AddFloat(fusion, "Shift FX Lifetime", _fusionShiftFxLifetimeSeconds, 0.25f, 1f, 30f, "Network Spawnable lifetime before despawn.");
                AddFloat(fusion, "Unshift FX Lifetime", _fusionUnshiftFxLifetimeSeconds, 0.25f, 1f, 30f, "Network unshift Spawnable lifetime before despawn.");
                fusion.CreateFunction("Log Fusion Diagnostics", Color.white, LogFusionDiagnostics)
                    .SetTooltip("Logs session/API/crate resolution details without spawning anything.");
                fusion.CreateFunction("Test Network Shift FX", Color.white, TestFusionShiftFx)
                    .SetTooltip("Network-spawns ErenShiftFX without changing avatar. Check Latest.log for requested -> spawned as entity -> despawn requested.");
                fusion.CreateFunction("Test Network Unshift FX", Color.white, TestFusionUnshiftFx)
                    .SetTooltip("Network-spawns ErenUnshiftFX without changing avatar. Check Latest.log for requested -> spawned as entity -> despawn requested.");

                Page debug = _boneMenuRoot.CreatePage("Debug", new Color(0.65f, 0.65f, 0.65f, 1f), 8, true);
                AddBool(debug, "Nape Debug Logging", _napeDebugLogging, "Writes controller/head-local nape coordinates to Latest.log.");
                AddBool(debug, "Keyboard Debug Keys", _debugKeysEnabled, "PC debug keys: T shifts to Titan and Y unshifts.");
                AddBool(debug, "Rig Refresh Hard Reset", _titanRigRefreshHardReset, "Advanced. Keep ON unless diagnosing the neck workaround.");
                AddFloat(debug, "Rig Refresh Delay (s)", _titanRigRefreshDelay, 0.02f, 0f, 1f, "Advanced. Delay after Titan swap before the stable-neck rig refresh.");
                AddFloat(debug, "Rig Shutdown Time (s)", _titanRigRefreshShutdownSeconds, 0.01f, 0.02f, 0.5f, "Advanced. Brief ShutdownRig duration used by the hard refresh.");
                debug.CreateFunction("Run Rig Refresh Now", Color.white, TestTitanRigRefreshNow)
                    .SetTooltip("While currently Titan, repeats the stable-neck rig refresh and then reapplies the arm-response assist.");
                debug.CreateFunction("Save Preferences Now", Color.white, SavePreferencesNow)
                    .SetTooltip("Writes the current Eren Titan Shifter settings to MelonPreferences.cfg immediately.");

                // Every control already saves when it changes, so this button just calls the same
                // save routine again.
                _boneMenuRoot.CreateFunction("Save Settings", Color.white, SavePreferencesNow)
                    .SetTooltip("All menu changes are saved immediately; this button forces another write to MelonPreferences.cfg.");
                // This button opens a confirmation dialog and does not reset anything directly.
                _boneMenuRoot.CreateFunction("Reset ALL Settings", red, ConfirmResetAllSettings)
                    .SetTooltip("Restores all Eren Titan Shifter preferences to the built-in v0.7.5 defaults. Your VFX bundle and custom WAV files are not deleted.");
                _boneMenuRoot.CreateFunction("Test Current SFX", Color.white, TestCurrentSfx)
                    .SetTooltip("Plays bite -> charge -> blast -> steam using your current WAV overrides/fallback sounds.");
                _boneMenuRoot.CreateFunction("Test Base VFX", Color.white, TestBaseVfx)
                    .SetTooltip("Spawns the polished v0.4 procedural tease/charge/spark effects near your current body without changing avatar.");

                LoggerInstance.Msg("BoneMenu settings registered: v0.7.5 stable-neck refresh + ImpactRagdoll interop + middle-ground Titan handling + Titan health scaling.");
            }
            catch (Exception ex)
            {
                // Only the message is logged, so a broken menu never stops the mod from loading
                // its settings.
                LoggerInstance.Warning("BoneMenu setup failed; MelonPreferences.cfg still works: " + ex.Message);
            }
        }

        /// <summary>
        /// The toggle starts from the entry's value at creation time. Later changes made elsewhere
        /// will not show until the menu is rebuilt. Each flip writes the entry and saves the whole
        /// category at once.
        /// </summary>
        private void AddBool(Page page, string name, MelonPreferences_Entry<bool> entry, string tooltip)
        {
            page.CreateBool(name, Color.white, entry.Value, value =>
            {
                entry.Value = value;
                SavePreferencesNow();
            }).SetTooltip(tooltip);
        }

        /// <summary>
        /// Step, minimum and maximum are handed straight to the BoneMenu slider. As with the
        /// toggles, every change writes the entry and saves immediately.
        /// </summary>
        private void AddFloat(Page page, string name, MelonPreferences_Entry<float> entry, float increment, float min, float max, string tooltip)
        {
            page.CreateFloat(name, Color.white, entry.Value, increment, min, max, value =>
            {
                entry.Value = value;
                SavePreferencesNow();
            }).SetTooltip(tooltip);
        }

        /// <summary>
        /// A null entry value is shown as an empty string. A null coming back from the menu is
        /// stored as an empty string too, so the entry never ends up holding null.
        /// </summary>
        private void AddString(Page page, string name, MelonPreferences_Entry<string> entry, string tooltip)
        {
            page.CreateString(name, Color.white, entry.Value ?? string.Empty, value =>
            {
                entry.Value = value ?? string.Empty;
                SavePreferencesNow();
            }).SetTooltip(tooltip);
        }

        /// <summary>
        /// If _prefs is null, the null-conditional call skips the save without any message. A
        /// failed write is caught and logged as a warning, so one menu change can never throw out
        /// of a BoneMenu callback.
        /// </summary>
        private void SavePreferencesNow()
        {
            try
            {
                _prefs?.SaveToFile(false);
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Could not save Eren Titan Shifter preferences: " + ex.Message);
            }
        }

        /// <summary>
        /// ResetAllSettingsToDefaults is passed to the dialog as its callback, so nothing changes
        /// until the player confirms. Any failure to open the dialog is only logged.
        /// </summary>
        private void ConfirmResetAllSettings()
        {
            try
            {
                Menu.DisplayDialog(
                    "RESET ALL EREN SETTINGS?",
                    "This will restore Eren Titan Shifter preferences to the built-in v0.7.5 defaults and save them immediately.\n\nThe stable-neck one-shot rig refresh stays ON, Titan health defaults to x3.0, and middle-ground handling defaults to agility 1.55 + arm response x1.25. Human health remains native. Mass, strength, speed, leg drives, torso drives and neck drives remain native. Your VFX bundle and custom WAV files will NOT be deleted.",
                    null,
                    ResetAllSettingsToDefaults,
                    null);
            }
            catch (Exception ex)
            {
                // If the dialog cannot open, no reset happens and the current settings stay as
                // they are.
                LoggerInstance.Warning("Could not open reset confirmation dialog: " + ex.Message);
            }
        }

        /// <summary>
        /// These values must stay in step with the defaults stated in the dialog and tooltips:
        /// health x3, agility 1.55 and arm response x1.25.
        /// </summary>
        private void ResetAllSettingsToDefaults()
        {
            // The whole reset runs inside one try block. If an assignment throws partway through,
            // the entries before it are already changed but nothing has been saved or rebuilt yet.
            try
            {
                // These gesture values should match the ranges of the matching sliders. For
                // example, a bite hold of 0.28 s sits inside the slider's 0.05 to 1.0 range.
                _injuryShiftEnabled.Value = true;
                _requireEmptyHand.Value = true;
                _mouthRadius.Value = 0.2f;
                _biteHoldSeconds.Value = 0.28f;
                _napeHoldSeconds.Value = 0.30f;
                _napeBoxMinSide.Value = 0.07f;
                _napeBoxMaxSide.Value = 0.38f;
                _napeBoxBackStart.Value = 0.10f;
                _napeBoxBackEnd.Value = 0.42f;
                _napeBoxDown.Value = 0.28f;
                _napeBoxUp.Value = 0.18f;
                _napeTrackingGrace.Value = 0.45f;
                _requireEmptyHandForUnshift.Value = false;
                // The debug page shows this logging toggle too, and the reset turns it on.
                _napeDebugLogging.Value = true;

                _unshiftBlockWhileHoldingObject.Value = true;
                _unshiftArmSeconds.Value = 0.14f;
                _unshiftSafeHoldSeconds.Value = 0.48f;
                _pressurePerDamage.Value = 1.8f;
                _pressureDecayPerSecond.Value = 3.0f;
                _pressureDecayDelay.Value = 6.0f;
                // The threshold is compared against accumulated Shift Pressure. At the default 1.8
                // pressure per damage point, about 18 damage with no decay reaches 32.
                _injuryShiftThreshold.Value = 32f;
                _maxInjuryShiftChance.Value = 0.42f;
                _teaseChanceAtMaxPressure.Value = 0.65f;
                _forceShiftChancePerInjury.Value = 0.06f;
                _forceShiftMinDamage.Value = 6f;
                _injuryCinematicShiftEnabled.Value = true;
                _injuryCinematicDuration.Value = 2.4f;

                _steamHealingEnabled.Value = true;
                _steamHealingRate.Value = 8f;
                _steamHealingDelay.Value = 1.25f;
                _steamHealingVfxScale.Value = 0.35f;
                _steamHealingVfxInterval.Value = 0.65f;
                _shiftRestoresFullHealth.Value = true;
                // x3 is the default that the summary comment, the dialog text and the tooltip all
                // state.
                _titanHealthMultiplier.Value = 3f;
                _titanClearanceCheckEnabled.Value = true;
                _titanClearanceSearchRadius.Value = 1.35f;
                _titanStabilityDamageMultiplier.Value = 1.5f;
                _titanStabilityGraceSeconds.Value = 1.25f;

                _localFlashEnabled.Value = true;
                _debugKeysEnabled.Value = false;
                _titanRigRefreshEnabled.Value = true;
                _titanRigRefreshHardReset.Value = true;
                _titanRigRefreshDelay.Value = 0.2f;
                _titanRigRefreshShutdownSeconds.Value = 0.08f;
                _titanHandlingAssistEnabled.Value = true;
                // These two values must match the dialog text and the log message below: agility
                // 1.55 and arm response x1.25.
                _titanAgilityTarget.Value = 1.55f;
                _titanArmResponseMultiplier.Value = 1.25f;

                _vfxEnabled.Value = true;
                _sfxEnabled.Value = true;
                _vfxIntensity.Value = 1.0f;
                _sfxVolume.Value = 1f;
                _customWavFadeOutSeconds.Value = 0.22f;
                _titanVfxScale.Value = 5f;
                _shiftSwapDelay.Value = 0.34f;
                _unshiftSwapDelay.Value = 0.48f;
                _titanArrivalRoar.Value = true;

                _externalVfxEnabled.Value = true;
                _externalVfxScaleMultiplier.Value = 1.0f;
                _externalVfxReplaceProceduralSteam.Value = true;
                _externalVfxFollowPlayer.Value = true;
                _externalVfxFollowMaxSeconds.Value = 3.25f;
                _externalVfxMaxEmissionSeconds.Value = 4.5f;
                _externalVfxCleanupGraceSeconds.Value = 0.2f;
                _externalVfxHardCleanupSeconds.Value = 14f;
                _fusionBridgeEnabled.Value = true;
                _fusionOnlyWhenConnected.Value = true;
                // Barcodes go back to the class's built-in default constants, not to an empty
                // string.
                _fusionShiftFxSpawnableBarcode.Value = DefaultFusionShiftFxSpawnableBarcode;
                _fusionUnshiftFxSpawnableBarcode.Value = DefaultFusionUnshiftFxSpawnableBarcode;
                _fusionShiftFxLifetimeSeconds.Value = 8f;
                _fusionUnshiftFxLifetimeSeconds.Value = 6f;

                // Saving once after every assignment writes the entire reset in a single file
                // write.
                SavePreferencesNow();
                // Any gesture that was half finished before the reset is dropped, so it cannot
                // finish using the timings from before the reset.
                ResetGestureState();
                LoggerInstance.Msg("All Eren Titan Shifter settings reset to v0.7.5 defaults: stable-neck refresh ON, Titan health x3.0, agility 1.55, arm response x1.25, native Human health and native Titan mass/strength/speed/legs/torso/neck.");

                // Rebuild the menu so sliders/toggles immediately display the reset values.
                var root = _boneMenuRoot;
                // The field is cleared before the page is destroyed. If SetupBoneMenu then bails
                // out early, the field stays null, the menu is not reopened, and no stale
                // reference to a destroyed page is left behind.
                _boneMenuRoot = null;
                if (root != null) BoneLib.BoneMenu.Menu.DestroyPage(root);
                SetupBoneMenu();
                if (_boneMenuRoot != null) BoneLib.BoneMenu.Menu.OpenPage(_boneMenuRoot);
            }
            catch (Exception ex)
            {
                // The full exception, stack trace included, is logged at error level.
                LoggerInstance.Error($"Failed to reset Eren Titan Shifter settings: {ex}");
            }
        }

        /// <summary>
        /// This runs the same prelude coroutine that an injury-triggered shift uses, but it never
        /// swaps the avatar. It does nothing if there is no player head.
        /// </summary>
        private void TestLongInjuryTransformationAssets()
        {
            if (Player.Head == null) return;
            MelonCoroutines.Start(InjuryShiftCinematicPrelude());
        }

        /// <summary>
        /// The sound sequence only starts when a player head exists, because the routine places
        /// every sound at the head.
        /// </summary>
        private void TestCurrentSfx()
        {
            if (Player.Head == null) return;
            MelonCoroutines.Start(TestCurrentSfxRoutine());
        }

        /// <summary>
        /// The timeline runs in real time, so it is not affected by time scale. Bite plays at 0 s,
        /// charge at 0.22 s, and blast and steam together at 0.67 s. The origin is read once, so
        /// all four sounds play at the same spot even if the player moves.
        /// </summary>
        private IEnumerator TestCurrentSfxRoutine()
        {
            Vector3 origin = Player.Head != null ? Player.Head.position : Vector3.zero;
            SfxSystem.Play("bite", origin, 0.7f, 1f);
            yield return new WaitForSecondsRealtime(0.22f);
            SfxSystem.Play("charge", origin, 0.7f, 1f);
            yield return new WaitForSecondsRealtime(0.45f);
            SfxSystem.Play("blast", origin, 0.65f, 1f);
            SfxSystem.Play("steam", origin, 0.45f, 1f);
        }

        /// <summary>
        /// In Titan form the anchor scale is the larger of 1 and the Titan VFX Scale setting. With
        /// the default 5 the scale is 5; a setting of 0.5 is raised to 1. In any other form the
        /// scale is 1, and each burst uses a smaller size multiplier.
        /// </summary>
        private void TestBaseVfx()
        {
            if (Player.Head == null) return;
            Vector3 anchor = GetEffectAnchor(_form == ErenForm.Titan ? Mathf.Max(1f, _titanVfxScale.Value) : 1f);
            VfxSystem.SpawnTeasePulse(anchor, _form == ErenForm.Titan ? 1.8f : 1f);
            VfxSystem.SpawnLightningBurst(anchor, _form == ErenForm.Titan ? 2.2f : 1.2f, 4);
            VfxSystem.SpawnSparkBurst(anchor, _form == ErenForm.Titan ? 2.0f : 1.2f, 28);
        }

        /// <summary>
        /// Runtime state is cleared first, then the form is read again from whatever avatar the new
        /// level loaded with.
        /// </summary>
        private void OnLevelLoaded(LevelInfo levelInfo)
        {
            ResetRuntimeState();
            RefreshFormFromCurrentAvatar();
        }

        /// <summary>
        /// The avatar argument is not used. The form is always worked out again from the rig's
        /// current avatar crate.
        /// </summary>
        private void OnAvatarSwitched(Il2CppSLZ.VRMK.Avatar avatar)
        {
            RefreshFormFromCurrentAvatar();
        }

        /// <summary>
        /// The form is based only on the barcode: it is Human or Titan only on an exact ordinal
        /// match, and any other barcode counts as Other. The reset work below runs only when the
        /// form actually changes, so repeated callbacks for the same avatar do nothing more.
        /// </summary>
        private void RefreshFormFromCurrentAvatar()
        {
            var barcode = GetCurrentAvatarBarcode();
            var oldForm = _form;

            if (string.Equals(barcode, HumanBarcode, StringComparison.Ordinal))
                _form = ErenForm.Human;
            else if (string.Equals(barcode, TitanBarcode, StringComparison.Ordinal))
                _form = ErenForm.Titan;
            else
                _form = ErenForm.Other;

            // A pending form change ends only when the swap lands on the exact barcode it was
            // waiting for. If some other avatar arrives, _changingForm stays set.
            if (_changingForm && !string.IsNullOrWhiteSpace(_pendingAvatarBarcode) && string.Equals(barcode, _pendingAvatarBarcode, StringComparison.Ordinal))
            {
                _changingForm = false;
                _pendingAvatarBarcode = string.Empty;
            }

            // A change to or from Other only resets the gesture state. The Titan health and arm
            // bookkeeping is left alone in that case.
            if (oldForm != _form)
            {
                ResetGestureState();

                if (_form == ErenForm.Titan)
                {
                    // Reset measured damage, not the personalized threshold.
                    _shiftPressure = 0f;
                    // Stability starts each Titan session at 100, whatever it was when the player
                    // last left Titan form.
                    _titanStability = 100f;

                    // Strict-mode memory must not carry across forms or native shrink/death resets.
                    _lastObservedTitanHealth = -1f;
                    // The value -1 means these health and arm figures have not been measured yet.
                    // A timestamp of -999 puts the last multiplier check far in the past.
                    _titanNativeMaxHealth = -1f;
                    _titanAppliedMaxHealth = -1f;
                    _lastTitanHealthMultiplierCheckAt = -999f;
                    _titanArmBaselineValid = false;
                    _titanArmBaselineLeft = -1f;
                    _titanArmBaselineRight = -1f;

                    // The same Human -> Titan hit that crossed the shift threshold can
                    // still be processed by the game after the avatar swap. Give Titan
                    // form a small protected re-entry window so that one hit cannot
                    // immediately zero Titan Stability and unshift the player.
                    ArmTitanStabilityGrace("entered Titan form");

                    LoggerInstance.Msg("State -> TITAN (v0.7.5; stable-neck refresh + ragdoll interop + middle-ground handling + Titan health scaling)");
                    // Health scaling and clearance-scale capture both run as delayed coroutines,
                    // after the new avatar has had time to settle.
                    MelonCoroutines.Start(ApplyTitanHealthMultiplierDelayed("Titan form entered"));
                    MelonCoroutines.Start(CaptureTitanClearanceScaleDelayed());
                }
                else if (_form == ErenForm.Human)
                {
                    // Do not carry the protection window back into Human form or
                    // into the next transformation. It is only for Titan re-entry.
                    _titanStabilityGraceUntil = -999f;
                    // Clearing this flag means the next Titan entry can log grace-window damage
                    // again.
                    _titanStabilityGraceLoggedDamage = false;

                    // The Human branch clears the same Titan bookkeeping as the Titan branch. This
                    // keeps stale values from one Titan session out of the next.
                    _lastObservedTitanHealth = -1f;
                    _titanNativeMaxHealth = -1f;
                    _titanAppliedMaxHealth = -1f;
                    _lastTitanHealthMultiplierCheckAt = -999f;
                    _titanArmBaselineValid = false;
                    _titanArmBaselineLeft = -1f;
                    _titanArmBaselineRight = -1f;
                    LoggerInstance.Msg("State -> HUMAN");

                    // Complete the Titan death sequence only after the avatar actually
                    // returns to Human, then let BONELAB's own player-death pipeline continue.
                    if (_titanDeathEjectPending)
                    {
                        // Human health is set first, and only then is the pending flag cleared and
                        // the retry timestamp pushed into the past. This runs only once the avatar
                        // is really Human.
                        ApplyPostTitanDeathHumanHealth();
                        _titanDeathEjectPending = false;
                        _lastTitanDeathEjectAttemptAt = -999f;
                        LoggerInstance.Msg("Titan death ejection complete: Human form restored before BONELAB respawn.");
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the rig or its avatar crate is missing or when reading it
        /// throws. Callers then get Other as the form.
        /// </summary>
        private string GetCurrentAvatarBarcode()
        {
            try
            {
                if (Player.RigManager == null || Player.RigManager.AvatarCrate == null)
                    return string.Empty;

                // A null barcode ID is returned as an empty string, so the comparisons above never
                // receive null.
                return Player.RigManager.AvatarCrate.Barcode.ID ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
