namespace Ixtelin.Installer.UI.View
{
    /// <summary>
    /// Chooses the error popup's colour, icon and button style.
    /// </summary>
    public enum ErrorPopupType
    {
        YellowServerUnavailable,
        YellowUnexpectedTimeout,
        YellowUnknownError,
        RedExitWarning,
        RedExitClearn,
        GreenRestartRequired,
    }

    /// <summary>
    /// The dialog parameter of PopupErrorUserControl.
    /// </summary>
    public class ErrorPopupParameters
    {
        public ErrorPopupType ErrorType { get; set; }

        public string ErrorTitle { get; set; }

        public string ErrorMessage1 { get; set; }

        public string ErrorMessage2 { get; set; }

        public string ErrorMessageErrorCode { get; set; }

        public string ErrorMessage3 { get; set; }

        /// <summary>
        /// A language key, not display text.
        /// </summary>
        public string ErrorMessage4Key { get; set; }

        public string CancelButtonText { get; set; }

        public string ContinueButtonText { get; set; }

        /// <summary>
        /// Shown over the device page, at its larger size.
        /// </summary>
        public bool IsShowDevice { get; set; }
    }
}
