/*
 * Holds per-session state for the shifter, the shift-tease cue, haptic and light effects, a
 * reflection bridge for networked spawn callbacks, and the SFX system. ResetRuntimeState puts the
 * state fields back to their starting sentinels, then clears gesture state through
 * ResetGestureState. SfxSystem must be given the Core instance by Initialize before any sound can
 * play. Each play call gets its clip from GetClip, which prefers a user WAV from the SFX folder
 * and falls back to procedural clips built once at startup. GetClip decodes that WAV through
 * LoadWav, fades its tail and caches it by file timestamp. Shutdown destroys every cached clip and
 * empties the caches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ErenTitanShifter;

public sealed partial class Core : MelonMod
{
    /// <summary>
    /// Empty string means no barcode is recorded; ResetRuntimeState restores both barcode fields to
    /// empty.
    /// </summary>
    private string _pendingAvatarBarcode = string.Empty;
    private string _avatarSwapCallbackBarcode = string.Empty;
    /// <summary>
    /// Stability starts full at 100, and ResetRuntimeState sets it back to 100.
    /// </summary>
    private float _titanStability = 100f;
    /// <summary>
    /// Every timestamp field starts at -999, far before any real Time value, so an elapsed-time
    /// comparison against it reads as long ago on first use.
    /// </summary>
    private float _titanStabilityGraceUntil = -999f;
    private float _lastTitanDeathEjectAttemptAt = -999f;
    /// <summary>
    /// The health and arm-baseline fields use -1 as their "not yet recorded" value, both here and
    /// in ResetRuntimeState.
    /// </summary>
    private float _lastObservedTitanHealth = -1f;
    private float _titanNativeMaxHealth = -1f;
    private float _titanAppliedMaxHealth = -1f;
    private float _lastTitanHealthMultiplierCheckAt = -999f;
    private float _lastDamageAt = -999f;
    private float _lastDamageRollAt = -999f;
    private float _lastStateCheckAt = -999f;
    private float _lastSteamHealingFxAt = -999f;
    private float _leftNapeGraceUntil = -999f;
    private float _rightNapeGraceUntil = -999f;
    private float _lastNapeDebugAt = -999f;
    private float _leftNapeArmStartedAt = -999f;
    private float _rightNapeArmStartedAt = -999f;
    /// <summary>
    /// A multiplier starting at 1, so it has no effect until a value is learned.
    /// </summary>
    private float _titanClearanceLearnedScale = 1f;
    private float _nextClearanceFailureFxAt = -999f;
    private float _titanArmBaselineLeft = -1f;
    private float _titanArmBaselineRight = -1f;
    private float _lastTitanHandlingStatPassAt = -999f;

    private void PlayShiftTease()
    {
        // Pressure is on a 0–100 scale. At 50 the haptic strength is 0.365, the cue volume is
        // 0.55, and the effect scale is 0.975.
        HapticBoth(Mathf.Lerp(0.18f, 0.55f, _shiftPressure / 100f));
        // All three feedback channels below share this one world position.
        Vector3 anchor = GetEffectAnchor(1.0f);

        // Use the dedicated optional shift_tease.wav; it automatically falls back
        // to tease.wav and then to procedural audio.
        SfxSystem.PlayWithFallback("shift_tease", "tease", anchor,
            Mathf.Lerp(0.35f, 0.75f, _shiftPressure / 100f));
        // Pressure 0 gives scale 0.8 and pressure 100 gives 1.15; the same scale and 2.5 s
        // lifetime go to whichever effect spawns.
        float fxScale = 0.8f + (0.35f * (_shiftPressure / 100f));
        // If neither shift_tease nor tease effect is available, the shift_charge effect is spawned
        // instead.
        if (!VfxSystem.SpawnExternalWithFallback("shift_tease", "tease", anchor, fxScale, 2.5f))
            VfxSystem.SpawnExternal("shift_charge", anchor, fxScale, 2.5f);

        // Logs pressure to one decimal place, e.g. 42.0.
        LoggerInstance.Msg($"Shift tease. Pressure={_shiftPressure:0.0}");
    }

    /// <summary>
    /// Sends the same pulse to both hands, so left and right always feel the same strength.
    /// </summary>
    private static void HapticBoth(float strength)
    {
        // Clamps to 0..1, so callers can pass unbounded lerp results.
        strength = Mathf.Clamp01(strength);
        // Each controller has its own try block, so a missing or failing left controller cannot
        // stop the right one from pulsing.
        try { BoneLib.Player.LeftController?.Haptic(strength); } catch { }
        try { BoneLib.Player.RightController?.Haptic(strength); } catch { }
    }

    // Short-lived yellow point light that fades in and out at the given position,
    // then destroys itself.
    private static void SpawnShiftYellowLight(Vector3 position, float intensity, float range, float lifetime)
    {
        try
        {
            // The light lives in a MelonLoader coroutine, so this call returns at once; a failure
            // to start is swallowed and no light appears.
            MelonCoroutines.Start(ShiftYellowLightRoutine(position, intensity, range, lifetime));
        }
        catch { }
    }

    private static IEnumerator ShiftYellowLightRoutine(Vector3 position, float intensity, float range, float lifetime)
    {
        // Declared outside the try so the finally block can still destroy the object if setup
        // throws partway.
        GameObject flash = null;
        try
        {
            flash = new GameObject("ErenShift_YellowLight");

            flash.transform.position = position;

            var light = flash.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.72f, 0.08f, 1f);
            // Range is floored at 1 so a zero or negative request still makes a visible light.
            light.range = Mathf.Max(1f, range);
            // Starts dark so the first frame does not flash at full intensity before the fade-in
            // runs.
            light.intensity = 0f;

            // A 0.04 s minimum keeps the divisions below away from zero.
            float duration = Mathf.Max(0.04f, lifetime);
            // Unscaled time keeps the flash the same real length even when Time.timeScale is
            // changed.
            float started = Time.unscaledTime;

            while (Time.unscaledTime - started < duration)
            {
                // t runs from 0 to 1 over the lifetime.
                float t = Mathf.Clamp01((Time.unscaledTime - started) / duration);
                // Fade-in covers the first 12% of the lifetime; fade-out covers the remaining 88%
                // and is squared, so it drops quickly. At t=0.06 the light is at half intensity;
                // at t=0.56 fadeOut is 0.5 and the light is at 0.25 of full.
                float fadeIn = Mathf.Clamp01(t / 0.12f);
                float fadeOut = 1f - Mathf.Clamp01((t - 0.12f) / 0.88f);
                light.intensity = intensity * fadeIn * fadeOut * fadeOut;
                yield return null;
            }
        }
        finally
        {
            // Runs when the loop ends or an exception is thrown, so the light GameObject is not
            // left in the scene.
            if (flash != null)
                Object.Destroy(flash);
        }
    }

    /// <summary>
    /// Puts the form back to Other and clears any pending avatar swap. Every timer, health reading
    /// and stability value goes back to the same sentinels its field starts with. Gesture state is
    /// reset last through ResetGestureState.
    /// </summary>
    private void ResetRuntimeState()
    {
        _form = ErenForm.Other;
        _changingForm = false;
        _pendingAvatarBarcode = string.Empty;

        // Clears the swap callback's received flag, success flag and barcode together, so a stale
        // result cannot match a later swap.
        _avatarSwapCallbackReceived = false;
        _avatarSwapCallbackSuccess = false;
        _avatarSwapCallbackBarcode = string.Empty;

        _avatarWaitReachedTarget = false;
        _shiftPressure = 0f;
        _titanStability = 100f;
        _titanStabilityGraceUntil = -999f;
        _titanStabilityGraceLoggedDamage = false;
        _titanDeathEjectPending = false;
        _lastTitanDeathEjectAttemptAt = -999f;
        _lastObservedTitanHealth = -1f;
        _titanNativeMaxHealth = -1f;
        _titanAppliedMaxHealth = -1f;
        _lastTitanHealthMultiplierCheckAt = -999f;
        _lastDamageAt = -999f;
        _lastDamageRollAt = -999f;
        _lastSteamHealingFxAt = -999f;
        _titanArmBaselineValid = false;
        _titanArmBaselineLeft = -1f;
        _titanArmBaselineRight = -1f;
        _titanHandlingStatPassSerial = 0;
        _lastTitanHandlingStatPassAt = -999f;
        _impactRagdollWasLocked = false;
        _impactRagdollRecoveryScheduled = false;

        ResetGestureState();
    }

    /// <summary>
    /// Clears bite and nape input tracking for both hands: hold amounts, latches, arming, grace
    /// windows and previous trigger states. Zeroing the previous trigger flags means the next
    /// trigger press is seen as a fresh edge.
    /// </summary>
    private void ResetGestureState()
    {
        _biteHold = 0f;
        _biteLatched = false;

        _leftNapeGraceUntil = -999f;
        _rightNapeGraceUntil = -999f;
        _leftNapeZoneActive = false;
        _rightNapeZoneActive = false;
        _leftNapeArmed = false;
        _rightNapeArmed = false;
        _leftNapeArmStartedAt = -999f;
        _rightNapeArmStartedAt = -999f;
        _leftNapeHold = 0f;
        _rightNapeHold = 0f;
        _leftNapePrevTrigger = false;
        _rightNapePrevTrigger = false;
        _lastNapeDebugAt = -999f;
    }

    /// <summary>
    /// Wraps the owner and two fixed arguments so that a delegate type known only at runtime can
    /// call OnFusionNetworkFxSpawned.
    /// </summary>
    private sealed class FusionSpawnCallbackBridge
    {
        private readonly Core _owner;
        private readonly float _lifetimeSeconds;
        private readonly bool _becomingTitan;

        internal FusionSpawnCallbackBridge(Core owner, float lifetimeSeconds, bool becomingTitan)
        {
            _owner = owner;
            _lifetimeSeconds = lifetimeSeconds;
            _becomingTitan = becomingTitan;
        }

        /// <summary>
        /// Closes the generic Handle&lt;T&gt; over callbackInfoType and binds it to this instance.
        /// This only works when delegateType takes one parameter of that type and returns void. Any
        /// reflection failure is logged and returns null, so callers must check the result.
        /// </summary>
        internal Delegate CreateDelegate(Type delegateType, Type callbackInfoType)
        {
            try
            {
                MethodInfo generic = typeof(FusionSpawnCallbackBridge)
                    .GetMethod(nameof(Handle), BindingFlags.Instance | BindingFlags.NonPublic)
                    !.MakeGenericMethod(callbackInfoType);
                return Delegate.CreateDelegate(delegateType, this, generic);
            }
            catch (Exception ex)
            {
                _owner.LoggerInstance.Warning($"Fusion bridge: callback delegate creation failed for {delegateType?.FullName}: {ex.GetBaseException().Message}");
                return null;
            }
        }

        /// <summary>
        /// Forwards the callback payload together with the lifetime and direction stored when the
        /// bridge was built.
        /// </summary>
        private void Handle<T>(T info)
        {
            _owner.OnFusionNetworkFxSpawned(info, _lifetimeSeconds, _becomingTitan);
        }
    }

    private static partial class SfxSystem
    {
        /// <summary>
        /// Set by Initialize; every play path returns early while it is null.
        /// </summary>
        private static Core _core;
        private static string _directory;

        /// <summary>
        /// Points the system at a per-user folder under MelonLoader's UserData and creates it. It
        /// then rewrites README.txt on every call. Folder or README errors are only logged, and the
        /// procedural fallback clips are built either way, so procedural sounds still work without
        /// the folder.
        /// </summary>
        internal static void Initialize(Core core)
        {
            _core = core;
            try
            {
                _directory = Path.Combine(MelonEnvironment.UserDataDirectory, "ErenTitanShifter", "SFX");
                Directory.CreateDirectory(_directory);
                WriteInstructions();
            }
            catch (Exception ex) { core.LoggerInstance.Warning($"Could not create ErenTitanShifter SFX folder: {ex.Message}"); }
            BuildFallbackSounds();
        }

        /// <summary>
        /// Destroys user clips and procedural clips alike. Both timestamp caches are also cleared,
        /// so a later Initialize reloads every file from scratch.
        /// </summary>
        internal static void Shutdown()
        {
            foreach (AudioClip clip in Custom.Values)
            {
                try { if (clip != null) Object.Destroy(clip); } catch { }
            }
            foreach (AudioClip clip in Fallback.Values)
            {
                try { if (clip != null) Object.Destroy(clip); } catch { }
            }
            Custom.Clear();
            Fallback.Clear();
            CustomStamp.Clear();
            FailedStamp.Clear();
        }

        /// <summary>
        /// The preferred slot is tried first, using its user WAV or its own procedural clip. Only
        /// if it has neither is the fallback slot played, and that slot is itself resolved through
        /// GetClip. Slots such as shift_tease have no procedural entry, so a missing
        /// shift_tease.wav ends up at tease.wav or the procedural tease sound.
        /// </summary>
        internal static void PlayWithFallback(string preferredSlot, string fallbackSlot,
            Vector3 position, float volume = 1f, float pitch = 1f)
        {
            if (_core == null || !_core._sfxEnabled.Value) return;

            AudioClip preferred = GetClip(preferredSlot);
            if (preferred != null)
            {
                // Plays under the preferred slot's name, which decides the mixer group in
                // PlayClip.
                PlayClip(preferredSlot, preferred, position, volume, pitch);
                return;
            }

            Play(fallbackSlot, position, volume, pitch);
        }

        /// <summary>
        /// Scales the caller's volume by the user volume preference, clamped to 0..2, then clamps
        /// the result to 0..1. For example, 0.55 × 1.5 gives 0.825, while 0.75 × 2 gives 1.5,
        /// capped to 1. Pitch is kept within 0.4..2.
        /// </summary>
        private static void PlayClip(string slot, AudioClip clip, Vector3 position, float volume, float pitch)
        {
            if (clip == null || _core == null) return;

            float finalVolume = Mathf.Clamp01(volume * Mathf.Clamp(_core._sfxVolume.Value, 0f, 2f));
            pitch = Mathf.Clamp(pitch, 0.4f, 2.0f);

            try
            {
                // The slot name is lower-cased and a null slot becomes empty text, so the name
                // picks the Audio mixer group. Roar goes to vocals, steam to ambience, the
                // build-up cues to hard interaction, and everything else, including blast and
                // unshift, to impact.
                switch ((slot ?? string.Empty).ToLowerInvariant())
                {
                    case "roar":
                        Audio.PlayAtPoint(clip, position, Audio.NPCVocals, finalVolume, pitch, 1f);
                        break;
                    case "steam":
                        Audio.PlayAtPoint(clip, position, Audio.Ambience, finalVolume, pitch, 1f);
                        break;
                    case "bite":
                    case "tease":
                    case "charge":
                    case "shift_tease":
                    case "long_transform":
                        Audio.PlayAtPoint(clip, position, Audio.HardInteraction, finalVolume, pitch, 1f);
                        break;
                    default:
                        Audio.PlayAtPoint(clip, position, Audio.Impact, finalVolume, pitch, 1f);
                        break;
                }
            }
            catch (Exception ex) { _core.LoggerInstance.Warning($"SFX '{slot}' failed to play: {ex.Message}"); }
        }

        /// <summary>
        /// Unlike PlayWithFallback, there is no second slot here; a slot with no clip stays silent.
        /// </summary>
        internal static void Play(string slot, Vector3 position, float volume = 1f, float pitch = 1f)
        {
            if (_core == null || !_core._sfxEnabled.Value) return;

            AudioClip clip = GetClip(slot);
            if (clip == null) return;

            PlayClip(slot, clip, position, volume, pitch);
        }

        /// <summary>
        /// Resolution order: user WAV whose cached timestamp still matches, then a fresh decode of
        /// a changed file, then the procedural clip for the slot. Only existence and timestamp are
        /// checked on each call; the file bytes are read only when the timestamp differs from both
        /// the loaded and the failed record. When no WAV file exists, any earlier cached user clip
        /// is ignored and the procedural clip is returned.
        /// </summary>
        private static AudioClip GetClip(string slot)
        {
            if (string.IsNullOrWhiteSpace(slot)) return null;
            if (!string.IsNullOrEmpty(_directory))
            {
                string path = Path.Combine(_directory, slot + ".wav");
                if (File.Exists(path))
                {
                    // If the timestamp cannot be read, MinValue is used as the stamp, so the
                    // comparisons below still work.
                    DateTime stamp;
                    try { stamp = File.GetLastWriteTimeUtc(path); }
                    catch { stamp = DateTime.MinValue; }

                    if (Custom.TryGetValue(slot, out AudioClip cachedCustom) &&
                        CustomStamp.TryGetValue(slot, out DateTime loadedStamp) &&
                        loadedStamp == stamp && cachedCustom != null)
                        return cachedCustom;

                    // Do not retry a broken/unsupported file every frame. After you fix or replace it, the
                    // timestamp changes and ErenTitanShifter tries the new file automatically.
                    if (FailedStamp.TryGetValue(slot, out DateTime failedStamp) && failedStamp == stamp)
                        return Fallback.TryGetValue(slot, out AudioClip fallbackAfterFailure) ? fallbackAfterFailure : null;

                    // A successful decode replaces and destroys the previously loaded clip for the
                    // slot and clears any failure record. Both decode failure and exceptions
                    // record the stamp, so the same file is not retried on every play.
                    try
                    {
                        byte[] bytes = File.ReadAllBytes(path);
                        AudioClip clip = LoadWav(slot, bytes);
                        if (clip != null)
                        {
                            if (Custom.TryGetValue(slot, out AudioClip old) && old != null)
                            {
                                try { Object.Destroy(old); } catch { }
                            }
                            Custom[slot] = clip;
                            CustomStamp[slot] = stamp;
                            FailedStamp.Remove(slot);
                            _core.LoggerInstance.Msg($"Loaded custom SFX: {path}");
                            return clip;
                        }
                        FailedStamp[slot] = stamp;
                        _core.LoggerInstance.Warning($"Custom SFX '{path}' could not be decoded. Falling back to procedural audio.");
                    }
                    catch (Exception ex)
                    {
                        FailedStamp[slot] = stamp;
                        _core.LoggerInstance.Warning($"Custom SFX '{path}' failed: {ex.Message}");
                    }
                }
            }
            return Fallback.TryGetValue(slot, out AudioClip fallback) ? fallback : null;
        }

        /// <summary>
        /// Overwrites README.txt on every call; any exception reaches Initialize's catch.
        /// </summary>
        private static void WriteInstructions()
        {
            if (string.IsNullOrEmpty(_directory)) return;
            string path = Path.Combine(_directory, "README.txt");
            const string text =
"EREN TITAN SHIFTER - CUSTOM SFX\n\nDrop PCM WAV files in this folder with these exact names:\n\nbite.wav      - finger bite / crunch\ncharge.wav    - electrical build-up\nblast.wav     - transformation thunder / impact\nsteam.wav     - steam burst / hiss\nroar.wav      - Titan arrival vocal/roar\nunshift.wav        - nape extraction / deshift cue\ntease.wav          - legacy small pre-shift electrical cue\nshift_tease.wav    - dedicated injury shift-tease cue; falls back to tease.wav\nlong_transform.wav - dedicated long injury-transformation buildup; falls back to charge.wav\n\nThe mod hot-reloads a file the next time that sound plays if its timestamp changed.\nCustom WAV tails are automatically faded to silence so they do not end with an abrupt cut.\nThe fade length is controlled by CustomWavFadeOutSeconds in MelonPreferences.cfg.\nFor the v0.4.4 optional slots, missing files fall back to the existing custom/base slot first:\n- shift_tease.wav -> tease.wav\n- long_transform.wav -> charge.wav\nOnly the older base slots retain their existing built-in procedural audio fallback.\n\nSupported WAV:\n- PCM 8 / 16 / 24 / 32-bit\n- IEEE float 32-bit\n- mono or stereo (other channel counts may also work)\n\nThis folder is local-client audio. Fusion avatar switching still works normally,\nbut remote players do not automatically receive these custom sounds.";
            File.WriteAllText(path, text);
        }

        private static AudioClip LoadWav(string name, byte[] bytes)
        {
            // 44 bytes is the smallest standard WAV header; shorter input, or input without the
            // RIFF and WAVE tags at offsets 0 and 8, is rejected.
            if (bytes == null || bytes.Length < 44) return null;
            if (ReadFourCC(bytes, 0) != "RIFF" || ReadFourCC(bytes, 8) != "WAVE") return null;

            int audioFormat = 0, channels = 0, sampleRate = 0, bitsPerSample = 0;
            int dataOffset = -1, dataLength = 0;
            int offset = 12;
            // Walks RIFF chunks from offset 12. Each chunk is a 4-character id and a 4-byte size,
            // followed by its body. If a chunk appears more than once, the last copy wins.
            while (offset + 8 <= bytes.Length)
            {
                string id = ReadFourCC(bytes, offset);
                int size = BitConverter.ToInt32(bytes, offset + 4);
                int chunk = offset + 8;
                if (size < 0 || chunk > bytes.Length) return null;
                // A data chunk that claims more bytes than the file holds is cut to what is
                // actually there, so truncated files still decode.
                int available = Math.Min(size, bytes.Length - chunk);
                if (id == "fmt " && available >= 16)
                {
                    // In the fmt chunk, the format code is at byte 0, channels at 2, sample rate
                    // at 4 and bits per sample at 14.
                    audioFormat = BitConverter.ToInt16(bytes, chunk);
                    channels = BitConverter.ToInt16(bytes, chunk + 2);
                    sampleRate = BitConverter.ToInt32(bytes, chunk + 4);
                    bitsPerSample = BitConverter.ToInt16(bytes, chunk + 14);
                }
                else if (id == "data")
                {
                    dataOffset = chunk;
                    dataLength = available;
                }
                // Odd-sized chunks are followed by one pad byte, which is skipped to reach the
                // next chunk.
                offset = chunk + size + (size & 1);
                if (offset < 0 || offset > bytes.Length) break;
            }
            // Both a usable fmt chunk and a non-empty data chunk are required.
            if (channels <= 0 || sampleRate <= 0 || bitsPerSample <= 0 || dataOffset < 0 || dataLength <= 0) return null;

            int bytesPerSample = (bitsPerSample + 7) / 8;
            if (bytesPerSample <= 0) return null;
            // Any partial frame at the end is dropped. For example, 88,200 bytes of 16-bit stereo
            // give 88200 / 2 / 2 = 22,050 frames.
            int frames = dataLength / bytesPerSample / channels;
            if (frames <= 0) return null;

            // Samples stay interleaved by channel, the layout AudioClip.SetData expects for
            // multi-channel clips.
            float[] samples = new float[frames * channels];
            int p = dataOffset;
            for (int i = 0; i < samples.Length; i++)
            {
                if (p + bytesPerSample > dataOffset + dataLength) break;
                float v;
                // Only format code 3 (32-bit float) and format code 1 (integer PCM at 8, 16, 24 or
                // 32 bits) decode; any other combination rejects the whole file.
                if (audioFormat == 3 && bitsPerSample == 32)
                    v = BitConverter.ToSingle(bytes, p);
                else if (audioFormat == 1)
                {
                    switch (bitsPerSample)
                    {
                        // 8-bit PCM is unsigned and centered on 128, so a byte of 0 maps to -1 and
                        // 255 to just under 1.
                        case 8: v = (bytes[p] - 128) / 128f; break;
                        case 16: v = BitConverter.ToInt16(bytes, p) / 32768f; break;
                        case 24:
                        {
                            // Three bytes are assembled low byte first. Bit 23 is then extended
                            // into the top byte to restore the sign, so 00 00 80 becomes
                            // -8,388,608, which is -1.0.
                            int val = bytes[p] | (bytes[p + 1] << 8) | (bytes[p + 2] << 16);
                            if ((val & 0x00800000) != 0) val |= unchecked((int)0xFF000000);
                            v = val / 8388608f;
                            break;
                        }
                        case 32: v = BitConverter.ToInt32(bytes, p) / 2147483648f; break;
                        default: return null;
                    }
                }
                else return null;
                // Clamping keeps out-of-range float data from overdriving the clip.
                samples[i] = Mathf.Clamp(v, -1f, 1f);
                p += bytesPerSample;
            }

            ApplyCustomWavTailFade(samples, frames, channels, sampleRate);

            // Creates a non-streamed clip named after the slot, with the decoded frame count,
            // channel count and rate.
            AudioClip clip = AudioClip.Create("ErenTitanShifter_Custom_" + name, frames, channels, sampleRate, false);
            if (clip == null) return null;
            // The managed array is wrapped in an Il2CppStructArray because the IL2CPP AudioClip
            // API needs one.
            clip.SetData(new Il2CppStructArray<float>(samples), 0);
            // Keeps Unity's unused-asset cleanup from unloading the clip while it is cached here.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        /// <summary>
        /// Multiplies the last stretch of frames by a gain that falls from 1 to 0 along a
        /// smoothstep curve, so the final frame is silent.
        /// </summary>
        private static void ApplyCustomWavTailFade(float[] samples, int frames, int channels, int sampleRate)
        {
            if (_core == null || samples == null || frames <= 0 ||
                channels <= 0 || sampleRate <= 0) return;

            // The preference is clamped to 0..2 s; values at or near zero turn the fade off.
            float requestedFadeSeconds = Mathf.Clamp(_core._customWavFadeOutSeconds.Value, 0.0f, 2.0f);
            if (requestedFadeSeconds <= 0.0001f) return;

            float clipSeconds = frames / (float)sampleRate;

            // Never destroy too much of a very short or deliberately sustained cue. Capping the
            // maximum fade also prevents a long preference value from becoming an inaudible tail.
            float fadeSeconds = Mathf.Min(requestedFadeSeconds, clipSeconds * 0.35f);
            // At least one frame is faded. For example, a 1 s clip at 44,100 Hz with a 0.5 s
            // preference is capped at 0.35 s, which is 15,435 frames starting at frame 28,665.
            int fadeFrames = Mathf.Clamp(
                Mathf.RoundToInt(fadeSeconds * sampleRate),
                1,
                frames);
            int fadeStart = frames - fadeFrames;

            for (int frame = fadeStart; frame < frames; frame++)
            {
                // A one-frame fade uses t=1 directly, which avoids a divide by zero and silences
                // that last frame.
                float t = fadeFrames <= 1
                    ? 1f
                    : (frame - fadeStart) / (float)(fadeFrames - 1);

                // Smoothstep: 3t^2 - 2t^3
                float smooth = t * t * (3f - 2f * t);
                float gain = 1f - smooth;

                // Every channel of a frame gets the same gain, so stereo balance holds through the
                // fade.
                int baseIndex = frame * channels;
                for (int channel = 0; channel < channels; channel++)
                {
                    int index = baseIndex + channel;
                    if (index < 0 || index >= samples.Length) continue;
                    samples[index] *= gain;
                }
            }
        }

        /// <summary>
        /// Returns empty text instead of throwing when the four bytes run past the end of the
        /// buffer, so tag comparisons simply fail.
        /// </summary>
        private static string ReadFourCC(byte[] bytes, int offset)
        {
            if (bytes == null || offset < 0 || offset + 4 > bytes.Length) return string.Empty;
            return Encoding.ASCII.GetString(bytes, offset, 4);
        }

        /// <summary>
        /// Procedural clips exist only for these seven base slots. Other slots, such as shift_tease
        /// and long_transform, get silence from GetClip unless a WAV is present.
        /// </summary>
        private static void BuildFallbackSounds()
        {
            Fallback["bite"] = MakeBite();
            Fallback["charge"] = MakeCharge();
            Fallback["blast"] = MakeBlast();
            Fallback["steam"] = MakeSteam();
            Fallback["roar"] = MakeRoar();
            Fallback["unshift"] = MakeUnshift();
            Fallback["tease"] = MakeTease();
        }

        /// <summary>
        /// A 0.30 s mono crunch. One-pole filtering of white noise gives a low band and a
        /// band-passed layer. Noise bursts are gated by a 20 ms opening click and two triangular
        /// hits centered at 52 ms and 105 ms. An 88/143 Hz thud decays under it.
        /// </summary>
        private static AudioClip MakeBite()
        {
            const int sampleRate = 44100;
            int frames = Mathf.CeilToInt(0.30f * sampleRate);
            float[] samples = new float[frames];
            // A fixed seed makes the noise, and so the clip, the same on every launch.
            var rng = new System.Random(1337);
            float low = 0f, high = 0f;
            for (int i = 0; i < frames; i++)
            {
                float t = i / (float)sampleRate;
                float n = (float)(rng.NextDouble() * 2.0 - 1.0);
                // low follows the noise as a one-pole low-pass; n minus low is its high-passed
                // remainder.
                low += (n - low) * 0.16f;
                float band = n - low;
                high += (band - high) * 0.42f;
                float attack = t < 0.02f ? 1f - (t / 0.02f) : 0f;
                float c1 = Mathf.Abs(t - 0.052f);
                // At t=0.052 the first hit peaks at 0.70 and falls linearly to 0 at ±14 ms.
                float hit1 = c1 < 0.014f ? (1f - c1 / 0.014f) * 0.70f : 0f;
                float c2 = Mathf.Abs(t - 0.105f);
                float hit2 = c2 < 0.020f ? (1f - c2 / 0.020f) * 0.42f : 0f;
                float decay = Mathf.Exp(-10.5f * t);
                float jaw = (low * 0.85f + high * 0.34f) * decay * (0.72f + 0.28f * Mathf.Abs(Mathf.Sin(t * 118f)));
                float thud = (Mathf.Sin(2f * Mathf.PI * 88f * t) * 0.5f + Mathf.Sin(2f * Mathf.PI * 143f * t) * 0.25f) * Mathf.Exp(-22f * t);
                float crack = n * (attack + hit1 + hit2) * 0.72f;
                samples[i] = SoftClip(jaw + thud + crack);
            }
            return CreateMonoClip("ETS_Bite_v4", sampleRate, samples);
        }

        /// <summary>
        /// A 0.95 s electrical build-up. A tone sweeps upward and a sub-bass rises in level, while
        /// high-passed grit and random sparks grow with progress.
        /// </summary>
        private static AudioClip MakeCharge()
        {
            const int sampleRate = 44100;
            int frames = Mathf.CeilToInt(0.95f * sampleRate);
            float[] samples = new float[frames];
            var rng = new System.Random(8821);
            float phase = 0f;
            float phase2 = 0f;
            float lp = 0f;
            for (int i = 0; i < frames; i++)
            {
                float p = Mathf.Clamp01((i / (float)sampleRate) / 0.95f);
                float e = p * p;
                // Sweep follows progress squared, so it rises slowly, then fast. At half time
                // e=0.25, giving about 604 Hz.
                float freq = Mathf.Lerp(105f, 2100f, e);
                // Phase is accumulated per sample rather than computed from time, so the changing
                // frequency has no discontinuities.
                phase += 2f * Mathf.PI * freq / sampleRate;
                float bassFreq = Mathf.Lerp(46f, 82f, p);
                phase2 += 2f * Mathf.PI * bassFreq / sampleRate;
                float rawNoise = (float)(rng.NextDouble() * 2.0 - 1.0);
                lp += (rawNoise - lp) * 0.075f;
                float noise = rawNoise - lp;
                // Per-sample spark chance climbs from 0.08% to 1.8% as the charge builds.
                float sparkThreshold = Mathf.Lerp(0.0008f, 0.018f, e);
                float spark = rng.NextDouble() < sparkThreshold
                    ? noise * Mathf.Lerp(0.55f, 1.55f, p)
                    : 0f;
                float attack = Mathf.SmoothStep(0.02f, 1f, p);
                float releaseTail = 1f - Mathf.SmoothStep(0.86f, 1f, p);
                float env = attack * releaseTail;
                float low = Mathf.Sin(phase) * 0.34f + Mathf.Sin(phase * 0.503f + 0.8f) * 0.16f + Mathf.Sin(phase * 1.997f) * 0.08f;
                float subBass = Mathf.Sin(phase2) * Mathf.Lerp(0.10f, 0.34f, p);
                float grit = noise * Mathf.Lerp(0.10f, 0.42f, p);
                samples[i] = SoftClip((low + subBass + grit + spark) * env);
            }
            return CreateMonoClip("ETS_Charge_v4", sampleRate, samples);
        }

        /// <summary>
        /// A 1.65 s thunder blast: a loud noise attack over the first 75 ms, then a band-limited
        /// crack and a decaying 37/52/79 Hz boom. Slow rumble noise and a 46 Hz echo follow; the
        /// echo starts at 0.19 s.
        /// </summary>
        private static AudioClip MakeBlast()
        {
            const int sampleRate = 44100;
            int frames = Mathf.CeilToInt(1.65f * sampleRate);
            float[] samples = new float[frames];
            var rng = new System.Random(44551);
            float lp = 0f;
            float lp2 = 0f;
            for (int i = 0; i < frames; i++)
            {
                float t = i / (float)sampleRate;
                float raw = (float)(rng.NextDouble() * 2.0 - 1.0);
                lp += (raw - lp) * 0.075f;
                lp2 += (raw - lp2) * 0.016f;
                // The difference of a fast and a slow low-pass of the same noise leaves a mid band
                // for the crack.
                float crackNoise = lp - lp2;
                float sharpAttack = t < 0.075f ? 1f - (t / 0.075f) : 0f;
                float crack = raw * sharpAttack * 2.2f + crackNoise * Mathf.Exp(-15f * t) * 1.1f;
                float boom = (Mathf.Sin(2f * Mathf.PI * 37f * t) * 0.92f + Mathf.Sin(2f * Mathf.PI * 52f * t) * 0.58f + Mathf.Sin(2f * Mathf.PI * 79f * t) * 0.22f) * Mathf.Exp(-2.15f * t);
                float thunder = (lp2 * 1.35f + crackNoise * 0.6f) * Mathf.Exp(-2.45f * t);
                float echoTime = t - 0.19f;
                float echo = echoTime > 0f ? Mathf.Sin(2f * Mathf.PI * 46f * echoTime) * Mathf.Exp(-5.5f * echoTime) * 0.26f : 0f;
                samples[i] = SoftClip(crack + boom + thunder + echo);
            }
            return CreateMonoClip("ETS_Blast_v4", sampleRate, samples);
        }

        /// <summary>
        /// A 2.35 s steam burst. Three one-pole filters split the noise into hiss and body layers,
        /// with a short pop at the start. A wobbling tremolo near 5.3 Hz modulates the sustain
        /// after a 45 ms linear attack.
        /// </summary>
        private static AudioClip MakeSteam()
        {
            const int sampleRate = 44100;
            int frames = Mathf.CeilToInt(2.35f * sampleRate);
            float[] samples = new float[frames];
            var rng = new System.Random(9107);
            float hp = 0f;
            float lp = 0f;
            float lp2 = 0f;
            for (int i = 0; i < frames; i++)
            {
                float t = i / (float)sampleRate;
                float p = Mathf.Clamp01(t / 2.35f);
                float raw = (float)(rng.NextDouble() * 2.0 - 1.0);
                hp += (raw - hp) * 0.25f;
                lp += (raw - lp) * 0.075f;
                lp2 += (raw - lp2) * 0.012f;
                float hiss = (raw - hp) * 0.9f + (hp - lp) * 1.25f;
                float body = (lp - lp2) * 1.6f + lp2 * 0.38f;
                // The inner slow sine shifts the tremolo's phase, so the pulsing is not perfectly
                // regular.
                float tremolo = 0.72f + 0.28f * Mathf.Sin(2f * Mathf.PI * 5.3f * t + Mathf.Sin(t * 3.1f));
                float attack = Mathf.Clamp01(t / 0.045f);
                float releaseTail = 1f - Mathf.SmoothStep(0.60f, 1f, p);
                float env = attack * releaseTail;
                float initialPop = Mathf.Exp(-4.2f * t) * body * 0.85f;
                float sustainedSteam = (hiss * 0.64f + body * 0.34f) * tremolo;
                samples[i] = SoftClip((initialPop + sustainedSteam) * env);
            }
            return CreateMonoClip("ETS_Steam_v4", sampleRate, samples);
        }

        /// <summary>
        /// A 1.85 s roar. The base pitch glides from 76 Hz down to 48 Hz with two-rate vibrato.
        /// Three partials at non-integer ratios sit over it, blended with low-passed noise as
        /// growl.
        /// </summary>
        private static AudioClip MakeRoar()
        {
            const int sampleRate = 44100;
            int frames = Mathf.CeilToInt(1.85f * sampleRate);
            float[] samples = new float[frames];
            var rng = new System.Random(15000);
            float growl = 0f;
            float phase = 0f;
            for (int i = 0; i < frames; i++)
            {
                float t = i / (float)sampleRate;
                float p = Mathf.Clamp01(t / 1.85f);
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                growl += (noise - growl) * 0.052f;
                float scream = Mathf.Lerp(76f, 48f, Mathf.SmoothStep(0f, 1f, p));
                float vibrato = Mathf.Sin(2f * Mathf.PI * 6.1f * t) * 4.5f + Mathf.Sin(2f * Mathf.PI * 2.3f * t) * 2.2f;
                // The floor of 24 Hz keeps the frequency positive even at the deepest vibrato
                // swing.
                phase += 2f * Mathf.PI * Mathf.Max(24f, scream + vibrato) / sampleRate;
                float vocal = Mathf.Sin(phase) * 0.72f + Mathf.Sin(phase * 1.51f + 0.35f) * 0.36f + Mathf.Sin(phase * 2.08f + 1.1f) * 0.22f + Mathf.Sin(phase * 2.73f + 0.52f) * 0.12f;
                float risingAttack = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.11f));
                float releaseTail = 1f - Mathf.SmoothStep(0.67f, 1f, p);
                // An 8.2 Hz amplitude flutter between 0.56 and 1.0.
                float flutter = 0.78f + 0.22f * Mathf.Sin(2f * Mathf.PI * 8.2f * t);
                samples[i] = SoftClip((vocal * 0.5f + growl * 0.95f) * risingAttack * releaseTail * flutter);
            }
            return CreateMonoClip("ETS_Roar_v4", sampleRate, samples);
        }

        /// <summary>
        /// A 1.5 s deshift cue: a tone falling from 980 Hz to 72 Hz, plus a decaying sub tone that
        /// sinks from 64 Hz to 38 Hz. A filtered noise bed and a triangular snap of raw noise
        /// centered at 80 ms sit under it.
        /// </summary>
        private static AudioClip MakeUnshift()
        {
            const int sampleRate = 44100;
            int frames = Mathf.CeilToInt(1.5f * sampleRate);
            float[] samples = new float[frames];
            var rng = new System.Random(7119);
            float phase = 0f;
            float sub = 0f;
            float lp = 0f;
            for (int i = 0; i < frames; i++)
            {
                float t = i / (float)sampleRate;
                float p = Mathf.Clamp01(t / 1.5f);
                float raw = (float)(rng.NextDouble() * 2.0 - 1.0);
                lp += (raw - lp) * 0.085f;
                float fallingFreq = Mathf.Lerp(980f, 72f, Mathf.SmoothStep(0f, 1f, p));
                phase += 2f * Mathf.PI * fallingFreq / sampleRate;
                sub += 2f * Mathf.PI * Mathf.Lerp(64f, 38f, p) / sampleRate;
                float tone = Mathf.Sin(phase) * Mathf.Lerp(0.30f, 0.08f, p) + Mathf.Sin(phase * 0.49f) * 0.11f;
                float subTone = Mathf.Sin(sub) * Mathf.Exp(-2.8f * t) * 0.42f;
                float noise = lp * (1f - Mathf.SmoothStep(0.62f, 1f, p)) * 0.72f;
                float snapOffset = Mathf.Abs(t - 0.08f);
                float transientSnap = snapOffset < 0.03f ? raw * (1f - snapOffset / 0.03f) * 0.72f : 0f;
                float env = 1f - Mathf.SmoothStep(0.72f, 1f, p);
                samples[i] = SoftClip((tone + subTone + noise + transientSnap) * env);
            }
            return CreateMonoClip("ETS_Unshift_v4", sampleRate, samples);
        }

        /// <summary>
        /// A 0.36 s electrical tick: a tone sweeping from 330 Hz to 2600 Hz along progress squared,
        /// with noise clicks at the start and at 170 ms.
        /// </summary>
        private static AudioClip MakeTease()
        {
            const int sampleRate = 44100;
            int frames = Mathf.CeilToInt(0.36f * sampleRate);
            float[] samples = new float[frames];
            var rng = new System.Random(91);
            float phase = 0f;
            float lp = 0f;
            for (int i = 0; i < frames; i++)
            {
                float t = i / (float)sampleRate;
                float p = Mathf.Clamp01(t / 0.36f);
                float freq = Mathf.Lerp(330f, 2600f, p * p);
                phase += 2f * Mathf.PI * freq / sampleRate;
                float raw = (float)(rng.NextDouble() * 2.0 - 1.0);
                lp += (raw - lp) * 0.11f;
                float noise = raw - lp;
                float click = t < 0.022f ? 1f - (t / 0.022f) : 0f;
                float tap = Mathf.Abs(t - 0.17f);
                float tap2 = tap < 0.018f ? (1f - tap / 0.018f) * 0.65f : 0f;
                // A half-sine envelope rises to full at mid-clip and returns to zero at both ends,
                // so the tone starts and stops without clicks.
                float env = Mathf.Sin(Mathf.PI * p);
                float wave = Mathf.Sin(phase) * 0.36f + Mathf.Sin(phase * 1.92f) * 0.1f;
                samples[i] = SoftClip(wave * env + noise * (click + tap2) * 0.6f);
            }
            return CreateMonoClip("ETS_Tease_v4", sampleRate, samples);
        }
    }
}
