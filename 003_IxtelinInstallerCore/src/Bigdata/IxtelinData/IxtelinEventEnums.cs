/*
 * Values that SendBigData turns into text with Enum.GetName and puts in big-data records. Renaming
 * or respelling a member therefore changes the data sent, not just the code.
 */
namespace Ixtelin.Installer.Core.Bigdata.IxtelinData
{
    /// <summary>
    /// Uninstall is the only category that makes SendBigData add the cached uninstall reason and
    /// description.
    /// </summary>
    public enum IxtelinEventCategory
    {
        APM,
        ActivityManager,
        Application,
        CrossPromotion,
        Download,
        FirstInstall,
        Install,
        InstallerApp,
        InstallerInstallingAppsListPromotion,
        Launcher,
        Open,
        OtherProductApps,
        SupportCenterProductInstallModule,
        Uninstall,
    }

    /// <summary>
    /// Each member name, underscores included, is sent as the action text.
    /// </summary>
    public enum IxtelinEventAction
    {
        APM_InstallAppPageViewed,
        APM_MoreProductsViewed,
        APM_OpenApp,
        ApplicationLaunched,
        Clicks,
        CrossPromotion_Windows_CrossPromotionPage_PreviousState_App_Active,
        CrossPromotion_Windows_CrossPromotionPage_View,
        CrossPromotion_Windows_Download_Install_View,
        Download_Bar_Most_Starts,
        FunctionConfirmed,
        ImpressionEvent,
        Install,
        Install_Btn_Pressed,
        Launch,
        Launch_App_Click,
        Open_Progressbar_Open_Document_Started,
        ProductInstalled,
        ProductMarketing_PDPPage_Learn_More_Click,
        ProductMarketing_PDPPage_SocialMedia_Click,
        Startup,
        Uninstall_Bar_Most_Cancel_Click,
    }

    /// <summary>
    /// How the user came to the app the event is about.
    /// </summary>
    public enum IxtelinEventPromoteMethod
    {
        /// <summary>
        /// GetPromoteMethod gives None for the app the installer was started for and FirstSelected
        /// for any other.
        /// </summary>
        None,
        AppUpdateCenter,
        Direct,
        FirstSelected,
        NextSelected,
        Normal,
        ProductInstalled,
        Promotion,
    }

    /// <summary>
    /// The social link an event is about; None and Null are both sent as given.
    /// </summary>
    public enum IxtelinSocialPlatform
    {
        /// <summary>
        /// None is the default of SendBigData's socialPlatform parameter; every value is also part
        /// of the key of SentBigDataCacheDict.
        /// </summary>
        None,
        Null,
        Normal,
        Facebook,
        Instagram,
        Threads,
        Youtube,
        Tiktok,
        Twitch,
        Discord,
        IxtelinInsider,
        X,
    }
}
