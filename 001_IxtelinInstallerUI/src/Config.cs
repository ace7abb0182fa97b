/*
 * Holds the UI's fixed settings as static members of one class: app internal names, outside links,
 * the analytics root, time-outs and toast icon paths. Most are const strings and ints. The icon
 * paths are static readonly because they are built with Path.Combine when the type is first
 * initialized. ToastAppLogoDict is created empty and mutable, and nothing here adds entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixtelin.Installer.UI.Toast;

namespace Ixtelin.Installer.UI
{
    /// <summary>
    /// The UI's constants: links, internal app names, time-outs and toast icons.
    /// </summary>
    public static class Config
    {
        public const string IxtelinChromaInternalName = "chroma";
        public const string IxtelinSynapses4InternalName = "emily3";

        /// <summary>
        /// These are const, so an assembly that uses them compiles the value in, and changing one
        /// means rebuilding its users too.
        /// </summary>
        public const string IxtelinLicensePageLink = "https://www.ixtelin.example/legal/license";
        public const string CustomerSupportUrl = "https://support.ixtelin.example";
        public const string IxtelinFacebookUrl = "https://www.facebook.com/ixtelin";
        public const string IxtelinInstagramUrl = "https://www.instagram.com/ixtelin";
        public const string IxtelinThreadsUrl = "https://www.threads.net/@ixtelin";
        public const string IxtelinYoutubeUrl = "https://www.youtube.com/@ixtelin";
        public const string IxtelinTiktokUrl = "https://www.tiktok.com/@ixtelin";
        public const string IxtelinTwitchUrl = "https://www.twitch.tv/ixtelin";
        public const string IxtelinDiscordUrl = "https://discord.gg/ixtelin";
        public const string IxtelinInsiderUrl = "https://insider.ixtelin.example";
        public const string IxtelinXUrl = "https://x.com/ixtelin";

        /// <summary>
        /// The analytics server the launch events, diagnostics and keep-alives go to.
        /// </summary>
        public const string AnalyticsServerRoot = "https://analytics.vendorapi.example";

        /// <summary>
        /// Time-outs in seconds.
        /// </summary>
        public const int LoadServerManifestTimeout = 30;
        public const int LoadServerDetectManagerTimeout = 30;
        public const int LoadDeviceInfoTimeout = 10;

        /// <summary>
        /// Rooted at AppContext.BaseDirectory rather than the working directory, so the icons are
        /// looked for under Resources/Images/Toast beside the app however it was started; nothing
        /// here checks that the files exist.
        /// </summary>
        private static readonly string ToastIconFolder = Path.Combine(AppContext.BaseDirectory, "Resources", "Images", "Toast");
        public static readonly string ToastIconForServerUnavailable = Path.Combine(ToastIconFolder, "toast_server_unavailable.png");
        public static readonly string ToastIconForUnknownError = Path.Combine(ToastIconFolder, "toast_unknown_error.png");
        public static readonly string ToastIconForRestartRequired = Path.Combine(ToastIconFolder, "toast_restart_required.png");

        /// <summary>
        /// Toast logos by toast type and lower-cased internal name, for toasts given no logo.
        /// </summary>
        public static readonly Dictionary<Tuple<IxtelinInstallerToastType, string>, Uri> ToastAppLogoDict = new Dictionary<Tuple<IxtelinInstallerToastType, string>, Uri>();
    }
}
