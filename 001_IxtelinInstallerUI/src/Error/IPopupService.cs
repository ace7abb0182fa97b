/*
 * Declares the installer's popups as awaitable calls. Each reduces the dialog's outcome to a bool,
 * so callers only branch on continue or cancel. Some take data for the popup to show: an error
 * code, an app name, promotion parameters or a list of apps.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixtelin.Installer.Core.Models;
using Ixtelin.Installer.UI.View.Controls;

namespace Ixtelin.Installer.UI.Error
{
    /// <summary>
    /// The installer's popups; each answers true when the user chose to continue.
    /// </summary>
    public interface IPopupService
    {
        Task<bool> ShowRedExitWarningAsync();

        Task<bool> ShowGreenRestartRequiredAsync();

        Task<bool> ShowYellowServerUnavailableAsync(bool showDevice);

        Task<bool> ShowYellowUnknownErrorAsync(int errorCode);

        Task<bool> ShowUninstallSy3WarningAsync(string appPublicName);

        Task<bool> ShowCrossPromotionAsync(CrossPromotionParameters parameters);

        Task<bool> ShowUninstallFeedbackAsync(List<IxtelinServerApp> apps);
    }
}
