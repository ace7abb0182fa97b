namespace Ixtelin.Analytics
{
    /// <summary>
    /// The kind of launch reported by SendLaunchEventAsync.
    /// </summary>
    public enum LaunchEventTypes
    {
        Launch = 0,
    }
}
