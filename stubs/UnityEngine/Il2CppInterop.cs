// Stand-in for Il2CppInterop, the layer that wraps the game's IL2CPP objects: the base of every engine
// object and the array wrapper the mod hands to AudioClip.SetData.
using System;

namespace Il2CppInterop.Runtime
{
    // The mod imports this namespace without using a type from it; a namespace needs a type to exist.
    internal static class NamespaceAnchor { }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase { }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : unmanaged
    {
        private readonly T[] _items;

        public Il2CppStructArray(T[] items) { _items = (T[])items.Clone(); }

        public int Length => _items.Length;
        public T this[int index] => _items[index];

        public static implicit operator Il2CppStructArray<T>(T[] items) => new Il2CppStructArray<T>(items);
    }
}

namespace UnityEngine.SceneManagement
{
    // The mod imports this namespace without using a type from it; a namespace needs a type to exist.
    internal static class NamespaceAnchor { }
}
