using System.Windows.Media;

namespace ModInstallerData
{
    /// <summary>
    /// Each amount has a matching Default property that starts equal to zero like the others.
    /// Edited is a WPF object, and an unfrozen brush can only be used on the thread that created
    /// it. The editor's search filters the list's view, so an entry holds no visibility of its own.
    /// </summary>
    public class RewardEntry
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string NameHex { get; set; }
        public int Perks { get; set; }
        public int PerksDefault { get; set; }
        public int Money { get; set; }
        public int RP { get; set; }
        public int MoneyDefault { get; set; }
        public int RPDefault { get; set; }
        public int ItemSpring { get; set; }
        public int ItemTitanium { get; set; }
        public int ItemCarbonFiber { get; set; }
        public int ItemGear { get; set; }
        public int ItemCopper { get; set; }
        public int ItemComponents { get; set; }
        public int ItemCircuitBoard { get; set; }
        public int ItemDuctTape { get; set; }
        public int ItemEthanol { get; set; }
        public int ItemSpringDefault { get; set; }
        public int ItemTitaniumDefault { get; set; }
        public int ItemCarbonFiberDefault { get; set; }
        public int ItemGearDefault { get; set; }
        public int ItemCopperDefault { get; set; }
        public int ItemComponentsDefault { get; set; }
        public int ItemCircuitBoardDefault { get; set; }
        public int ItemDuctTapeDefault { get; set; }
        public int ItemEthanolDefault { get; set; }
        public LinearGradientBrush Edited { get; set; }
    }
}
