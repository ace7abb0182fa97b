/*
 * Shows an error dialog whose texts, colours, icon and button captions come from an
 * ErrorPopupParameters object handed in through DialogParameter. When the control loads, it copies
 * each field of that object into a matching dependency property. Each property's change callback
 * forwards to a protected virtual handler that writes the new value into a named element, so the
 * visuals change only when a value actually changes. ErrorType picks the colour scheme, icon and
 * continue-button setup. The button handlers raise their events and then report Cancel or Continue
 * through CloseDialogCallback, and the hyperlink handler hands the configured support URL to
 * AppLaunchHelper.
 */
using Ixtelin.Installer.UI.Language.Attached;
using Ixtelin.Installer.UI.Language.Service;
using Ixtelin.Installer.UI.Navigation;
using Ixtelin.Installer.UI.IxtelinControls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ixtelin.Installer.UI.View
{
    /// <summary>
    /// PopupErrorUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class PopupErrorUserControl : UserControl, ICanRecieveDialogParameter, ICanCloseDialog
    {

        /// <summary>
        /// Raised with the clicked button as sender, before CloseDialogCallback reports Cancel.
        /// </summary>
        public event EventHandler CancelButtonClicked;
        /// <summary>
        /// Raised with the clicked button as sender, before CloseDialogCallback reports Continue.
        /// </summary>
        public event EventHandler ContinueButtonClicked;
        /// <summary>
        /// Has no explicit default, so it starts at the enum's zero value. WPF calls
        /// ErrorType_Changed only when the new value differs from the current one, so assigning
        /// that zero value first leaves the border, icon and title colour as the markup set them.
        /// </summary>
        public static readonly DependencyProperty ErrorTypeProperty =
               DependencyProperty.Register("ErrorType",
                                           typeof(ErrorPopupType),
                                           typeof(PopupErrorUserControl),
                                           new PropertyMetadata(new PropertyChangedCallback(ErrorType_Changed)));
        /// <summary>
        /// Registered without metadata, so it defaults to null and runs no change callback when
        /// set.
        /// </summary>
        public static readonly DependencyProperty ErrorIconProperty =
                DependencyProperty.Register("ErrorIcon",
                                            typeof(ImageSource),
                                            typeof(PopupErrorUserControl));

        /// <summary>
        /// Like the other string properties below, this defaults to null, and its callback copies
        /// each new value straight into its text element.
        /// </summary>
        public static readonly DependencyProperty ErrorTitleProperty =
                   DependencyProperty.Register("ErrorTitle",
                                                typeof(string),
                                                typeof(PopupErrorUserControl),
                                               new PropertyMetadata(new PropertyChangedCallback(ErrorTitle_Changed)));

        public static readonly DependencyProperty ErrorMessage1Property =
            DependencyProperty.Register("ErrorMessage1",
                                       typeof(string),
                                       typeof(PopupErrorUserControl),
                                       new PropertyMetadata(new PropertyChangedCallback(ErrorMessage1_Changed)));

        public static readonly DependencyProperty ErrorMessage2Property =
               DependencyProperty.Register("ErrorMessage2",
                                           typeof(string),
                                           typeof(PopupErrorUserControl),
                                           new PropertyMetadata(new PropertyChangedCallback(ErrorMessage2_Changed)));

        public static readonly DependencyProperty ErrorMessageErrorCodeProperty =
               DependencyProperty.Register("ErrorMessageErrorCode",
                                           typeof(string),
                                           typeof(PopupErrorUserControl),
                                           new PropertyMetadata(new PropertyChangedCallback(ErrorMessageErrorCode_Changed)));

        public static readonly DependencyProperty ErrorMessage3Property =
               DependencyProperty.Register("ErrorMessage3",
                                           typeof(string),
                                           typeof(PopupErrorUserControl),
                                           new PropertyMetadata(new PropertyChangedCallback(ErrorMessage3_Changed)));
        /// <summary>
        /// Holds a localization key, not display text; its callback passes the key to the Text
        /// attached property and shows or hides errorMessage4.
        /// </summary>
        public static readonly DependencyProperty ErrorMessage4KeyProperty =
                 DependencyProperty.Register("ErrorMessage4Key",
                                             typeof(string),
                                             typeof(PopupErrorUserControl),
                                             new PropertyMetadata(new PropertyChangedCallback(ErrorMessage4Key_Changed)));

        public static readonly DependencyProperty CancelButtonTextProperty =
             DependencyProperty.Register("CancelButtonText",
                                         typeof(string),
                                         typeof(PopupErrorUserControl),
                                         new PropertyMetadata(new PropertyChangedCallback(CancelButtonText_Changed)));
        public static readonly DependencyProperty ContinueButtonTextProperty =
             DependencyProperty.Register("ContinueButtonText",
                                         typeof(string),
                                         typeof(PopupErrorUserControl),
                                         new PropertyMetadata(new PropertyChangedCallback(ContinueButtonText_Changed)));

        /// <summary>
        /// The constructor subscribes to Loaded instead of reading DialogParameter, because that
        /// property can only be assigned after construction finishes.
        /// </summary>
        public PopupErrorUserControl()
        {
            this.InitializeComponent();
            Loaded += ErrorPopupUserControl_Loaded;
        }

        /// <summary>
        /// DialogParameter is read only here, so it must be set before the control loads; any value
        /// that is not ErrorPopupParameters leaves every property at its default. Loaded can run
        /// again if the control is re-added to the tree, but re-assigning equal values fires no
        /// callbacks.
        /// </summary>
        private void ErrorPopupUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DialogParameter is ErrorPopupParameters parameter)
            {
                ErrorTitle = parameter.ErrorTitle;
                ErrorMessage1 = parameter.ErrorMessage1;
                ErrorMessage2 = parameter.ErrorMessage2;
                ErrorMessageErrorCode = parameter.ErrorMessageErrorCode;
                ErrorMessage3 = parameter.ErrorMessage3;

                ErrorMessage4Key = parameter.ErrorMessage4Key;

                CancelButtonText = parameter.CancelButtonText;
                ContinueButtonText = parameter.ContinueButtonText;
                ErrorType = parameter.ErrorType;
                // Example: IsShowDevice true resizes the popup to 700 by 400 device-independent
                // units; when it is false, Width and Height keep whatever the markup gave them.
                if (parameter.IsShowDevice)
                {
                    Width = 700;
                    Height = 400;
                }
            }
        }




        /// <summary>
        /// The CLR wrappers only call GetValue and SetValue, so all logic lives in the change
        /// callbacks, which also run for bindings and styles that bypass these setters.
        /// </summary>
        public ErrorPopupType ErrorType
        {
            get { return (ErrorPopupType)GetValue(ErrorTypeProperty); }
            set { SetValue(ErrorTypeProperty, value); }
        }
        public ImageSource ErrorIcon
        {
            get { return (ImageSource)GetValue(ErrorIconProperty); }
            set { SetValue(ErrorIconProperty, value); }
        }


        public string ErrorTitle
        {
            get { return (string)GetValue(ErrorTitleProperty); }
            set { SetValue(ErrorTitleProperty, value); }
        }
        public string ErrorMessage1
        {
            get { return (string)GetValue(ErrorMessage1Property); }
            set { SetValue(ErrorMessage1Property, value); }
        }
        public string ErrorMessage2
        {
            get { return (string)GetValue(ErrorMessage2Property); }
            set { SetValue(ErrorMessage2Property, value); }
        }
        public string ErrorMessageErrorCode
        {
            get { return (string)GetValue(ErrorMessageErrorCodeProperty); }
            set { SetValue(ErrorMessageErrorCodeProperty, value); }
        }
        public string ErrorMessage3
        {
            get { return (string)GetValue(ErrorMessage3Property); }
            set { SetValue(ErrorMessage3Property, value); }
        }
        public string ErrorMessage4Key
        {
            get { return (string)GetValue(ErrorMessage4KeyProperty); }
            set { SetValue(ErrorMessage4KeyProperty, value); }
        }
        public string CancelButtonText
        {
            get { return (string)GetValue(CancelButtonTextProperty); }
            set { SetValue(CancelButtonTextProperty, value); }
        }
        public string ContinueButtonText
        {
            get { return (string)GetValue(ContinueButtonTextProperty); }
            set { SetValue(ContinueButtonTextProperty, value); }
        }

        /// <summary>
        /// WPF passes the owning instance as d; each static callback casts it and forwards the old
        /// and new values to a protected virtual handler that a derived class may override.
        /// </summary>
        private static void ErrorType_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupErrorUserControl).OnErrorTypeChanged((ErrorPopupType)e.OldValue, (ErrorPopupType)e.NewValue);

        }

        /// <summary>
        /// Maps the type to a visual scheme. The three yellow values get the warning brush and icon
        /// and make Continue the default button. The two red values get the critical brush, the
        /// error icon and the critical fill style on Continue. GreenRestartRequired gets the accent
        /// brush and retry icon, clears Continue's style and makes it the default button. Any other
        /// value changes nothing.
        /// </summary>
        protected virtual void OnErrorTypeChanged(ErrorPopupType oldValue, ErrorPopupType newValue)
        {

            switch (newValue)
            {
                case ErrorPopupType.YellowServerUnavailable:
                case ErrorPopupType.YellowUnexpectedTimeout:
                case ErrorPopupType.YellowUnknownError:
                    // TryFindResource returns null for a missing key, and the as cast yields null
                    // for anything that is not a SolidColorBrush, so the border is left with no
                    // brush rather than throwing.
                    errorBorder.BorderBrush = (Application.Current.TryFindResource("IxtelinWarnBrush") as SolidColorBrush);
                    // This is a relative pack URI into the assembly's Resources folder, and a new
                    // BitmapImage is built on every type change.
                    errorIcon.Source = new BitmapImage(new Uri("/Ixtelin.Installer.UI;component/Resources/Images/Icon/icon_warning.png", UriKind.Relative));
                    errorTitle.Foreground = (Application.Current.TryFindResource("IxtelinWarnBrush") as SolidColorBrush);
                    // IsDefault makes pressing Enter activate the continue button.
                    errorContinueButton.IsDefault = true;


                    break;

                case ErrorPopupType.RedExitWarning:
                case ErrorPopupType.RedExitClearn:
                    errorBorder.BorderBrush = (Application.Current.TryFindResource("IxtelinCriticalBrush") as SolidColorBrush);
                    errorIcon.Source = new BitmapImage(new Uri("/Ixtelin.Installer.UI;component/Resources/Images/Icon/icon_error.png", UriKind.Relative));
                    errorTitle.Foreground = (Application.Current.TryFindResource("IxtelinCriticalBrush") as SolidColorBrush);
                    // Only the red types give Continue the critical fill style.
                    errorContinueButton.Style = Application.Current.TryFindResource("IxtelinButtonFillCriticalStyle") as Style;

                    break;
                case ErrorPopupType.GreenRestartRequired:
                    errorBorder.BorderBrush = (Application.Current.TryFindResource("IxtelinAccentBrush") as SolidColorBrush);
                    errorIcon.Source = new BitmapImage(new Uri("/Ixtelin.Installer.UI;component/Resources/Images/Icon/icon_retry.png", UriKind.Relative));
                    errorTitle.Foreground = (Application.Current.TryFindResource("IxtelinAccentBrush") as SolidColorBrush);
                    // Setting Style to null drops any explicit style, such as the critical one
                    // left by an earlier red type, so the button falls back to its default look.
                    errorContinueButton.Style = null;

                    errorContinueButton.IsDefault = true;

                    break;
                default:
                    break;


            }

        }

        private static void ErrorTitle_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupErrorUserControl).OnErrorTitleChanged((string)e.OldValue, (string)e.NewValue);

        }

        /// <summary>
        /// Example: setting ErrorTitle to a string writes it straight to errorTitle.Text, and null
        /// clears the text.
        /// </summary>
        protected virtual void OnErrorTitleChanged(string oldValue, string newValue)
        {
            errorTitle.Text = newValue;
        }



        private static void ErrorMessage1_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupErrorUserControl).OnErrorMessage1Changed((string)e.OldValue, (string)e.NewValue);

        }

        protected virtual void OnErrorMessage1Changed(string oldValue, string newValue)
        {
            errorMessage1.Text = newValue;
        }



        private static void ErrorMessage2_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupErrorUserControl).OnErrorMessage2Changed((string)e.OldValue, (string)e.NewValue);

        }

        protected virtual void OnErrorMessage2Changed(string oldValue, string newValue)
        {
            errorMessage2.Text = newValue;
        }




        private static void ErrorMessageErrorCode_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupErrorUserControl).OnErrorMessageErrorCodeChanged((string)e.OldValue, (string)e.NewValue);

        }

        protected virtual void OnErrorMessageErrorCodeChanged(string oldValue, string newValue)
        {
            errorMessageErrorCode.Text = newValue;
        }




        private static void ErrorMessage3_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupErrorUserControl).OnErrorMessage3Changed((string)e.OldValue, (string)e.NewValue);

        }

        protected virtual void OnErrorMessage3Changed(string oldValue, string newValue)
        {
            errorMessage3.Text = newValue;
        }




        private static void ErrorMessage4Key_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupErrorUserControl).OnErrorMessage4KeyChanged((string)e.OldValue, (string)e.NewValue);

        }

        /// <summary>
        /// Example: a null or empty key collapses errorMessage4 so it takes no layout space, while
        /// any other key is set as the element's text key and makes it visible.
        /// </summary>
        protected virtual void OnErrorMessage4KeyChanged(string oldValue, string newValue)
        {
            Text.SetTextKey(errorMessage4, newValue);
            errorMessage4.Visibility = string.IsNullOrEmpty(newValue) ? Visibility.Collapsed : Visibility.Visible;

        }




        private static void CancelButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupErrorUserControl).OnCancelButtonTextChanged((string)e.OldValue, (string)e.NewValue);

        }

        protected virtual void OnCancelButtonTextChanged(string oldValue, string newValue)
        {
            errorCancelButton.Content = newValue;
        }




        private static void ContinueButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupErrorUserControl).OnContinueButtonTextChanged((string)e.OldValue, (string)e.NewValue);

        }

        protected virtual void OnContinueButtonTextChanged(string oldValue, string newValue)
        {
            errorContinueButton.Content = newValue;
        }




        /// <summary>
        /// Subscribers hear the click first, then CloseDialogCallback reports Cancel; either step
        /// is skipped when nothing is attached.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.CancelButtonClicked?.Invoke(sender, e);
            this.CloseDialogCallback?.Invoke(UserActionResult.Cancel);
        }

        /// <summary>
        /// Uses the same order as the cancel handler, but reports Continue.
        /// </summary>
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            this.ContinueButtonClicked?.Invoke(sender, e);
            this.CloseDialogCallback?.Invoke(UserActionResult.Continue);
        }
        /// <summary>
        /// Expected to hold an ErrorPopupParameters object, and read only when the control loads.
        /// </summary>
        public object DialogParameter { get; set; }

        /// <summary>
        /// Set by the code that shows the dialog; when it is null, the buttons only raise their
        /// events.
        /// </summary>
        public CloseDialogDelegate CloseDialogCallback { get; set; }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {

            // Passes the configured support URL and an empty string to AppLaunchHelper; no dialog
            // result is reported.
            Core.Install.AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.CustomerSupportUrl, "");
        }
    }
}
