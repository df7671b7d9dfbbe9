using System.Collections.Generic;
using System.Windows.Media;

namespace ModInstallerData
{
    /// <summary>
    /// One weapon template in the weapon editor, keyed by its FullName (NameHex, the field's bytes).
    /// Each value has a matching Default property with the game's own value, and Paths holds, per
    /// value, the object hashes below the template that lead to the object holding its field
    /// (empty for the template itself). A value without a path is not in the template and is not saved.
    /// </summary>
    public class WeaponEntry
    {
        public string Name { get; set; }
        public string NameHex { get; set; }
        public Dictionary<string, string[]> Paths { get; set; } = new Dictionary<string, string[]>();
        public int FireRate { get; set; }
        public int MagSize { get; set; }
        public int Damage { get; set; }
        public int BulletDropDistance { get; set; }
        public int NearFOV { get; set; }
        public int FireRateDefault { get; set; }
        public int MagSizeDefault { get; set; }
        public int DamageDefault { get; set; }
        public int BulletDropDistanceDefault { get; set; }
        public int NearFOVDefault { get; set; }
        public Brush Edited { get; set; }
    }
}
