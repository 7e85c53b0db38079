// Stand-in for the game (Il2CppSLZ.Marrow, .AI): the player rig (controllers, headset, physics rig,
// hands), its health, avatar swaps and teleports, level loading and the game's events, which BoneLib
// passes on. The host spawns the player and plays the devices through these members.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace Il2CppSLZ.Marrow.AI
{
    public class Health : MonoBehaviour
    {
        public float curr_Health;
        public float max_Health;
    }
}

namespace Il2CppSLZ.Marrow
{
    /// <summary>The game's level, its player and the events it raises.</summary>
    public static class Game
    {
        private static RigManager _player;

        public static RigManager Player => _player == null ? null : _player;

        public static event Action<string> LevelLoaded;
        public static event Action<Avatar> AvatarSwitched;
        public static event Action<RigManager, float> PlayerDamaged;

        public static void LoadLevel(string title) => LevelLoaded?.Invoke(title);

        /// <summary>Spawns the player rig at a point, wearing an installed avatar crate.</summary>
        public static RigManager SpawnPlayer(Vector3 position, string avatarBarcode)
        {
            var root = new GameObject("RigManager");
            root.transform.position = position;
            RigManager rig = root.AddComponent<RigManager>();
            rig.health = root.AddComponent<Player_Health>();

            GameObject controllers = Child(root.transform, "ControllerRig");
            rig.controllerRig = controllers.AddComponent<OpenControllerRig>();
            Transform headset = Child(controllers.transform, "Headset").transform;
            rig.controllerRig.headset = headset;
            // The hands are kept under the headset too, so a pose the host sets follows the head.
            rig.controllerRig.leftController = Child(headset, "LeftController").AddComponent<BaseController>();
            rig.controllerRig.rightController = Child(headset, "RightController").AddComponent<BaseController>();

            GameObject physics = Child(root.transform, "PhysicsRig");
            PhysicsRig physicsRig = physics.AddComponent<PhysicsRig>();
            rig.physicsRig = physicsRig;
            physicsRig.m_head = headset;
            physicsRig.torso = Child(physics.transform, "Torso").AddComponent<Torso>();
            physicsRig.torso.gameObject.AddComponent<BoxCollider>();
            physicsRig.feet = Child(physics.transform, "Feet");
            physicsRig.centerOfPressure = Child(physics.transform, "CenterOfPressure").transform;
            physicsRig.leftHand = MakeHand(headset, "LeftHand");
            physicsRig.rightHand = MakeHand(headset, "RightHand");

            _player = rig;
            rig.Wear((AvatarCrate)AssetWarehouse.Instance.Find(new Barcode(avatarBarcode)));
            return rig;
        }

        private static Hand MakeHand(Transform parent, string name)
        {
            GameObject go = Child(parent, name);
            Hand hand = go.AddComponent<Hand>();
            hand.physHand = go.AddComponent<PhysHand>();
            return hand;
        }

        private static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        internal static void RaiseAvatarSwitched(Avatar avatar) => AvatarSwitched?.Invoke(avatar);
        internal static void RaisePlayerDamaged(RigManager rig, float damage) => PlayerDamaged?.Invoke(rig, damage);
    }

    public sealed class RigManager : MonoBehaviour
    {
        private readonly Queue<(Barcode barcode, Action<bool> callback)> _swaps = new Queue<(Barcode, Action<bool>)>();

        public PhysicsRig physicsRig;
        public OpenControllerRig controllerRig;
        public Avatar avatar;
        public Health health;

        public AvatarCrateReference AvatarCrate { get; private set; }

        /// <summary>The swap happens on a later frame; a barcode that is no installed avatar crate fails.</summary>
        public void SwapAvatarCrate(Barcode barcode, bool commit = false, Action<bool> callback = null) => _swaps.Enqueue((barcode, callback));

        protected override void Update()
        {
            if (_swaps.Count == 0) return;
            var (barcode, callback) = _swaps.Dequeue();
            if (!(AssetWarehouse.Instance?.Find(barcode) is AvatarCrate crate))
            {
                callback?.Invoke(false);
                return;
            }
            Wear(crate);
            callback?.Invoke(true);
        }

        /// <summary>Replaces the avatar, keeping the health proportion under the new crate's max.</summary>
        internal void Wear(AvatarCrate crate)
        {
            float fraction = health.max_Health > 0f ? health.curr_Health / health.max_Health : 1f;
            if (avatar != null) Destroy(avatar.gameObject);
            avatar = Avatar.Create(crate, transform);
            AvatarCrate = new AvatarCrateReference(crate.Barcode);

            float h = crate.Height;
            controllerRig.headset.localPosition = new Vector3(0f, h * 0.93f, 0f);
            var body = physicsRig.torso.GetComponent<BoxCollider>();
            body.center = new Vector3(0f, h * 0.5f, 0f);
            body.size = new Vector3(h * 0.22f, h, h * 0.15f);
            physicsRig.leftHand.physHand.armInternalMult = 1f;
            physicsRig.rightHand.physHand.armInternalMult = 1f;
            health.max_Health = crate.MaxHealth;
            health.curr_Health = crate.MaxHealth * fraction;

            avatar.ComputeBaseStats();
            Game.RaiseAvatarSwitched(avatar);
        }

        /// <summary>Moves the whole rig so its centre of pressure lands on the target.</summary>
        public bool Teleport(Vector3 centerOfPressureTarget, bool zeroVelocity = true)
        {
            transform.position += centerOfPressureTarget - physicsRig.centerOfPressure.position;
            return true;
        }
    }

    public sealed class OpenControllerRig : MonoBehaviour
    {
        public Transform headset;
        public BaseController leftController;
        public BaseController rightController;
    }

    public sealed class BaseController : MonoBehaviour
    {
        /// <summary>The trigger, held by the host's player.</summary>
        public bool TriggerDown { get; set; }

        public bool GetPrimaryInteractionButton() => TriggerDown;

        /// <summary>A pulse of the controller's motor, which the stand-in has no device to send to.</summary>
        public void Haptic(float strength) { }
    }

    public sealed class Torso : MonoBehaviour
    {
        public bool shutdown;
    }

    public sealed class PhysicsRig : MonoBehaviour
    {
        public Transform m_head;
        public Torso torso;
        public GameObject feet;
        public Transform centerOfPressure;
        public Hand leftHand;
        public Hand rightHand;
        public bool ballLocoEnabled = true;

        public void ShutdownRig()
        {
            torso.shutdown = true;
            ballLocoEnabled = false;
        }

        public void TurnOnRig() => torso.shutdown = false;
        public void RagdollRig() => ballLocoEnabled = false;
        public void UnRagdollRig() => ballLocoEnabled = true;
    }

    public sealed class Hand : MonoBehaviour
    {
        public PhysHand physHand;
        public GameObject m_CurrentAttachedGO;
    }

    public sealed class PhysHand : MonoBehaviour
    {
        public float armInternalMult = 1f;
    }

    public sealed class Player_Health : Health
    {
        public void SetFullHealth() => curr_Health = max_Health;

        /// <summary>Refreshes the health display; the stand-in has no display to refresh.</summary>
        public void UpdateHealth(float fraction) { }

        /// <summary>The game deals damage: health drops, not below 0, and the game reports the hit.</summary>
        public void TAKEDAMAGE(float damage)
        {
            curr_Health = Mathf.Max(0f, curr_Health - damage);
            Game.RaisePlayerDamaged(GetComponent<RigManager>(), damage);
        }
    }
}
