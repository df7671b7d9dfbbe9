namespace ModInstallerData
{
    /// <summary>The games the installer serves; presets store the value as an int.</summary>
    public enum GameType
    {
        FarCry3,
        FarCry4,
        FarCry5,
        FarCryNewDawn,
        FarCry6,
    }
}
