using System.Windows.Media;

namespace ModInstallerData
{
    /// <summary>
    /// One sight in the sight editor: the archetype it comes from and its values. A Default value
    /// of -9999 marks an entry read from the user's own package, so every value counts as edited.
    /// </summary>
    public class SightEntry
    {
        public int ID { get; set; }
        public string ArchetypeFile { get; set; }
        public string FromDatFile { get; set; }
        public string Name { get; set; }
        public Brush Edited { get; set; }
        public float ZoomFOV { get; set; }
        public float ZoomFOV2X { get; set; }
        public float ZoomNearFOV { get; set; }
        public float ZoomNearFOV2X { get; set; }
        public int HoldBreath { get; set; }
        public int CanSwitch { get; set; }
        public float LookSpeedMultiplierIronsight { get; set; }
        public float LookSpeedMultiplierIronsightMouse { get; set; }
        public float DefaultZoomFOV { get; set; }
        public float DefaultZoomFOV2X { get; set; }
        public float DefaultZoomNearFOV { get; set; }
        public float DefaultZoomNearFOV2X { get; set; }
        public float DefaultHoldBreath { get; set; }
        public float DefaultCanSwitch { get; set; }
        public float DefaultLookSpeedMultiplierIronsight { get; set; }
        public float DefaultLookSpeedMultiplierIronsightMouse { get; set; }
    }
}
