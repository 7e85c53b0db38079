// Stand-in for the game (Il2CppSLZ.Marrow.Warehouse, .Data): barcodes, the installed crates and the
// warehouse that holds them. The host installs crates the way the game loads pallets.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Warehouse;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public sealed class Barcode
    {
        public Barcode(string id) { ID = id ?? string.Empty; }
        public string ID { get; }
    }

    public abstract class Crate
    {
        protected Crate(string barcode, string title) { Barcode = new Barcode(barcode); Title = title; }
        public Barcode Barcode { get; }
        public string Title { get; }
    }

    /// <summary>An avatar: how tall it stands, its mass and its native max health.</summary>
    public sealed class AvatarCrate : Crate
    {
        public AvatarCrate(string barcode, string title, float height, float mass, float maxHealth) : base(barcode, title)
        {
            Height = height;
            Mass = mass;
            MaxHealth = maxHealth;
        }

        public float Height { get; }
        public float Mass { get; }
        public float MaxHealth { get; }
    }

    public sealed class SpawnableCrate : Crate
    {
        public SpawnableCrate(string barcode, string title) : base(barcode, title) { }
    }

    public sealed class AvatarCrateReference
    {
        public AvatarCrateReference(Barcode barcode) { Barcode = barcode; }
        public Barcode Barcode { get; }
    }

    public sealed class SpawnableCrateReference
    {
        public SpawnableCrateReference(string barcode) { Barcode = new Barcode(barcode); }
        public Barcode Barcode { get; }

        /// <summary>Resolves only to an installed spawnable crate.</summary>
        public SpawnableCrate Crate => AssetWarehouse.Instance?.Find(Barcode) as SpawnableCrate;
    }

    public sealed class AssetWarehouse
    {
        private readonly Dictionary<string, Crate> _crates = new Dictionary<string, Crate>(StringComparer.Ordinal);

        /// <summary>The game's warehouse; creating it makes it the ready instance.</summary>
        public AssetWarehouse() { Instance = this; }

        public static AssetWarehouse Instance { get; private set; }
        public static bool ready => Instance != null;

        public bool HasCrate(Barcode barcode) => Find(barcode) != null;

        public void Install(Crate crate) => _crates[crate.Barcode.ID] = crate;
        public void Uninstall(string barcode) => _crates.Remove(barcode);

        internal Crate Find(Barcode barcode) => barcode != null && _crates.TryGetValue(barcode.ID, out Crate crate) ? crate : null;
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public sealed class Spawnable
    {
        public SpawnableCrateReference crateRef { get; set; }
    }
}
