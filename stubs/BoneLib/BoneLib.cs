// Small working replacement for BoneLib: Player reads the game's current rig, Hooking passes on the
// game's events, Audio stands in for the audio device (it records each play).
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using UnityEngine;
using UnityEngine.Audio;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager => Game.Player;
        public static PhysicsRig PhysicsRig => RigManager == null ? null : RigManager.physicsRig;
        public static OpenControllerRig ControllerRig => RigManager == null ? null : RigManager.controllerRig;
        public static Avatar Avatar => RigManager == null ? null : RigManager.avatar;
        public static Transform Head => PhysicsRig == null ? null : PhysicsRig.m_head;
        public static Hand LeftHand => PhysicsRig == null ? null : PhysicsRig.leftHand;
        public static Hand RightHand => PhysicsRig == null ? null : PhysicsRig.rightHand;
        public static BaseController LeftController => ControllerRig == null ? null : ControllerRig.leftController;
        public static BaseController RightController => ControllerRig == null ? null : ControllerRig.rightController;
        public static bool HandsExist => LeftHand != null && RightHand != null;
        public static bool ControllersExist => LeftController != null && RightController != null;

        public static GameObject GetObjectInHand(Hand hand) => hand == null || hand.m_CurrentAttachedGO == null ? null : hand.m_CurrentAttachedGO;
    }

    public readonly struct LevelInfo
    {
        public LevelInfo(string title) { this.title = title; }
        public string title { get; }
    }

    public static class Hooking
    {
        static Hooking()
        {
            Game.LevelLoaded += title => OnLevelLoaded?.Invoke(new LevelInfo(title));
            Game.AvatarSwitched += avatar => OnSwitchAvatarPostfix?.Invoke(avatar);
            Game.PlayerDamaged += (rig, damage) => OnPlayerDamageReceived?.Invoke(rig, damage);
        }

        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action<Avatar> OnSwitchAvatarPostfix;
        public static event Action<RigManager, float> OnPlayerDamageReceived;
    }

    public sealed class PlayedSound
    {
        public AudioClip Clip;
        public AudioMixerGroup Mixer;
        public float Volume, Pitch;
    }

    public static class Audio
    {
        public static AudioMixerGroup NPCVocals { get; } = new AudioMixerGroup { name = "NPCVocals" };
        public static AudioMixerGroup Ambience { get; } = new AudioMixerGroup { name = "Ambience" };
        public static AudioMixerGroup HardInteraction { get; } = new AudioMixerGroup { name = "HardInteraction" };
        public static AudioMixerGroup Impact { get; } = new AudioMixerGroup { name = "Impact" };

        /// <summary>Every sound played, in order: the audio device's stand-in.</summary>
        public static readonly List<PlayedSound> Played = new List<PlayedSound>();

        /// <summary>
        /// The position and minDistance are ignored here, and the clip is only recorded in Played.
        /// BoneLib itself plays the clip from an audio source at that point.
        /// </summary>
        public static void PlayAtPoint(AudioClip clip, Vector3 position, AudioMixerGroup mixer, float volume = 1f, float pitch = 1f, float minDistance = 1f)
        {
            if (clip == null) return;
            Played.Add(new PlayedSound { Clip = clip, Mixer = mixer, Volume = volume, Pitch = pitch });
        }
    }
}

namespace BoneLib.Notifications
{
    // The mod imports this namespace without using a type from it; a namespace needs a type to exist.
    internal static class NamespaceAnchor { }
}
