/*
 * Decides whether a Titan-sized body fits where the Human player stands before the avatar swap,
 * and recovers the physics rig from ragdoll or death around the swap. BeginShiftToTitan calls
 * TryPrepareTitanShiftSpace, which uses TryFindTitanShiftPlacement to test stacked overlap
 * capsules at the feet. If they are blocked, it searches rings of nearby same-level ground,
 * teleports there and revalidates, or hands off to FailShiftForNoSpace. During a shift,
 * ContinuePendingTitanShiftIfSafe can abort and cancel the Fusion effect entity. Separate
 * coroutines and per-frame methods handle ragdoll recovery, a time-limited injury-shift guard,
 * passive steam healing and shift-pressure decay. They share _form, _changingForm, _lastDamageAt
 * and _titanClearanceLearnedScale, which CaptureTitanClearanceScaleDelayed refreshes from the live
 * Titan avatar's renderer bounds.
 */
using Il2CppSLZ.Marrow;
using MelonLoader;
using System;
using System.Collections;
using UnityEngine;
using BoneLib;

namespace ErenTitanShifter
{
    public sealed partial class Core : MelonMod
    {
        /// <summary>
        /// Coroutine that waits out any impact ragdoll, then makes two TurnOnRig/UnRagdollRig
        /// passes 0.12 s apart. _impactRagdollRecoveryScheduled stays raised for the whole run and
        /// is cleared on every exit path: a null rig, a failed first pass, or completion.
        /// </summary>
        private IEnumerator RecoverPlayerRigAfterAvatarSwap(string reason)
        {
            // Raised before the first yield so the flag is already set while the release wait
            // runs.
            _impactRagdollRecoveryScheduled = true;

            // A rig can settle ragdolled for a few frames after a Titan swap/teleport.
            // Wait for that transition, then force a clean switch-on/switch-off so
            // BONELAB registers a real ragdoll state change.
            IEnumerator wait = WaitForImpactRagdollRelease(reason, 10f);
            // The inner enumerator is stepped by hand so its waits run inside this coroutine, with
            // each value it yields forwarded unchanged, instead of starting a second coroutine.
            while (wait.MoveNext())
            {
                yield return wait.Current;
            }
            // Realtime waits ignore Time.timeScale, so slow motion during a shift does not stretch
            // the recovery.
            yield return new WaitForSecondsRealtime(0.05f);

            PhysicsRig rig = null;
            // C# does not allow yield return inside a try that has a catch. The two passes
            // therefore sit in separate try blocks around the 0.12 s wait, and this flag carries
            // the first pass's outcome across it.
            bool firstPassSucceeded = false;
            try
            {
                // Read only after the wait, so a rig replaced during the ragdoll transition is the
                // one that gets switched on.
                rig = BoneLib.Player.PhysicsRig;
                if (rig == null)
                {
                    LoggerInstance.Warning($"Post-avatar ragdoll recovery skipped ({reason}): PhysicsRig is null.");
                    _impactRagdollRecoveryScheduled = false;
                    yield break;
                }

                rig.TurnOnRig();      // switch rig back on first
                rig.UnRagdollRig();   // then explicitly switch off ragdoll
                firstPassSucceeded = true;
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning($"Post-avatar ragdoll recovery initial pass failed ({reason}): {ex.Message}");
            }

            // A first pass that threw skips the settle pass entirely; the flag is cleared so a
            // later recovery can be scheduled.
            if (!firstPassSucceeded)
            {
                _impactRagdollRecoveryScheduled = false;
                yield break;
            }

            // Give the new avatar/rig a short settle window, then confirm the rig is
            // actually out of ragdoll before any forms are swapped.
            yield return new WaitForSecondsRealtime(0.12f);
            try
            {
                // Re-read after the settle wait because the avatar may have replaced the rig; if
                // the player accessor now reads null, the rig from the first pass is reused.
                PhysicsRig currentRig = BoneLib.Player.PhysicsRig ?? rig;
                currentRig.TurnOnRig();
                currentRig.UnRagdollRig();
                LoggerInstance.Msg($"Post-avatar ragdoll recovery complete ({reason}): TurnOnRig -> UnRagdollRig -> settle.");
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning($"Post-avatar ragdoll recovery settle pass failed ({reason}): {ex.Message}");
            }

            // Also reached when the settle pass threw, because the catch only logs and falls
            // through.
            _impactRagdollRecoveryScheduled = false;
        }
    
