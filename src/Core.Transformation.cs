/*
 * Drives the player's switch between the human and Titan avatars, and tunes the Titan body after
 * it arrives. ChangeAvatarRoutine runs a timed effect sequence, checks that there is room for the
 * Titan before the swap, swaps and confirms the avatar, and then schedules follow-up work. If a
 * networked effect can be spawned, it hands the whole change to ChangeAvatarRoutineFusionSpawnable
 * instead. After a shift, a delayed rig refresh re-enables and un-ragdolls the physics rig, then
 * reapplies health and arm-response tuning. The shared fields _changingForm and
 * _pendingAvatarBarcode mark a change in progress; ApplyTitanHandlingStatAssist reads them to
 * decide whether an incoming avatar stat block is the Titan's.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace ErenTitanShifter;

public sealed partial class Core : MelonMod
{
    /// <summary>
    /// With refresh disabled and not forced, only the health and arm tuning run, after a delay;
    /// force skips the setting so the manual test always refreshes.
    /// </summary>
    private void ScheduleTitanRigRefresh(string reason, bool force = false)
    {
        if (!force &&
            (_titanRigRefreshEnabled == null ||
             !_titanRigRefreshEnabled.Value))
        {
            // The arm assist still needs a delayed pass here, because the refresh routine that
            // would normally apply it will not run.
            if (_titanHandlingAssistEnabled != null &&
                _titanHandlingAssistEnabled.Value)
                MelonCoroutines.Start(DelayedTitanArmAssistRoutine(reason));
            return;
        }

        // Runs as a coroutine so its waits do not block the caller; each call starts an
        // independent routine.
        MelonCoroutines.Start(TitanRigRefreshRoutine(reason, force));
    }

    private IEnumerator DelayedTitanArmAssistRoutine(string reason)
    {
        // Real-time wait, so the delay still elapses while game time is scaled or paused; it gives
        // the new avatar time to settle before tuning.
        yield return new WaitForSecondsRealtime(0.35f);
        ApplyTitanHealthMultiplier($"refresh disabled: {reason}");
        ApplyTitanArmResponseAssist($"refresh disabled: {reason}");
    }

    /// <summary>
    /// Manual trigger for the rig refresh; it passes force=true so it runs with no delay even when
    /// automatic refresh is off.
    /// </summary>
    private void TestTitanRigRefreshNow()
    {
        // Refuses unless both the tracked form and the live avatar barcode are the Titan, so a
        // stale _form alone cannot trigger a rig reset on another avatar.
        if (_form != ErenForm.Titan ||
            !string.Equals(GetCurrentAvatarBarcode(), TitanBarcode, StringComparison.Ordinal))
        {
            LoggerInstance.Warning(
                "RIG REFRESH TEST: manual refresh requires the Attack Titan to be the current avatar.");
            return;
        }

        ScheduleTitanRigRefresh("manual BoneMenu test", true);
    }

    /// <summary>
    /// Called again after every wait in the refresh and assist code, because the player may unshift
    /// or swap avatars while a coroutine is suspended.
    /// </summary>
    private bool IsTitanRigRefreshContextValid()
    {
        try
        {
            return _form == ErenForm.Titan &&
                   Player.RigManager != null &&
                   string.Equals(GetCurrentAvatarBarcode(), TitanBarcode, StringComparison.Ordinal);
        }
        catch
        {
            // Any exception while reading player or avatar state counts as an invalid context, so
            // callers simply skip their work.
            return false;
        }
    }

    // Gentle mode: TurnOnRig() -> UnRagdollRig(), then one settle pass.
    // Hard mode:
    //   PhysicsRig.ShutdownRig() -> short wait -> TurnOnRig() -> UnRagdollRig()
    // followed by one settle pass.
    private IEnumerator TitanRigRefreshRoutine(string reason, bool force)
    {
        // Without config entries the defaults are GENTLE mode, a 0.20 s delay and a 0.08 s
        // shutdown. Configured values are clamped, so a delay of 3 becomes 1 s and a shutdown of 0
        // becomes 0.02 s.
        bool hardReset = _titanRigRefreshHardReset != null &&
                         _titanRigRefreshHardReset.Value;
        // A forced refresh uses zero delay and so runs its first check on the frame it starts.
        float delay = force ? 0f :
            _titanRigRefreshDelay != null ?
                Mathf.Clamp(_titanRigRefreshDelay.Value, 0f, 1f) : 0.20f;
        float shutdownSeconds = _titanRigRefreshShutdownSeconds != null ?
            Mathf.Clamp(_titanRigRefreshShutdownSeconds.Value, 0.02f, 0.50f) : 0.08f;

        LoggerInstance.Msg(
            $"Titan rig refresh scheduled ({reason}): mode={(hardReset ? "HARD" : "GENTLE")}, " +
            $"delay={delay:F2}s, shutdown={shutdownSeconds:F2}s, force={force}.");
        if (delay > 0f)
            yield return new WaitForSecondsRealtime(delay);

        // If the impact system currently owns a ragdoll, this waits for it to release the rig
        // first, so the refresh does not un-ragdoll a body the impact system still controls.
        if (TryGetImpactRagdollLock(out bool impactOwnedRagdollForRigRefresh) &&
            impactOwnedRagdollForRigRefresh)
        {
            var waitForImpact = WaitForImpactRagdollRelease("Titan rig refresh: " + reason, 10f);
            while (waitForImpact.MoveNext())
                yield return waitForImpact.Current;
        }

        // Checked after all the waits above, since the avatar may have changed during them.
        if (!IsTitanRigRefreshContextValid())
        {
            LoggerInstance.Warning("Titan rig refresh skipped: Titan avatar/rig context changed before refresh began.");
            yield break;
        }

        // The rig read here is kept as a fallback for later passes, in case Player.PhysicsRig is
        // null at that point.
        PhysicsRig rig = Player.PhysicsRig;
        if (rig == null)
        {
            LoggerInstance.Warning("Titan rig refresh skipped: Player.PhysicsRig is null.");
            yield break;
        }

        // GENTLE mode runs two TurnOnRig/UnRagdollRig passes 0.10 s apart and never shuts the rig
        // down.
        if (!hardReset)
        {
            bool firstPassSucceeded = true;
            try
            {
                rig.TurnOnRig();
                rig.UnRagdollRig();
                LoggerInstance.Msg("Titan rig refresh GENTLE pass: TurnOnRig -> UnRagdollRig.");
            }
            catch (Exception ex)
            {
                firstPassSucceeded = false;
                LoggerInstance.Warning("Titan rig refresh GENTLE pass failed: " + ex.Message);
            }

            // Without a successful first pass there is nothing to settle; the tuning is skipped as
            // well.
            if (!firstPassSucceeded)
                yield break;

            // BoneLib may replace/refresh the player rig between schedule
            // and fire, so re-read before use.
            yield return new WaitForSecondsRealtime(0.10f);
            if (!IsTitanRigRefreshContextValid())
                yield break;

            try
            {
                // Reads the rig again because it may have been replaced during the wait; the
                // earlier reference is used only when the new read is null.
                PhysicsRig freshRig = Player.PhysicsRig ?? rig;
                freshRig.TurnOnRig();
                freshRig.UnRagdollRig();
                LoggerInstance.Msg("Titan rig refresh GENTLE settle pass complete.");
                ApplyTitanHealthMultiplier("after gentle rig refresh");
                ApplyTitanArmResponseAssist("after gentle rig refresh");
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Titan rig refresh GENTLE settle pass failed: " + ex.Message);
            }
            yield break;
        }

        // In HARD mode a failed ShutdownRig is only logged; recovery still runs so the rig is
        // turned back on either way.
        try
        {
            rig.ShutdownRig();
            LoggerInstance.Msg("Titan rig refresh HARD pass: ShutdownRig.");
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning("Titan rig refresh HARD ShutdownRig failed: " + ex.Message);
        }

        // The clamped shutdown time is how long the rig stays off before recovery.
        yield return new WaitForSecondsRealtime(shutdownSeconds);

        bool secondPassSucceeded = true;
        try
        {
            PhysicsRig freshRig = Player.PhysicsRig ?? rig;
            freshRig.TurnOnRig();
            freshRig.UnRagdollRig();
            LoggerInstance.Msg("Titan rig refresh HARD recovery: TurnOnRig -> UnRagdollRig.");
        }
        catch (Exception ex)
        {
            secondPassSucceeded = false;
            LoggerInstance.Warning("Titan rig refresh HARD recovery failed: " + ex.Message);
        }

        // Health and arm tuning are applied only after the settle pass, so they are skipped when
        // recovery fails.
        if (!secondPassSucceeded)
            yield break;

        // The settle pass repeats the recovery calls 0.10 s later, after the context check
        // confirms the Titan is still active.
        yield return new WaitForSecondsRealtime(0.10f);
        if (!IsTitanRigRefreshContextValid())
            yield break;

        try
        {
            PhysicsRig freshRig = Player.PhysicsRig ?? rig;
            freshRig.TurnOnRig();
            freshRig.UnRagdollRig();
            LoggerInstance.Msg("Titan rig refresh HARD settle pass complete.");
            ApplyTitanHealthMultiplier("after hard rig refresh");
            ApplyTitanArmResponseAssist("after hard rig refresh");
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning("Titan rig refresh HARD settle pass failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Scales both hands' arm multiplier from a baseline captured on the first valid call. With a
    /// baseline of 1.0 and a setting of 1.5, every call sets 1.5, so repeated calls do not compound
    /// to 2.25.
    /// </summary>
    private void ApplyTitanArmResponseAssist(string reason)
    {
        if (_titanHandlingAssistEnabled == null ||
            !_titanHandlingAssistEnabled.Value)
            return;

        if (!IsTitanRigRefreshContextValid())
            return;

        try
        {
            // Scales PhysHand.armInternalMult only; PhysLimb spring,
            // damping and forces are left alone.
            float responseMultiplier = Mathf.Clamp(
                _titanArmResponseMultiplier.Value,
                1f,
                1.75f);

            // Either hand may be missing; a missing hand is stored as a -1 baseline and skipped.
            PhysHand leftHand = Player.LeftHand?.physHand;
            PhysHand rightHand = Player.RightHand?.physHand;

            // The baseline is captured only once, because later reads would return values this
            // method has already scaled.
            if (!_titanArmBaselineValid)
            {
                _titanArmBaselineLeft = leftHand != null ?
                    leftHand.armInternalMult : -1f;
                _titanArmBaselineRight = rightHand != null ?
                    rightHand.armInternalMult : -1f;
                // The baseline counts as valid when at least one hand was read, so a capture with
                // no hands is retried on the next call.
                _titanArmBaselineValid =
                    _titanArmBaselineLeft >= 0f ||
                    _titanArmBaselineRight >= 0f;
            }

            // A hand is scaled only if it had a baseline; a hand that appears later is left at its
            // own value.
            if (_titanArmBaselineLeft >= 0f && leftHand != null)
            {
                leftHand.armInternalMult = _titanArmBaselineLeft * responseMultiplier;
            }

            if (_titanArmBaselineRight >= 0f && rightHand != null)
            {
                rightHand.armInternalMult = _titanArmBaselineRight * responseMultiplier;
            }

            LoggerInstance.Msg(
                $"Titan handling arm response applied ({reason}): x{responseMultiplier:0.00}, " +
                $"L={(leftHand != null ? leftHand.armInternalMult : -1f):0.00}, " +
                $"R={(rightHand != null ? rightHand.armInternalMult : -1f):0.00}. " +
                "No direct PhysLimb force/spring/damping patch is installed.");
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning("Titan arm response assist failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Static so it can be called from outside without an instance; it reaches mod state through
    /// Instance and does nothing before that is set or when the assist is off. Only _agility is
    /// written; the speed, strength and mass values are read just for the log.
    /// </summary>
    internal static void ApplyTitanHandlingStatAssist(Avatar avatar)
    {
        Core core = Instance;
        if (core == null || avatar == null)
            return;

        if (core._titanHandlingAssistEnabled == null ||
            !core._titanHandlingAssistEnabled.Value)
            return;

        // While a managed transform targets a non-Titan avatar, leave the
        // incoming stat block alone.
        bool managedTitanArrival =
            core._changingForm &&
            string.Equals(core._pendingAvatarBarcode, TitanBarcode, StringComparison.Ordinal);
        // A change is in progress with a target set; if that target is not the Titan, the incoming
        // stat block belongs to another avatar and is left alone.
        bool managedTransformActive =
            core._changingForm &&
            !string.IsNullOrWhiteSpace(core._pendingAvatarBarcode);
        // When no change is running, the live barcode decides instead, which covers Titan loads
        // that do not come from this routine.
        if (managedTransformActive && !managedTitanArrival)
            return;

        bool statBlockIsTitan = string.Equals(
            core.GetCurrentAvatarBarcode(), TitanBarcode, StringComparison.Ordinal);
        // Continues only if a Titan shift is pending or the current avatar is already the Titan.
        if (!managedTitanArrival && !statBlockIsTitan)
            return;

        try
        {
            // Tells the live avatar's stat block apart from other Avatar records, by object or by
            // GameObject.
            bool activeAvatarRecord = false;
            try
            {
                Avatar active = Player.Avatar;
                activeAvatarRecord = active != null &&
                    (avatar == active ||
                     avatar.gameObject == active.gameObject);
            }
            catch
            {
                // A missing/new player stat block is valid during early
                // load; the barcode test above is then the only authority.
            }

            float incomingMass = avatar._massTotal;
            // Once the Titan is current, only its active record is tuned; any other Avatar passed
            // in is ignored.
            if (statBlockIsTitan && !activeAvatarRecord)
                return;

            // While a Titan shift is pending and the swap is not yet visible, a record that is not
            // the active one is accepted only if its mass is at least 500 kg. For example, 80 kg
            // is skipped and 900 kg is tuned.
            if (managedTitanArrival &&
                !statBlockIsTitan &&
                !activeAvatarRecord &&
                incomingMass < 500f)
                return;

            float originalAgility = avatar._agility;
            float originalSpeed = avatar._speed;
            float originalUpper = avatar._strengthUpper;
            float originalLower = avatar._strengthLower;
            // The configured agility is clamped to 0.90–2.25 and written as an absolute value, not
            // scaled, so repeated passes give the same result.
            float target = Mathf.Clamp(core._titanAgilityTarget.Value, 0.90f, 2.25f);

            avatar._agility = target;

            // Counts passes and stamps them with unscaled time, so the log shows how often the
            // game rebuilt the stat block.
            core._titanHandlingStatPassSerial++;
            core._lastTitanHandlingStatPassAt = Time.unscaledTime;
            core.LoggerInstance.Msg(
                $"Titan handling native stat pass #{core._titanHandlingStatPassSerial}: agility {originalAgility:0.000}->{avatar._agility:0.000}; " +
                $"mass={incomingMass:0.0} kg, speed={originalSpeed:0.000}, upper/lower strength={originalUpper:0.0}/{originalLower:0.0} preserved.");
        }
        catch (Exception ex)
        {
            core.LoggerInstance.Warning("Titan middle-ground agility assist failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Ignored while another change is running or when not in Titan form, so two swap coroutines
    /// cannot overlap.
    /// </summary>
    private void BeginUnshift(string cause)
    {
        if (_changingForm || _form != ErenForm.Titan)
            return;

        MelonCoroutines.Start(
            ChangeAvatarRoutine(HumanBarcode, false, cause));
    }

    // ------------------------------------------------------------------
    // Transformation
    // ------------------------------------------------------------------

    private IEnumerator ChangeAvatarRoutine(
        string targetBarcode,
        bool becomingTitan,
        string cause)
    {
        // Sets the busy flag and pending target first; ApplyTitanHandlingStatAssist reads both
        // while the swap is in flight.
        _changingForm = true;
        _changeStartedAt = Time.unscaledTime;
        _pendingAvatarBarcode = targetBarcode;
        // Cleared here so the confirmation step below cannot pass on a value left over from an
        // earlier change.
        _avatarWaitReachedTarget = false;
        ResetGestureState();

        LoggerInstance.Msg(
            becomingTitan ? "SHIFT requested (" + cause + ")" : "UNSHIFT requested (" + cause + ")");

        // Only shifts into the Titan can count as injury shifts; the cinematic prelude also needs
        // its setting on.
        bool injuryCause = becomingTitan && IsInjuryShiftCause(cause);
        bool injuryCinematic = injuryCause &&
                               _injuryCinematicShiftEnabled.Value;

        // Starts a separate guard coroutine that runs alongside this sequence.
        if (injuryCause)
            MelonCoroutines.Start(GuardInjuryShiftAgainstDeathRagdoll());

        // If a networked effect is available and spawns, the Fusion routine below takes over the
        // whole change; if the spawn fails, the local effects are used.
        if (TryGetFusionFxSpawnable(becomingTitan,
                                    out string fusionBarcode,
                                    out float fusionLifetimeSeconds))
        {
            // Shift effects are anchored at human size; unshift effects use the Titan effect
            // scale, clamped to 1–8.
            float fxScale = becomingTitan ?
                1f : Mathf.Clamp(_titanVfxScale.Value, 1f, 8f);
            Vector3 fxOrigin = GetEffectAnchor(fxScale);

            if (TrySpawnFusionNetworkFx(
                    fusionBarcode,
                    fxOrigin,
                    Quaternion.identity,
                    fusionLifetimeSeconds,
                    becomingTitan))
            {
                // The nested routine is stepped inside this coroutine, so the busy flag and
                // pending target stay set until it returns.
                var fusionRoutine =
                    ChangeAvatarRoutineFusionSpawnable(
                        targetBarcode, becomingTitan, cause);
                while (fusionRoutine.MoveNext())
                    yield return fusionRoutine.Current;

                yield break;
            }
            else
            {
                LoggerInstance.Warning(
                    "Fusion FX spawn request failed; using local VFX/SFX fallback.");
            }
        }


        // Local Titan shift: optional injury prelude or charge cues, a space check, the blast, a
        // second space check, then the swap.
        if (becomingTitan)
        {
            Vector3 origin = BoneLib.Player.Head != null ?
                BoneLib.Player.Head.position : Vector3.zero;

            Vector3 humanOrigin = GetEffectAnchor(1.0f);
            float swapDelay;

            if (injuryCinematic)
            {
                var cinematic = InjuryShiftCinematicPrelude();
                while (cinematic.MoveNext())
                {
                    yield return cinematic.Current;

                    // Re-test clearance after every prelude step; abort if
                    // there is no room for the Titan.
                    if (_titanClearanceCheckEnabled != null &&
                        _titanClearanceCheckEnabled.Value &&
                        !TryValidateCurrentTitanShiftSpace(
                            false,
                            out string preludeIssue))
                    {
                        AbortPendingTitanShiftForNoSpace(
                            cause,
                            "injury buildup",
                            preludeIssue);
                        yield break;
                    }
                }

                // The cinematic path uses its clamped duration as swapDelay, so the non-cinematic
                // post-burst pause below does not apply to it.
                swapDelay = Mathf.Clamp(_injuryCinematicDuration.Value, 0.8f, 6f);
                humanOrigin = GetEffectAnchor(1.0f);
            }
            else
            {
                // A cause containing "finger", in any case, plays the bite cue; every other cause
                // uses the lighter tease cue.
                if (cause.IndexOf("finger", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Core.SfxSystem.Play("bite", origin, 0.95f, 1.0f);
                    Core.VfxSystem.SpawnSparkBurst(origin, 1.0f, 18);
                    Core.VfxSystem.SpawnExternal("shift_start", origin, 1.0f, 3.0f);
                }
                else
                {
                    Core.SfxSystem.Play("tease", origin, 0.75f, 0.92f);
                    if (!Core.VfxSystem.SpawnExternal("tease", humanOrigin, 1.0f, 2.5f))
                        Core.VfxSystem.SpawnTeasePulse(humanOrigin, 1.0f);
                }

                HapticBoth(0.28f);
                // Uses the same charge and blast times as the network path, so local and network
                // shifts stay in step.
                yield return new WaitForSecondsRealtime(FusionShiftChargeTime);

                Core.SfxSystem.Play("charge", humanOrigin, 0.95f, 1.0f);
                SpawnShiftYellowLight(
                    humanOrigin + Vector3.up * 0.35f,
                    16.0f,
                    12.0f,
                    0.14f);
                Core.VfxSystem.SpawnLightningBurst(humanOrigin, 1.15f, 2);
                Core.VfxSystem.SpawnFlash(humanOrigin, 7.0f, 5.0f, 0.08f);
                Core.VfxSystem.SpawnExternal("shift_charge", humanOrigin, 1.1f, 3.5f);

                yield return new WaitForSecondsRealtime(0.085f);

                Core.VfxSystem.SpawnLightningBurst(humanOrigin, 1.45f, 4);
                Core.VfxSystem.SpawnSparkBurst(humanOrigin, 1.35f, 34);
                HapticBoth(0.6f);

                yield return new WaitForSecondsRealtime(0.085f);

                swapDelay = FusionShiftBlastTime;
            }

            // Checked before the blast effects fire, so an aborted shift shows no blast; the
            // second argument passed is true.
            if (!TryPrepareTitanShiftSpace(
                    "pre-blast",
                    true,
                    out string preBlastIssue))
            {
                AbortPendingTitanShiftForNoSpace(
                    cause,
                    "pre-blast",
                    preBlastIssue);
                yield break;
            }

            // Re-anchored because the player may have moved during the waits above.
            humanOrigin = GetEffectAnchor(1.0f);

            Core.SfxSystem.Play("blast", humanOrigin, 1.0f, 1.0f);
            Core.SfxSystem.Play("steam", humanOrigin,
                                injuryCinematic ? 0.72f : 0.55f,
                                injuryCinematic ? 0.96f : 1.08f);
            SpawnShiftYellowLight(
                humanOrigin + Vector3.up * 0.8f,
                injuryCinematic ? 72.0f : 64.0f,
                27.0f,
                0.38f);
            Core.VfxSystem.SpawnFlash(
                humanOrigin, 30.0f, 11.0f, 0.18f);

            bool externalShiftBlast = Core.VfxSystem.SpawnExternal(
                "shift_blast", humanOrigin, 1.75f, 5.5f);
            if (!externalShiftBlast)
                Core.VfxSystem.SpawnSteamBurst(
                    humanOrigin, 1.75f, 75);
            Core.VfxSystem.SpawnShockwave(
                humanOrigin - Vector3.up * 0.7f, 1.65f);
            Core.VfxSystem.SpawnLightningBurst(
                humanOrigin, 1.8f, 6);

            HapticBoth(1.0f);

            if (injuryCinematic)
            {
                yield return new WaitForSecondsRealtime(0.12f);
            }
            else
            {
                // Only the part of the configured pause beyond the blast time already spent is
                // waited. With a 0.6 s setting and a shorter blast time, the difference is waited;
                // if the blast time is at least 0.6, there is no wait.
                float postBurstPause = Mathf.Clamp(_shiftSwapDelay.Value,
                                                   0.24f,
                                                   1.2f);
                if (postBurstPause > swapDelay)
                    yield return new WaitForSecondsRealtime(postBurstPause - swapDelay);
            }

            // Checked a second time right before the swap, since the area may have changed during
            // the pause.
            if (!TryPrepareTitanShiftSpace(
                    "pre-swap",
                    true,
                    out string preSwapIssue))
            {
                AbortPendingTitanShiftForNoSpace(
                    cause,
                    "pre-swap",
                    preSwapIssue);
                yield break;
            }

            // A swap that fails to start clears the busy flag so a later change can begin.
            if (!TrySwapAvatar(targetBarcode))
            {
                _changingForm = false;
                yield break;
            }

            // Nested wait that sets _avatarWaitReachedTarget; 3.0 is passed as its time argument.
            yield return ConfirmAvatarSwapWithSingleRetry(targetBarcode, 3.0f);
            if (!_avatarWaitReachedTarget)
            {
                LoggerInstance.Error(
                    "Avatar swap never reached requested barcode after retry: " + targetBarcode);
                _changingForm = false;
                _pendingAvatarBarcode = string.Empty;
                yield break;
            }

            // Form state is updated from the avatar that is actually worn before the rig refresh
            // and health steps rely on it.
            RefreshFormFromCurrentAvatar();
            ScheduleTitanRigRefresh("post-shift: " + cause);

            if (_shiftRestoresFullHealth.Value)
                RestoreFullHealth("shift complete");

            if (injuryCause)
            {
                RecoverRigForInjuryShift(
                    "injury shift complete",
                    true);
            }

            // Arrival effects use the clamped Titan scale, so a setting of 12 becomes 8.
            float arriveTitanScale =
                Mathf.Clamp(_titanVfxScale.Value, 1.0f, 8.0f);
            Vector3 titanOrigin = GetEffectAnchor(arriveTitanScale);
            // The local steam burst is a fallback only when both the external arrival effect and
            // the earlier external blast are missing.
            if (!Core.VfxSystem.SpawnExternal(
                    "titan_arrival",
                    titanOrigin,
                    arriveTitanScale,
                    7.0f) &&
                !externalShiftBlast)
            {
                Core.VfxSystem.SpawnSteamBurst(
                    titanOrigin, arriveTitanScale, 115);
            }
            Core.VfxSystem.SpawnLightningBurst(
                titanOrigin, arriveTitanScale, 8);
            Core.VfxSystem.SpawnShockwave(
                titanOrigin - Vector3.up * (0.6f * arriveTitanScale),
                arriveTitanScale);
            Core.VfxSystem.SpawnFlash(
                BoneLib.Player.Head != null ?
                    BoneLib.Player.Head.position : titanOrigin,
                18.0f,
                16.0f * arriveTitanScale,
                0.12f);

            if (_titanArrivalRoar.Value)
            {
                yield return new WaitForSecondsRealtime(0.10f);
                Core.SfxSystem.Play(
                    "roar",
                    BoneLib.Player.Head != null ?
                        BoneLib.Player.Head.position : titanOrigin,
                    1.0f,
                    0.92f);
                HapticBoth(0.55f);
            }
        }
        else
        {
            // Capture the rig state before the swap; the replacement human
            // avatar is recovered separately in SchedulePostAvatarRigRecovery().
            bool rigRagdolledAtUnshift = IsPhysicsRigRagdolled();
            // Ragdoll and impact-lock state are captured while the Titan is still worn, since the
            // swap replaces the rig that held them.
            bool impactOwnedRagdollAtUnshift =
                TryGetImpactRagdollLock(out bool impactOwnedRagdoll) &&
                impactOwnedRagdoll;
            float unshiftScale =
                Mathf.Clamp(_titanVfxScale.Value, 1.0f, 8.0f);
            Vector3 titanOrigin = GetEffectAnchor(unshiftScale);
            Core.SfxSystem.Play("unshift", BoneLib.Player.Head != null
                ? BoneLib.Player.Head.position : titanOrigin, 0.95f, 1.0f);
            Core.SfxSystem.Play("steam", titanOrigin, 0.85f, 0.88f);
            bool externalUnshift = Core.VfxSystem.SpawnExternal(
                "unshift", titanOrigin, unshiftScale, 6.5f);
            if (!externalUnshift)
                Core.VfxSystem.SpawnSteamBurst(titanOrigin, unshiftScale, 135);
            Core.VfxSystem.SpawnLightningBurst(titanOrigin,
                                               unshiftScale * 0.75f,
                                               3);
            HapticBoth(0.48f);

            bool titanDeathEject = IsTitanDeathEjectCause(cause);
            // Death ejects swap almost immediately; otherwise the configured delay is clamped to
            // 0.3–1.5 s.
            float swapDelay = titanDeathEject
                ? 0.02f
                : Mathf.Clamp(_unshiftSwapDelay.Value, 0.3f, 1.5f);
            // The flash fires shortly before the swap: 30% of the delay, capped at 0.12 s. A 0.3 s
            // delay waits 0.21 s, flashes, then waits 0.09 s; a 1.0 s delay waits 0.88 s, then
            // 0.12 s.
            float flashLead = titanDeathEject
                ? 0f
                : Mathf.Min(0.12f, swapDelay * 0.3f);
            // Skips the wait when nothing is left, as in a death eject with 0.02 − 0 still
            // positive but tiny.
            if (swapDelay - flashLead > 0f)
                yield return new WaitForSecondsRealtime(swapDelay - flashLead);

            Vector3 humanFlashOrigin = BoneLib.Player.Head != null
                ? BoneLib.Player.Head.position : titanOrigin;
            Core.VfxSystem.SpawnFlash(humanFlashOrigin, 20f, 12f, 0.16f);
            Core.VfxSystem.SpawnLightningBurst(humanFlashOrigin, 1.8f, 4);

            // The lead time is zero for a death eject, so the swap follows the flash directly.
            yield return new WaitForSecondsRealtime(flashLead);

            if (!TrySwapAvatar(targetBarcode))
            {
                _changingForm = false;
                yield break;
            }

            yield return ConfirmAvatarSwapWithSingleRetry(targetBarcode, 3.0f);
            if (!_avatarWaitReachedTarget)
            {
                LoggerInstance.Error(
                    "Avatar swap never reached requested barcode after retry: " + targetBarcode);
                _changingForm = false;
                _pendingAvatarBarcode = string.Empty;
                yield break;
            }

            RefreshFormFromCurrentAvatar();

            // Rig recovery for the new human avatar is scheduled only when the Titan was dead,
            // ragdolled or held by the impact lock.
            if (titanDeathEject || rigRagdolledAtUnshift || impactOwnedRagdollAtUnshift)
            {
                SchedulePostAvatarRigRecovery("post-unshift: " + cause);
            }

            // Prefer the external human-emerge effect; fall back to the
            // local one when it is unavailable.
            titanOrigin = GetEffectAnchor(1.0f);
            if (!Core.VfxSystem.SpawnExternal(
                    "human_emerge",
                    titanOrigin,
                    1.0f,
                    4.0f))
            {
                Core.VfxSystem.SpawnHumanEmergeFallback(
                    titanOrigin, !externalUnshift);
            }
            Core.VfxSystem.SpawnShockwave(
                titanOrigin - Vector3.up * 0.65f, 0.75f);
        }

        // Normal completion clears the busy state; the shift and stability values are reset only
        // after a shift into the Titan.
        _changingForm = false;
        _pendingAvatarBarcode = string.Empty;

        if (becomingTitan)
        {
            _shiftPressure = 0.0f;
            _titanStability = 100.0f;
        }
    }

    /// <summary>
    /// Network-effect version of the change. The timing follows delays built into the spawned
    /// effect, and safety is checked between cues instead of spawning local effects. It shares the
    /// swap, confirm and refresh steps with ChangeAvatarRoutine and clears the busy flag itself on
    /// every completing path.
    /// </summary>
    private IEnumerator ChangeAvatarRoutineFusionSpawnable(
        string targetBarcode,
        bool becomingTitan,
        string cause)
    {
        // Calculated before the branch because the shift completion step needs it for rig
        // recovery.
        bool injuryCause = becomingTitan && IsInjuryShiftCause(cause);

        LoggerInstance.Msg(
            becomingTitan ?
                "Fusion network FX SHIFT" :
                "Fusion network FX UNSHIFT");

        if (becomingTitan)
        {
            HapticBoth(
                cause.IndexOf("finger", StringComparison.OrdinalIgnoreCase) >= 0 ?
                    0.28f : 0.18f);

            bool injuryCinematic =
                IsInjuryShiftCause(cause) &&
                _injuryCinematicShiftEnabled.Value;

            // The injury cinematic uses its own duration clamped to 0.8–6 s; normal shifts use the
            // swap delay clamped to 0.24–1.2 s.
            float delay = injuryCinematic ?
                Mathf.Clamp(_injuryCinematicDuration.Value, 0.8f, 6f) :
                Mathf.Clamp(_shiftSwapDelay.Value, 0.24f, 1.2f);

            if (injuryCinematic)
            {
                float elapsed = 0f;
                while (elapsed < delay)
                {
                    // The delay is already at least 0.8 s, so this is elapsed/delay. With delay
                    // 1.0, the steps are 0.35, 0.35 and 0.30 s, haptics are 0.16, about 0.33 and
                    // about 0.50, and safety is checked three times.
                    float progress =
                        Mathf.Clamp01(elapsed /
                            Mathf.Max(0.8f, delay));

                    HapticBoth(Mathf.Lerp(0.16f, 0.65f, progress));

                    // Each step is capped at 0.35 s, so safety is re-checked at least that often
                    // during the buildup.
                    float step = Mathf.Min(
                        0.35f,
                        delay - elapsed);

                    // Guards against a zero-length step, which would otherwise loop without
                    // advancing.
                    if (step <= 0f)
                        break;

                    yield return new WaitForSecondsRealtime(step);
                    elapsed += step;

                    if (!ContinuePendingTitanShiftIfSafe(
                            cause,
                            "Fusion injury buildup"))
                        yield break;
                }
            }
            else
            {
                // These offsets must match the delays baked into the
                // ErenShiftFX prefab: charge, intensify, blast, then swap.
                float blastElapsed = Mathf.Max(
                    Core.FusionShiftBlastTime,
                    delay);
                LoggerInstance.Msg(
                    $"Fusion shift sequence: start={Core.FusionShiftStartTime:F3}s, " +
                    $"charge={Core.FusionShiftChargeTime:F3}s, " +
                    $"intensify={Core.FusionShiftIntensifyTime:F3}s, " +
                    $"blast={Core.FusionShiftBlastTime:F3}s, " +
                    $"swap={blastElapsed:F3}s. " +
                    $"Bake the same delays into ErenShiftFX with the Fusion " +
                    $"Transformation Builder.");

                // Each cue waits only up to its own time from the running total; a cue not later
                // than the running total is skipped without a wait or check.
                float currentElapsed = 0f;

                if (Core.FusionShiftChargeTime > currentElapsed)
                {
                    yield return new WaitForSecondsRealtime(
                        Core.FusionShiftChargeTime - currentElapsed);
                    currentElapsed = Core.FusionShiftChargeTime;

                    if (!ContinuePendingTitanShiftIfSafe(
                            cause,
                            "Fusion charge cue"))
                        yield break;
                }

                HapticBoth(0.28f);

                if (Core.FusionShiftIntensifyTime > currentElapsed)
                {
                    yield return new WaitForSecondsRealtime(
                        Core.FusionShiftIntensifyTime - currentElapsed);
                    currentElapsed = Core.FusionShiftIntensifyTime;

                    if (!ContinuePendingTitanShiftIfSafe(
                            cause,
                            "Fusion intensify cue"))
                        yield break;
                }

                HapticBoth(0.60f);

                if (Core.FusionShiftBlastTime > currentElapsed)
                {
                    yield return new WaitForSecondsRealtime(
                        Core.FusionShiftBlastTime - currentElapsed);
                    currentElapsed = Core.FusionShiftBlastTime;

                    if (!ContinuePendingTitanShiftIfSafe(
                            cause,
                            "Fusion blast cue"))
                        yield break;
                }

                HapticBoth(1.0f);

                // The swap happens at the later of the blast time and the configured delay, so a
                // longer setting adds a pause after the blast.
                if (blastElapsed > currentElapsed)
                {
                    yield return new WaitForSecondsRealtime(
                        blastElapsed - currentElapsed);
                    currentElapsed = blastElapsed;

                    if (!ContinuePendingTitanShiftIfSafe(
                            cause,
                            "Fusion pre-swap wait"))
                        yield break;
                }
            }

            if (injuryCinematic)
                HapticBoth(1.0f);

            // Final space check right before the swap, the same as the local pre-swap check.
            if (!TryPrepareTitanShiftSpace(
                    "Fusion pre-swap",
                    true,
                    out string fusionPreSwapIssue))
            {
                AbortPendingTitanShiftForNoSpace(
                    cause,
                    "Fusion pre-swap",
                    fusionPreSwapIssue);
                yield break;
            }

            if (!TrySwapAvatar(targetBarcode))
            {
                _changingForm = false;
                yield break;
            }

            yield return ConfirmAvatarSwapWithSingleRetry(targetBarcode, 3.0f);
            if (!_avatarWaitReachedTarget)
            {
                LoggerInstance.Error(
                    "Avatar swap never reached requested barcode after retry: " + targetBarcode);
                _changingForm = false;
                _pendingAvatarBarcode = string.Empty;
                yield break;
            }

            RefreshFormFromCurrentAvatar();
            ScheduleTitanRigRefresh("post-Fusion-shift: " + cause);

            // Network-effect flags are cleared after a completed shift so the next shift starts
            // without them.
            _cancelNextFusionShiftFxSpawnForSafety = false;
            _activeFusionShiftFxValid = false;

            if (_shiftRestoresFullHealth.Value)
                RestoreFullHealth("Fusion shift complete");

            if (injuryCause)
            {
                RecoverRigForInjuryShift(
                    "Fusion injury shift complete",
                    true);
            }

            _shiftPressure = 0.0f;
            _titanStability = 100.0f;

            _changingForm = false;
            _pendingAvatarBarcode = string.Empty;
            yield break;
        }

        // Capture the rig state before the swap.
        bool rigRagdolledAtUnshift = IsPhysicsRigRagdolled();
        // Captured before the swap, as in the local unshift, because the swap replaces this rig.
        bool impactOwnedRagdollAtUnshift =
            TryGetImpactRagdollLock(out bool impactOwnedRagdoll) &&
            impactOwnedRagdoll;

        // Unshift sound comes from the spawned network effect, so only haptics play locally here.
        HapticBoth(0.48f);
        LoggerInstance.Msg(
            "Fusion unshift audio is prefab-authored; v0.6.3 expects direct " +
            "Play-On-Awake Unshift + Steam AudioSources from Fusion " +
            "Transformation Builder v1.1.");

        // Uses the same delay rule as the local unshift, but without the flash lead, since the
        // network effect supplies the visuals.
        bool titanDeathEject = IsTitanDeathEjectCause(cause);
        float swapDelay = titanDeathEject
            ? 0.02f
            : Mathf.Clamp(_unshiftSwapDelay.Value,
                          0.3f, 1.5f);

        yield return new WaitForSecondsRealtime(swapDelay);

        if (!TrySwapAvatar(targetBarcode))
        {
            _changingForm = false;
            yield break;
        }

        yield return ConfirmAvatarSwapWithSingleRetry(targetBarcode, 3.0f);
        if (!_avatarWaitReachedTarget)
        {
            LoggerInstance.Error(
                "Avatar swap never reached requested barcode after retry: " + targetBarcode);
            _changingForm = false;
            _pendingAvatarBarcode = string.Empty;
            yield break;
        }

        RefreshFormFromCurrentAvatar();

        // Recovery runs only for a dead, ragdolled or impact-locked Titan, matching the local
        // unshift.
        if (titanDeathEject || rigRagdolledAtUnshift ||
            impactOwnedRagdollAtUnshift)
        {
            SchedulePostAvatarRigRecovery(
                "post-Fusion-unshift: " + cause);
        }

        // Ends the unshift; unlike a shift, it leaves the shift and stability values as they are.
        _changingForm = false;
        _pendingAvatarBarcode = string.Empty;
    }
}
