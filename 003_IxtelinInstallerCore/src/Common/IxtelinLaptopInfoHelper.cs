/*
 * Reads three string values from the BIOS registry key into a small record. Each field is empty
 * rather than null when a value is missing, unreadable or not a string.
 */
namespace Ixtelin.Installer.Core.Common
{
    public class IxtelinLaptopInfo
    {
        /// <summary>
        /// The empty defaults keep a record built elsewhere free of null as well.
        /// </summary>
        public string Mfr { get; set; } = string.Empty;

        public string Model { get; set; } = string.Empty;

        public string SKU { get; set; } = string.Empty;
    }

    /// <summary>
    /// This PC's manufacturer, model and SKU, as the BIOS reports them to Windows.
    /// </summary>
    public static class IxtelinLaptopInfoHelper
    {
        private const string BiosKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";

        public static IxtelinLaptopInfo GetDeviceInfo()
        {
            // The as string cast turns a non-string registry value into null, and the null then
            // becomes empty.
            return new IxtelinLaptopInfo()
            {
                Mfr = RegistryHelper.GetRegistryValue(BiosKey, "SystemManufacturer", string.Empty) as string ?? string.Empty,
                Model = RegistryHelper.GetRegistryValue(BiosKey, "SystemProductName", string.Empty) as string ?? string.Empty,
                SKU = RegistryHelper.GetRegistryValue(BiosKey, "SystemSKU", string.Empty) as string ?? string.Empty
            };
        }
    }
}