        /// <summary>
        /// Restores the PhysicsRig after a transformation. Injury shifts explicitly
        /// force this because BONELAB can leave the newly enabled Titan avatar torn
        /// down and ragdolled even while the Player_Health object still exists.
        /// </summary>
        private void RecoverRigForInjuryShift(string reason, bool forceUnragdoll)
        {
            try
            {
                Player_Health health = GetPlayerHealth();
                PhysicsRig rig = BoneLib.Player.PhysicsRig;
                bool wasRagdolled = IsPhysicsRigRagdolled();
                // Counts as locked only when the lock can be read and reports true. A read that
                // fails is treated as no lock, so recovery proceeds.
                bool impactLockActive = TryGetImpactRagdollLock(out bool locked) && locked;

                // Never fight a deliberate knockdown/grab. In a lethal shift the
                // forced recovery runs before the delayed Titan avatar swap.
                if (rig != null && (forceUnragdoll || wasRagdolled) && !impactLockActive)
                {
                    // TurnOnRig runs before UnRagdollRig, the same order the recovery coroutine
                    // uses.
                    rig.TurnOnRig();
                    rig.UnRagdollRig();
                }

                // Native Marrow death/eject can set Player_Health.isDead even when curr_Health
                // remains positive. Restore only the player's Health object here; do not force
                // Player_Health.isDead back to false or teleport the torso away from the seat.
                if (_shiftRestoresFullHealth.Value && health != null &&
                    (forceUnragdoll || health.curr_Health <= 0.01f ||
                     health.curr_Health < health.max_Health - 0.01f))
                {
                    // Heals when recovery is forced, when health is at or under 0.01, or when it
                    // is more than 0.01 below maximum. With max 100, health 99.995 is left alone
                    // unless forced, while 99.9 is restored.
                    health.SetFullHealth();
                }

                // Logs whenever recovery was asked for or a ragdoll was seen, including when an
                // active impact lock stopped the unragdoll above.
                if (rig != null && (forceUnragdoll || wasRagdolled))
                {
                    LoggerInstance.Msg(
                        $"Shift death/ragdoll recovery ({reason}): " +
                        $"wasRagdolled={wasRagdolled}, health={(health != null ? health.curr_Health.ToString("0.0") : "n/a")}.");
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning($"Shift death/ragdoll recovery failed ({reason}): {ex.Message}");
            }
        }
    
        /// <summary>
        /// Short, least-privilege monitor for cinematic injury-shifts. It only acts
        /// when a death or ragdoll state appears after the physical shift began; it
        /// never changes normal form restore or Steam healing behaviour.
        /// </summary>
        private IEnumerator GuardInjuryShiftAgainstDeathRagdoll()
        {
            // Guard lifetime is the cinematic duration plus 1.25 s when cinematics are on,
            // otherwise 1.75 s, clamped to 1.25..8 s. A 3 s cinematic gives 4.25 s; a 10 s one
            // would give 11.25 s, which is cut to 8.
            float duration = Mathf.Clamp(_injuryCinematicShiftEnabled != null && _injuryCinematicShiftEnabled.Value
                ? _injuryCinematicDuration.Value + 1.25f
                : 1.75f, 1.25f, 8f);
            // Measured in unscaled time, matching the realtime waits below.
            float until = Time.unscaledTime + duration;
            bool loggedIntervention = false;

            while (Time.unscaledTime < until)
            {
                // Stops as soon as no form change is in progress and the form is not Titan, for
                // example when the shift was aborted and the player stayed Human.
                if (!_changingForm && _form != ErenForm.Titan)
                {
                    yield break;
                }

                Player_Health health = GetPlayerHealth();
                // Death here is read from curr_Health at or under 0.01, not from the isDead flag,
                // so a native death flag with positive health does not trigger the guard.
                bool isDead = health != null && health.curr_Health <= 0.01f;
                bool ragdolled = IsPhysicsRigRagdolled();

                if (isDead || ragdolled)
                {
                    // Forced recovery may repeat on every 0.1 s poll while the bad state lasts;
                    // only the first intervention is logged.
                    RecoverRigForInjuryShift("injury shift guard", true);
                    if (!loggedIntervention)
                    {
                        LoggerInstance.Warning(
                            $"Injury-shift guard caught a late death/ragdoll state: dead={isDead}, ragdolled={ragdolled}.");
                        loggedIntervention = true;
                    }
                }

                // Exit early once the shift has completed and the rig has had time
                // to expose any delayed death/eject consequence.
                if (_form == ErenForm.Titan && !_changingForm && !isDead && !ragdolled)
                {
                    // After a clean Titan state, one last 0.25 s wait runs and the guard ends
                    // without checking again.
                    yield return new WaitForSecondsRealtime(0.25f);
                    break;
                }

                // Polling interval while the shift is still running or the state is still bad.
                yield return new WaitForSecondsRealtime(0.1f);
            }
        }

        /// <summary>
        /// Per-frame regeneration that passes a chain of gates (enabled, Human or Titan and not
        /// mid-change, damage delay elapsed, alive and below max, positive rate) before adding rate
        /// × unscaled frame time. At rate 5 and a 0.0111 s frame, health rises by about 0.056.
        /// </summary>
        private void UpdateSteamHealing()
        {
            if (_steamHealingEnabled == null || !_steamHealingEnabled.Value)
            {
                return;
            }

            // Native BONELAB health drains also notify Player_Health.add_OnDamageReceivedEvent,
            // so passive Eren forms must stay eligible after shifting. Titan regen remains
            // blocked by the final form-health snapshot below.
            if (_changingForm || (_form != ErenForm.Human && _form != ErenForm.Titan))
            {
                return;
            }

            // A negative configured delay counts as zero, so healing may start on the frame after
            // damage.
            float delay = Mathf.Max(0f, _steamHealingDelay.Value);
            if (Time.unscaledTime - _lastDamageAt < delay)
            {
                return;
            }

            Player_Health health = GetPlayerHealth();
            // Zero or negative health is never healed, so this cannot lift a dead player back
            // above zero; a non-positive maximum also disables healing.
            if (health == null || health.max_Health <= 0f || health.curr_Health <= 0f)
            {
                return;
            }

            // Healing stops within 0.01 of maximum, so it does not keep firing tiny increments near
            // full health.
            if (health.curr_Health >= health.max_Health - 0.01f)
            {
                return;
            }

            float rate = Mathf.Max(0f, _steamHealingRate.Value);
            if (rate <= 0f)
            {
                return;
            }

            float previous = health.curr_Health;
            // Capped at max_Health, so the last step of healing may add less than a full rate ×
            // delta.
            health.curr_Health = Mathf.Min(health.max_Health, health.curr_Health + rate * Time.unscaledDeltaTime);
            try
            {
                // UpdateHealth receives the health fraction in 0..1. A failure in that call is
                // swallowed, so the raised curr_Health stands even if the notification fails.
                float fraction = health.max_Health > 0f ? Mathf.Clamp01(health.curr_Health / health.max_Health) : 1f;
                health.UpdateHealth(fraction);
            }
            catch
            {
            }

            // Effects spawn only when health actually rose this frame.
            if (health.curr_Health > previous)
            {
                // The interval is clamped to 0.15..3 s and the scale to 0.1..1.25. The boolean
                // argument tells the VFX call whether the current form is Titan.
                float spawnInterval = Mathf.Clamp(_steamHealingVfxInterval.Value, 0.15f, 3f);
                if (Time.unscaledTime - _lastSteamHealingFxAt >= spawnInterval)
                {
                    _lastSteamHealingFxAt = Time.unscaledTime;
                    VfxSystem.SpawnHealingSteamForCurrentForm(
                        Mathf.Clamp(_steamHealingVfxScale.Value, 0.1f, 1.25f),
                        _form == ErenForm.Titan);
                }
            }
        }

        /// <summary>Resets the passive Human shifting stress after enough uninterrupted safety.</summary>
        private void DecayShiftPressure()
        {
            // Pressure decays only in Human form, and only after the configured quiet period since
            // the last damage.
            if (_form != ErenForm.Human || _shiftPressure <= 0f)
            {
                return;
            }

            if (Time.unscaledTime - _lastDamageAt < Mathf.Max(0f, _pressureDecayDelay.Value))
            {
                return;
            }

            // MoveTowards never passes zero. For example, pressure 10 with decay 2 per second and
            // a 0.5 s frame becomes 9, while 0.5 with the same step becomes 0.
            _shiftPressure = Mathf.MoveTowards(
                _shiftPressure,
                0f,
                Mathf.Max(0f, _pressureDecayPerSecond.Value) * Time.unscaledDeltaTime);
        }

        private void BeginShiftToTitan(string cause)
        {
            // Ignores requests during another change or from any form other than Human, so
            // repeated triggers cannot stack shifts.
            if (_changingForm || _form != ErenForm.Human)
            {
                return;
            }

            string failReason;
            // The initial stage is the only caller shown that allows relocation; mid-shift checks
            // go through ContinuePendingTitanShiftIfSafe without moving the player.
            if (!TryPrepareTitanShiftSpace("initial", true, out failReason))
            {
                FailShiftForNoSpace(cause, failReason);
                return;
            }

            // Clears Fusion effect flags left by an earlier aborted shift so its cancel request
            // does not carry into this one.
            _cancelNextFusionShiftFxSpawnForSafety = false;
            _activeFusionShiftFxValid = false;
            // Injury shifts go through RecoverRigForInjuryShift, which already restores full
            // health when that option is on. Other causes call RestoreFullHealth only when the
            // option is on.
            if (IsInjuryShiftCause(cause))
            {
                // A low finishing strike can leave the rig flagged for ragdoll for a
                // moment. Recover first, then restore/stabilize while still Human.
                // The Titan avatar swap below still switches the physical rig back on.
                RecoverRigForInjuryShift("injury shift begin", true);
            }
            else if (_shiftRestoresFullHealth.Value)
            {
                RestoreFullHealth("shift begin");
            }

            // Returns at once; the avatar change continues in a coroutine over later frames.
            MelonCoroutines.Start(ChangeAvatarRoutine(TitanBarcode, true, cause));
        }

        private float GetTitanClearanceSafetyScale()
        {
            // The learned value is clamped to 0.65..3 before the padding is applied, so a corrupt
            // measurement cannot push the result past those limits.
            float learned = Mathf.Clamp(_titanClearanceLearnedScale, 0.65f, 3f);
            // The safety scale is the learned scale times the padding, clamped to 1..3. It never
            // drops below 1, so a small learned value can never shrink the probe under the
            // reference volume. For example, learned 0.65 with padding 1.06 gives about 0.69,
            // which is raised to 1.
            return Mathf.Clamp(
                Mathf.Max(TitanClearanceSafetyMinScale, learned * TitanClearanceSafetyPadding),
                TitanClearanceSafetyMinScale,
                TitanClearanceSafetyMaxScale);
        }

        /// <summary>
        /// Returns true at once when the clearance check is disabled. Otherwise it finds a
        /// placement. If that needs horizontal movement over 0.05 m, it teleports when allowed and
        /// then demands stable ground at the destination; if not, it revalidates the current spot.
        /// </summary>
        private bool TryPrepareTitanShiftSpace(string stage, bool allowRelocation, out string reason)
        {
            reason = string.Empty;
            if (_titanClearanceCheckEnabled == null || !_titanClearanceCheckEnabled.Value)
            {
                return true;
            }

            if (!TryFindTitanShiftPlacement(
                out Vector3 targetCenterOfPressure,
                out float relocationDistance,
                out reason))
            {
                return false;
            }

            // A clear current position reports a distance of 0, so only real ring candidates take
            // this branch; their distance is at least one search step.
            if (relocationDistance > 0.05f)
            {
                if (!allowRelocation)
                {
                    reason =
                        $"{stage}: current Titan volume became unsafe and would require a " +
                        $"{relocationDistance:F2} m relocation";
                    return false;
                }

                // Relocation is all or nothing: if the teleport is refused, the player has not
                // moved and the shift fails.
                if (!TryRelocateForTitanShift(targetCenterOfPressure, relocationDistance))
                {
                    reason = stage + ": a nearby clear volume was found, but BONELAB rejected the safety relocation";
                    return false;
                }

                // Passing true requires ground under the new position, which the first placement
                // search did not demand of the current spot.
                if (!TryValidateCurrentTitanShiftSpace(true, out string revalidationReason))
                {
                    reason = stage +
                             ": relocation completed but the destination failed the post-teleport safety check (" +
                             revalidationReason + ")";
                    return false;
                }

                LoggerInstance.Msg(
                    $"Titan clearance REVALIDATED after relocation ({stage}); safetyScale={GetTitanClearanceSafetyScale():F2}.");
                return true;
            }

            // Placement already found the current spot clear, but this validation is rerun without
            // a ground requirement before the pass is logged.
            if (!TryValidateCurrentTitanShiftSpace(false, out string currentReason))
            {
                reason = stage + ": " + currentReason;
                return false;
            }

            LoggerInstance.Msg(
                $"Titan clearance PASS ({stage}) at current position " +
                $"(learnedScale={_titanClearanceLearnedScale:F2}, " +
                $"safetyScale={GetTitanClearanceSafetyScale():F2}).");
            return true;
        }

        /// <summary>
        /// Runs the dynamic-support, ground and volume checks at the current position with no
        /// search or movement. A failure writes a readable reason for logs and aborts.
        /// </summary>
        private bool TryValidateCurrentTitanShiftSpace(bool requireStableGround, out string reason)
        {
            reason = string.Empty;
            PhysicsRig rig = BoneLib.Player.PhysicsRig;
            if (rig == null || rig.centerOfPressure == null || BoneLib.Player.RigManager == null)
            {
                reason = "player rig references were not ready";
                return false;
            }

            // Prefers the feet position and keeps the centre-of-pressure sample if the feet are
            // missing or reading them throws.
            Vector3 sample = rig.centerOfPressure.position;
            try
            {
                if (rig.feet != null)
                {
                    sample = rig.feet.transform.position;
                }
            }
            catch
            {
            }

            if (TryFindDynamicShiftSupport(sample, out Collider dynamicSupport))
            {
                string dynamicName = dynamicSupport != null ? dynamicSupport.name : "dynamic rigidbody";
                reason = "player is supported by moving/dynamic physics object '" + dynamicName + "'";
                return false;
            }

            bool foundGround = TryFindShiftGround(sample, out RaycastHit ground);
            if (requireStableGround && !foundGround)
            {
                reason = "no stable ground was found under the relocated player";
                return false;
            }

            // Without ground under the player, the volume is anchored at the feet sample itself.
            Vector3 volumeGround = foundGround ? ground.point : sample;
            if (!IsTitanClearanceVolumeFree(volumeGround, GetTitanClearanceSafetyScale(), out Collider blocker))
            {
                string blockerName = blocker != null ? blocker.name : "environment geometry";
                reason = "current Titan safety volume is blocked by '" + blockerName + "'";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Casts from 1.25 m above the sample down 2.25 m, reaching 1 m below it. Only the nearest
        /// hit that is not the player decides: a non-kinematic rigidbody reports dynamic support,
        /// anything else reports none.
        /// </summary>
        private bool TryFindDynamicShiftSupport(Vector3 sample, out Collider dynamicSupport)
        {
            dynamicSupport = null;
            try
            {
                // Uses all layers (~0) and ignores triggers, so invisible trigger volumes never
                // count as support.
                RaycastHit[] hits = Physics.RaycastAll(
                    sample + Vector3.up * 1.25f,
                    Vector3.down,
                    2.25f,
                    ~0,
                    QueryTriggerInteraction.Ignore);
                if (hits == null || hits.Length == 0)
                {
                    return false;
                }

                // RaycastAll results are not ordered, so they are sorted by distance to make the
                // first non-player hit the nearest.
                Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
                for (int i = 0; i < hits.Length; i++)
                {
                    Collider collider = hits[i].collider;
                    if (collider == null || IsLocalPlayerCollider(collider))
                    {
                        continue;
                    }

                    Rigidbody body = collider.attachedRigidbody;
                    if (body != null && !body.isKinematic)
                    {
                        dynamicSupport = collider;
                        return true;
                    }

                    // The nearest non-player support is static or kinematic.
                    return false;
                }
            }
            catch
            {
                // A transient physics query failure must not strand a human mid-finisher.
            }
            // Also reached when every hit belonged to the player or a query threw.
            return false;
        }

        /// <summary>
        /// Cancels the effect first, then logs and plays the failure, then clears the pending
        /// avatar state. It always returns false so callers can return its result directly.
        /// </summary>
        private bool AbortPendingTitanShiftForNoSpace(string cause, string stage, string reason)
        {
            CancelFusionShiftFxForSafety(stage);
            FailShiftForNoSpace(cause, stage + ": " + reason);
            _changingForm = false;
            _pendingAvatarBarcode = string.Empty;
            _avatarWaitReachedTarget = false;
            return false;
        }

        /// <summary>
        /// Mid-shift recheck at the current position with no relocation. It passes trivially when
        /// the clearance check is disabled and aborts the pending shift on failure.
        /// </summary>
        private bool ContinuePendingTitanShiftIfSafe(string cause, string stage)
        {
            if (_titanClearanceCheckEnabled == null || !_titanClearanceCheckEnabled.Value)
            {
                return true;
            }

            if (TryValidateCurrentTitanShiftSpace(false, out string reason))
            {
                return true;
            }

            return AbortPendingTitanShiftForNoSpace(cause, stage, reason);
        }

        /// <summary>
        /// If no effect entity is active yet, the cancel flag stays raised for the next spawn. If
        /// one is active, both flags are cleared and that entity is despawned immediately.
        /// </summary>
        private void CancelFusionShiftFxForSafety(string stage)
        {
            _cancelNextFusionShiftFxSpawnForSafety = true;
            if (!_activeFusionShiftFxValid)
            {
                return;
            }

            // Captured before the valid flag is cleared, so the despawn targets the entity that
            // was active.
            ushort entityId = _activeFusionShiftFxEntityId;
            _activeFusionShiftFxValid = false;
            _cancelNextFusionShiftFxSpawnForSafety = false;
            TryDespawnFusionFxNow(entityId, "Titan safety abort (" + stage + ")");
        }

        /// <summary>
        /// Builds a despawn request through reflection: it creates the request type, sets EntityID
        /// and DespawnEffect=false, and invokes the static despawn method with a null target.
        /// Nothing happens when the API cannot be resolved or no session is active.
        /// </summary>
        private void TryDespawnFusionFxNow(ushort entityId, string reason)
        {
            try
            {
                if (!TryResolveFusionSpawnerApi() || !IsFusionSessionActive())
                {
                    return;
                }

                object request = Activator.CreateInstance(_fusionDespawnRequestInfoType);
                SetPublicField(request, "EntityID", entityId);
                SetPublicField(request, "DespawnEffect", false);
                _fusionDespawnMethod.Invoke(null, new object[] { request });
                LoggerInstance.Warning($"Fusion shift FX entity {entityId} despawned early: {reason}.");
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the TargetInvocationException that reflection wraps
                // around errors from the invoked method.
                LoggerInstance.Warning(
                    $"Fusion shift FX safety-despawn failed for entity {entityId}: {ex.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Diagnostic that runs the same placement search as a real shift but never teleports; it
        /// only logs pass, nearby pass with distance, or failure.
        /// </summary>
        private void TestTitanClearance()
        {
            if (_form != ErenForm.Human)
            {
                LoggerInstance.Warning("Titan clearance test is intended for Human Eren.");
                return;
            }

            if (TryFindTitanShiftPlacement(
                out Vector3 targetCenterOfPressure,
                out float relocationDistance,
                out string reason))
            {
                LoggerInstance.Msg(relocationDistance <= 0.05f
                    ? $"TITAN FIT TEST: PASS at current position. learnedScale={_titanClearanceLearnedScale:F2}, safetyScale={GetTitanClearanceSafetyScale():F2}."
                    : $"TITAN FIT TEST: PASS nearby at {relocationDistance:F2} m. No movement performed. learnedScale={_titanClearanceLearnedScale:F2}, safetyScale={GetTitanClearanceSafetyScale():F2}.");
                return;
            }

            LoggerInstance.Warning($"TITAN FIT TEST: FAIL. {reason} learnedScale={_titanClearanceLearnedScale:F2}, safetyScale={GetTitanClearanceSafetyScale():F2}.");
        }

        /// <summary>
        /// Order: rig references, dynamic-support check, current ground and volume, then a ring
        /// search. The first clear candidate wins, with inner rings first and lower direction
        /// indices first within a ring, so the nearest clear ring is chosen.
        /// </summary>
        private bool TryFindTitanShiftPlacement(
            out Vector3 targetCenterOfPressure,
            out float relocationDistance,
            out string reason)
        {
            targetCenterOfPressure = Vector3.zero;
            relocationDistance = 0f;
            reason = string.Empty;

            PhysicsRig rig = BoneLib.Player.PhysicsRig;
            if (rig == null || rig.centerOfPressure == null || BoneLib.Player.RigManager == null)
            {
                reason = "player rig references were not ready";
                return false;
            }

            Vector3 currentCop = rig.centerOfPressure.position;
            Vector3 sample = currentCop;
            try
            {
                if (rig.feet != null)
                {
                    sample = rig.feet.transform.position;
                }
            }
            catch
            {
            }

            if (TryFindDynamicShiftSupport(sample, out Collider dynamicSupport))
            {
                string dynamicName = dynamicSupport != null ? dynamicSupport.name : "dynamic rigidbody";
                reason = "player is standing on moving/dynamic physics object '" + dynamicName + "'";
                return false;
            }

            bool currentGroundFound = TryFindShiftGround(sample, out RaycastHit currentGroundHit);
            Vector3 currentGround = currentGroundFound ? currentGroundHit.point : sample;
            // Tests the volume on the ground point, or on the feet sample when no ground was
            // found.
            if (IsTitanClearanceVolumeFree(
                currentGround, GetTitanClearanceSafetyScale(), out Collider currentBlocker))
            {
                // Keeps the current centre of pressure with distance 0, which callers read as no
                // relocation.
                targetCenterOfPressure = currentCop;
                reason = "current position is clear";
                return true;
            }

            float maxRadius = Mathf.Clamp(
                _titanClearanceSearchRadius != null ? _titanClearanceSearchRadius.Value : 1.35f,
                0f,
                3f);
            // Without ground under the player there is no height reference for the same-level
            // rule, so the search cannot run. A radius at or below 0.01 m also turns relocation
            // off.
            if (!currentGroundFound || maxRadius <= 0.01f)
            {
                string blockerName = currentBlocker != null
                    ? currentBlocker.name
                    : "environment geometry";
                reason = !currentGroundFound
                    ? "current Titan volume is blocked by '" + blockerName + "' and no reliable ground was found for a safe nearby relocation"
                    : "current Titan volume is blocked by '" + blockerName + "' and nearby relocation is disabled";
                return false;
            }

            // The ring count is the radius divided by the step, rounded up. For example, 1.35 m
            // with the 0.35 m step gives 4 rings at 0.35, 0.7, 1.05 and 1.35 m; the last ring is
            // capped to maxRadius.
            int rings = Mathf.Max(1, Mathf.CeilToInt(maxRadius / TitanClearanceSearchStep));
            Collider lastBlocker = currentBlocker;
            // Ring 0 is the current position already tested above, so the search starts at ring 1.
            for (int ring = 1; ring <= rings; ring++)
            {
                float radius = Mathf.Min(maxRadius, ring * TitanClearanceSearchStep);

                // Alternate the angular phase on every ring so consecutive rings
                // do not sample along the same angular lanes.
                float phaseDegrees = ring % 2 == 0 ? 0f : 11.25f;
                for (int i = 0; i < TitanClearanceDirections; i++)
                {
                    // The spacing is 22.5° per direction. The 11.25° phase offset is half of that
                    // step.
                    float angle = (360f * i / TitanClearanceDirections + phaseDegrees) * Mathf.Deg2Rad;
                    Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                    // Candidates are horizontal offsets from the feet; TryFindShiftGround then
                    // casts from 2.5 m above each one to find the surface there.
                    Vector3 sampleGround = sample + offset;
                    if (!TryFindShiftGround(sampleGround, out RaycastHit groundHit))
                    {
                        continue;
                    }

                    // Do not search up or down to a different platform. The player
                    // may slide to an adjacent tile on the same level; anything
                    // with a meaningful height difference is a different surface.
                    if (Mathf.Abs(groundHit.point.y - currentGround.y) > TitanClearanceMaxRelocationGroundDelta)
                    {
                        continue;
                    }

                    // Sweeps a player-sized capsule from the current ground to the candidate so a
                    // clear spot behind a wall is rejected.
                    if (!IsTitanRelocationPathClear(
                        currentGround, groundHit.point, out Collider pathBlocker))
                    {
                        if (pathBlocker != null)
                        {
                            // Only non-null blockers replace the recorded one, so the failure
                            // message names the most recent real obstacle.
                            lastBlocker = pathBlocker;
                        }

                        continue;
                    }

                    if (!IsTitanClearanceVolumeFree(
                        groundHit.point, GetTitanClearanceSafetyScale(), out Collider blocker))
                    {
                        if (blocker != null)
                        {
                            lastBlocker = blocker;
                        }

                        continue;
                    }

                    // The centre of pressure moves by the same delta as the ground, keeping its
                    // height above the floor. On ring 2 at angle 0, an offset of (0.7, 0, 0) with
                    // ground 0.1 m higher gives delta (0.7, 0.1, 0) and a reported distance of
                    // 0.7.
                    Vector3 delta = groundHit.point - currentGround;
                    targetCenterOfPressure = currentCop + delta;
                    relocationDistance = new Vector2(delta.x, delta.z).magnitude;
                    reason = "nearby Titan volume is clear";
                    return true;
                }
            }

            string finalBlockerName = lastBlocker != null
                ? lastBlocker.name
                : "surrounding geometry";
            // Reached only after every ring and direction was skipped or blocked.
            reason = $"no Titan-sized volume was available within {maxRadius:F2} m; nearest checks remained blocked by '{finalBlockerName}'";
            return false;
        }

        /// <summary>
        /// Sweeps a 0.24 m capsule, with its axis from 0.38 m to 1.48 m above the start ground,
        /// along the full horizontal and vertical offset. The first real hit along the way is
        /// returned as the blocker.
        /// </summary>
        private bool IsTitanRelocationPathClear(
            Vector3 fromGround,
            Vector3 toGround,
            out Collider blocker)
        {
            blocker = null;
            Vector3 offset = toGround - fromGround;
            float distance = offset.magnitude;
            // Moves of 0.05 m or less are treated as no movement and pass without a cast.
            if (distance <= 0.05f)
            {
                return true;
            }

            // Normalised by dividing by the already computed length, which is known to be above
            // 0.05.
            Vector3 direction = offset / distance;
            try
            {
                // Safety check only. This does not move the player first and
                // therefore cannot create a partial relocation.
                Vector3 from = fromGround + Vector3.up * 0.38f;
                Vector3 to = fromGround + Vector3.up * 1.48f;
                RaycastHit[] hits = Physics.CapsuleCastAll(
                    from,
                    to,
                    0.24f,
                    direction,
                    distance,
                    ~0,
                    QueryTriggerInteraction.Ignore);
                if (hits == null)
                {
                    return true;
                }

                Array.Sort(hits, delegate(RaycastHit a, RaycastHit b)
                {
                    return a.distance.CompareTo(b.distance);
                });

                for (int i = 0; i < hits.Length; i++)
                {
                    Collider collider = hits[i].collider;
                    // Unity reports colliders already overlapping the start pose at distance 0, so
                    // hits within 0.03 m are treated as the surfaces the capsule began in, such as
                    // the floor, not as obstacles.
                    bool startsInsideGroundCapsule =
                        collider == null || IsLocalPlayerCollider(collider) || hits[i].distance <= 0.03f;
                    if (startsInsideGroundCapsule)
                    {
                        continue;
                    }

                    blocker = collider;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // A failed query blocks the relocation with no named blocker, so callers keep the
                // earlier blocker name.
                LoggerInstance.Warning("Titan clearance relocation path check failed: " + ex.Message);
                blocker = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Casts from 2.5 m above the sample down 6 m, reaching 3.5 m below it. It returns the
        /// nearest hit that is not the player, not an overhang, not on a non-kinematic rigidbody,
        /// and no steeper than the maximum ground slope.
        /// </summary>
        private bool TryFindShiftGround(Vector3 sample, out RaycastHit groundHit)
        {
            groundHit = default(RaycastHit);
            RaycastHit[] hits = Physics.RaycastAll(
                sample + Vector3.up * 2.5f,
                Vector3.down,
                6f,
                ~0,
                QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0)
            {
                return false;
            }

            // Sorted so the nearest acceptable surface is chosen rather than the first one
            // reported.
            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b)
            {
                return a.distance.CompareTo(b.distance);
            });

            for (int i = 0; i < hits.Length; i++)
            {
                Collider collider = hits[i].collider;
                // A surface more than TitanClearanceMaxRelocationGroundDelta above the sample is a
                // ceiling or overhang over the feet, not the ground under them.
                if (collider == null || IsLocalPlayerCollider(collider) ||
                    hits[i].point.y > sample.y + TitanClearanceMaxRelocationGroundDelta)
                {
                    continue;
                }

                Rigidbody body = collider.attachedRigidbody;
                // Loose physics props are skipped so a crate is never taken as ground; kinematic
                // bodies such as animated platforms still count.
                if (body != null && !body.isKinematic)
                {
                    continue;
                }

                if (Vector3.Angle(hits[i].normal, Vector3.up) > TitanClearanceMaxGroundSlope)
                {
                    continue;
                }

                groundHit = hits[i];
                return true;
            }

            return false;
        }

        private bool IsTitanClearanceVolumeFree(Vector3 ground, float scale, out Collider blocker)
        {
            blocker = null;
            // Clamped again here so direct callers get the same 1..3 bounds as
            // GetTitanClearanceSafetyScale.
            scale = Mathf.Clamp(scale, TitanClearanceSafetyMinScale, TitanClearanceSafetyMaxScale);

            // The capsule figures below are reference measurements; this factor converts them into
            // world metres for the current safety scale.
            float geometryScale = scale * TitanClearanceGeometryScale;

            // Measured from feet upward in authored-reference metres:
            // foot overhang, ankle/leg capsule, torso capsule, shoulder-width
            // torso/arm capsule, then head/neck capsule.
            if (!IsClearanceCapsuleFree(ground, 0.15f * geometryScale, 6.55f * geometryScale, 1.35f * geometryScale, out blocker)) return false;
            if (!IsClearanceCapsuleFree(ground, 4.00f * geometryScale, 13.00f * geometryScale, 2.55f * geometryScale, out blocker)) return false;
            if (!IsClearanceCapsuleFree(ground, 6.40f * geometryScale, 12.30f * geometryScale, 3.15f * geometryScale, out blocker)) return false;
            if (!IsClearanceCapsuleFree(ground, 11.45f * geometryScale, 15.80f * geometryScale, 1.50f * geometryScale, out blocker)) return false;
            return true;
        }

        /// <summary>
        /// Turns a bottom/top extent and a radius into the end-sphere centres
        /// Physics.OverlapCapsule expects. With bottom 0.15, top 6.55 and radius 1.35, the centres
        /// sit at 1.5 and 5.2 above the ground.
        /// </summary>
        private bool IsClearanceCapsuleFree(Vector3 ground, float bottom, float top, float radius, out Collider blocker)
        {
            blocker = null;
            // The radius is at least 0.1 m so tiny scales still probe a real volume.
            radius = Mathf.Max(0.1f, radius);
            float centerMinHeight = bottom + radius;
            float centerMaxHeight = top - radius;
            // An extent shorter than the diameter collapses to a sphere at bottom + radius, which
            // can reach above the given top.
            if (centerMaxHeight < centerMinHeight)
            {
                centerMaxHeight = centerMinHeight;
            }

            Vector3 p0 = ground + Vector3.up * centerMinHeight;
            Vector3 p1 = ground + Vector3.up * centerMaxHeight;

            // All layers and no triggers; the first non-player collider in the returned order
            // becomes the blocker.
            Collider[] hits = Physics.OverlapCapsule(p0, p1, radius, ~0, QueryTriggerInteraction.Ignore);

            if (hits == null)
            {
                return true;
            }

            for (int i = 0; i < hits.Length; i++)
            {
                Collider collider = hits[i];
                if (collider == null || IsLocalPlayerCollider(collider))
                {
                    continue;
                }

                blocker = collider;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Treats as the player anything under the RigManager, the PhysicsRig or the current
        /// avatar. If any lookup throws, the collider counts as foreign and may block a shift.
        /// </summary>
        private bool IsLocalPlayerCollider(Collider collider)
        {
            try
            {
                Transform colliderTransform = collider != null ? collider.transform : null;
                if (colliderTransform == null)
                {
                    return false;
                }

                Transform rig = BoneLib.Player.RigManager != null
                    ? BoneLib.Player.RigManager.transform
                    : null;
                if (rig != null &&
                    (colliderTransform == rig || colliderTransform.IsChildOf(rig)))
                {
                    return true;
                }

                PhysicsRig physicsRig = BoneLib.Player.PhysicsRig;
                Transform physicsTransform = physicsRig != null
                    ? physicsRig.transform
                    : null;
                if (physicsTransform != null &&
                    (colliderTransform == physicsTransform ||
                     colliderTransform.IsChildOf(physicsTransform)))
                {
                    return true;
                }

                // Also exempt the current cosmetic avatar, whose meshes can
                // still naturally overlap while we are changing forms.
                Il2CppSLZ.VRMK.Avatar avatar = BoneLib.Player.Avatar;
                Transform avatarTransform = avatar != null ? avatar.transform : null;
                if (avatarTransform != null &&
                    (colliderTransform == avatarTransform ||
                     colliderTransform.IsChildOf(avatarTransform)))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Teleports the centre of pressure with RigManager.Teleport and its second argument true.
        /// A refused teleport or an exception returns false with the player's position left to the
        /// rig.
        /// </summary>
        private bool TryRelocateForTitanShift(Vector3 targetCenterOfPressure, float distance)
        {
            try
            {
                if (BoneLib.Player.RigManager == null)
                {
                    return false;
                }

                bool teleported = BoneLib.Player.RigManager.Teleport(targetCenterOfPressure, true);
                if (!teleported)
                {
                    LoggerInstance.Warning("Titan clearance relocation was rejected by RigManager.Teleport.");
                    return false;
                }

                // Pushes the teleported transforms into the physics scene so revalidation queries
                // in the same frame see the new position.
                Physics.SyncTransforms();
                LoggerInstance.Msg($"Titan clearance RELOCATE: moved {distance:F2} m to nearest valid shift volume.");
                return true;
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Titan clearance relocation failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Logs and resets the gesture state on every call. Sound, steam and haptics are throttled
        /// to once per 0.75 s, so repeated failed attempts do not stack effects.
        /// </summary>
        private void FailShiftForNoSpace(string cause, string reason)
        {
            LoggerInstance.Warning($"SHIFT BLOCKED - TITAN WILL NOT FIT ({cause}): {reason}. Steam-only failure.");
            ResetGestureState();

            if (Time.unscaledTime >= _nextClearanceFailureFxAt)
            {
                _nextClearanceFailureFxAt = Time.unscaledTime + 0.75f;
                Vector3 anchor = GetEffectAnchor(1.0f);
                SfxSystem.Play("steam", anchor, 0.7f, 0.92f);
                VfxSystem.SpawnShiftFailureSteam(anchor, 0.85f);
                HapticBoth(0.16f);
            }
        }

        /// <summary>
        /// Measures the live Titan avatar by joining the world bounds of its enabled renderers,
        /// including ones under inactive children. A result is learned only when the union is at
        /// least 3 m tall.
        /// </summary>
        private IEnumerator CaptureTitanClearanceScaleDelayed()
        {
            // The delay gives the avatar's renderers time to appear before they are measured.
            yield return new WaitForSecondsRealtime(0.35f);
            if (_form != ErenForm.Titan || BoneLib.Player.Avatar == null)
            {
                yield break;
            }

            try
            {
                Renderer[] renderers = BoneLib.Player.Avatar.gameObject.GetComponentsInChildren<Renderer>(true);
                bool hasBounds = false;
                Bounds avatarBounds = default(Bounds);
                if (renderers != null)
                {
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        Renderer renderer = renderers[i];
                        if (renderer == null || !renderer.enabled)
                        {
                            continue;
                        }

                        Bounds bounds = renderer.bounds;
                        // Near-flat renderers under 0.05 m tall are skipped so decals or planes
                        // cannot skew the combined bounds.
                        if (bounds.size.y < 0.05f)
                        {
                            continue;
                        }

                        if (!hasBounds)
                        {
                            avatarBounds = bounds;
                            hasBounds = true;
                        }
                        else
                        {
                            avatarBounds.Encapsulate(bounds);
                        }
                    }
                }

                // A missing or short measurement keeps the previously learned scale unchanged.
                if (!hasBounds || avatarBounds.size.y < 3f)
                {
                    yield break;
                }

                // Height divided by the reference height, clamped to 0.65..3. An avatar twice the
                // reference height learns 2, and the safety scale becomes about 2.12 with the
                // padding.
                float learnedScale = Mathf.Clamp(avatarBounds.size.y / TitanClearanceReferenceHeight, 0.65f, 3f);
                _titanClearanceLearnedScale = learnedScale;
                LoggerInstance.Msg(
                    $"Titan clearance proxy learned from avatar renderers: height={avatarBounds.size.y:F2} m, learnedScale={learnedScale:F2}, safetyScale={GetTitanClearanceSafetyScale():F2}. Safety never shrinks below the 18 ft / 5.4864 m baked-avatar baseline.");
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Titan clearance proxy measurement skipped: " + ex.Message);
            }
        }

    }
}
