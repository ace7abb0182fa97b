namespace Ixtelin.Installer.Core.Models
{
    /// <summary>
    /// The UI colour theme an icon belongs to.
    /// </summary>
    public enum Themes
    {
        Light = 0,
        Dark = 1,
    }

    /// <summary>
    /// The catalogue category code, read from a JSON number.
    /// </summary>
    public enum IxtelinAppLocalCategory
    {
        None = 0,
    }

    /// <summary>
    /// The badge a catalogue app carries.
    /// </summary>
    public enum IxtelinAppLocalTag
    {
        None = 0,
        New = 1,
        Beta = 2,
    }
}
