// Stand-in for the game (Il2CppSLZ.VRMK): the worn avatar, its renderers and its base stats.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.VRMK
{
    public sealed class Avatar : MonoBehaviour
    {
        public float _massTotal, _agility, _speed, _strengthUpper, _strengthLower;

        internal AvatarCrate Crate { get; private set; }

        /// <summary>Builds the avatar object from its crate, with a body renderer as tall as the crate.</summary>
        internal static Avatar Create(AvatarCrate crate, Transform parent)
        {
            var go = new GameObject(crate.Title);
            go.transform.SetParent(parent, false);
            var body = new GameObject("Body");
            body.transform.SetParent(go.transform, false);
            float h = crate.Height;
            body.AddComponent<Renderer>().localBounds = new Bounds(new Vector3(0f, h * 0.5f, 0f), new Vector3(h * 0.3f, h, h * 0.18f));
            Avatar avatar = go.AddComponent<Avatar>();
            avatar.Crate = crate;
            return avatar;
        }

        /// <summary>Derives the stats from the crate's mass; not inlined, so a Harmony postfix runs on it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ComputeBaseStats()
        {
            _massTotal = Crate.Mass;
            _agility = 1f;
            _speed = 1f;
            _strengthUpper = Crate.Mass * 5f;
            _strengthLower = Crate.Mass * 7f;
        }
    }
}
