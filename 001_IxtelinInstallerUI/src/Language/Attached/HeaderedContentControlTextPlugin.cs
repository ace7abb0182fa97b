/*
 * Sets a HeaderedContentControl's Header to localized text chosen by the attached Text properties.
 * The constructor hooks Loaded and Unloaded, which attach and detach a LanguageChanged handler on
 * the language resource. That handler refreshes bindings on the Text properties and calls Invalid,
 * and Invalid schedules a single Update on the dispatcher. Update picks literal text or a
 * translated key, formats it with the ten parameters and an optional plural count when parameter
 * calculation is on, applies the text case and assigns Header.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Ixtelin.Installer.UI.Language.Service;

namespace Ixtelin.Installer.UI.Language.Attached;

/// <summary>
///  HeaderedContentControl text plugin.
/// </summary>
    internal class HeaderedContentControlTextPlugin : ITextPlugin
    {
        #region Private Members

        /// <summary>
        /// The control whose Header is written; assigned only in the constructor.
        /// </summary>
        private HeaderedContentControl _headeredContentControl;
        /// <summary>
        /// Tag of the language used by the most recent Update; null until an Update runs with the
        /// language service available.
        /// </summary>
        private string _preLanguageTag;
        /// <summary>
        /// Set by Invalid and cleared by Update, marking that an Update is already waiting on the
        /// dispatcher.
        /// </summary>
        private bool _isNeedUpdate;

        #endregion //Private Members

        #region Constructions

        /// <summary>
        /// Create HeaderedContentControl text plugin by specify headeredContentControl.
        /// </summary>
        /// <param name="headeredContentControl">Specify HeaderedContentControl.</param>
        /// <exception cref="ArgumentNullException">headeredContentControl can't be null</exception>
        public HeaderedContentControlTextPlugin(HeaderedContentControl headeredContentControl)
        {
            if (headeredContentControl == null)
            {
                throw new ArgumentNullException(@"headeredContentControl");
            }

            _headeredContentControl = headeredContentControl;

            // Listening for language changes starts only in Loaded, so a control that is never
            // loaded is never subscribed.
            _headeredContentControl.Loaded += _headeredContentControl_Loaded;
            _headeredContentControl.Unloaded += _headeredContentControl_Unloaded;
        }

        #endregion //Constructions

        #region ITextPlugin Members

        /// <summary>
        /// Does the plugin be invalid.
        /// </summary>
        public bool IsNeedUpdate
        {
            get
            {
                return _isNeedUpdate;
            }
            set
            {
                _isNeedUpdate = value;
            }
        }

        /// <summary>
        /// Invalid the plugin, let it update later.
        /// </summary>
        public void Invalid()
        {
            // Invalid touches the dispatcher and the pending flag, so calls from a non-UI thread
            // are rejected with a plain Exception.
            if (!_headeredContentControl.Dispatcher.CheckAccess())
            {
                throw new Exception(@"Must be call on UI thread.");
            }

            // An Update is already queued and will read the latest property values when it runs,
            // so queueing another is unnecessary.
            if (_isNeedUpdate)
            {
                return;
            }
            _isNeedUpdate = true;
            _headeredContentControl.Dispatcher.BeginInvoke(new Action(Update));
        }

        /// <summary>
        /// Update the plugin immediately.
        /// </summary>
        public void Update()
        {
            // Clearing the flag before the work means an Invalid from inside this Update still
            // queues a new pass.
            _isNeedUpdate = false;

            if (LanguageService.IsInitialized || !DesignerHelper.IsDesignMode)
            {
                _preLanguageTag = LanguageService.Resource.CurrentLanguageTag;
            }

            HeaderedContentControl headeredContentControl = _headeredContentControl;
            string key = Text.GetTextKey(headeredContentControl);
            string text = Text.GetText(headeredContentControl);
            var textCase = Text.GetTextCase(headeredContentControl);
            var textPluralCount = Text.GetTextPluralCount(headeredContentControl);

            // With no key and no literal text there is nothing to resolve, so Header is cleared.
            if (string.IsNullOrEmpty(key) && string.IsNullOrEmpty(text))
            {
                headeredContentControl.Header = null;
                return;
            }

            string t = text;
            if (string.IsNullOrEmpty(t) && !string.IsNullOrEmpty(key))
            {
                // In the designer without an initialized service the key is displayed as is;
                // otherwise the translation is requested in its original case, with the text case
                // applied at the end.
                if (LanguageService.IsInitialized || !DesignerHelper.IsDesignMode)
                {
                    t = LanguageService.GetText(key, TextCases.Original);
                    if (string.IsNullOrEmpty(t) && DesignerHelper.IsDesignMode)
                    {
                        t = key;
                    }
                }
                else
                {
                    t = key;
                }
            }

            // Only a runtime lookup that returns nothing reaches here with an empty string, since
            // every other branch leaves t non-empty.
            if (string.IsNullOrEmpty(t))
            {
                headeredContentControl.Header = null;

                return;
            }

            if (!Text.GetIsParameterCalculationEnabled(headeredContentControl))
            {
                headeredContentControl.Header = TextHelper.ApplyTextCase(t, textCase);

                return;
            }

            // Parameter0 to Parameter9 are gathered into one array in index order for the
            // formatting helpers.
            object[] par = new object[] {
                Text.GetParameter0(headeredContentControl),
                Text.GetParameter1(headeredContentControl),
                Text.GetParameter2(headeredContentControl),
                Text.GetParameter3(headeredContentControl),
                Text.GetParameter4(headeredContentControl),
                Text.GetParameter5(headeredContentControl),
                Text.GetParameter6(headeredContentControl),
                Text.GetParameter7(headeredContentControl),
                Text.GetParameter8(headeredContentControl),
                Text.GetParameter9(headeredContentControl)
            };

            string resultString;
            // A non-null plural count selects FormatCountString with that count; without one
            // FormatString is used.
            if (textPluralCount != null)
            {
                resultString = TextHelper.FormatCountString(t, textPluralCount.Value, par);
            }
            else
            {
                resultString = TextHelper.FormatString(t, par);
            }

            headeredContentControl.Header = TextHelper.ApplyTextCase(resultString, textCase);
        }

        #endregion //ITextPlugin Members

        #region HeaderedContentControl Events

        private void _headeredContentControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching here stops the language resource from holding this plugin and its control
            // after the control leaves the tree.
            if (LanguageService.IsInitialized || !DesignerHelper.IsDesignMode)
            {
                ILanguageResource resource = LanguageService.Resource;

                resource.LanguageChanged -= Resources_LanguageChanged;
            }
        }

        private void _headeredContentControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (LanguageService.IsInitialized || !DesignerHelper.IsDesignMode)
            {
                ILanguageResource resource = LanguageService.Resource;
                // With the listener property off, the header keeps the text of its last Update
                // across language changes.
                if (Text.GetIsLanguageChangingListenerEnabled(_headeredContentControl))
                {
                    resource.LanguageChanged += Resources_LanguageChanged;

                    // Changes raised while unloaded were not heard; comparing with the tag saved
                    // by the last Update detects them, and an empty tag means there is nothing to
                    // compare yet.
                    if (!string.IsNullOrEmpty(_preLanguageTag) && _preLanguageTag != resource.CurrentLanguageTag)
                    {
                        Invalid();
                    }
                }
            }
        }

        void Resources_LanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            // Runs the refresh on the control's dispatcher, where Invalid is allowed, regardless
            // of the thread raising the event.
            _headeredContentControl.Dispatcher.BeginInvoke(new Action(() => {
                foreach (var property in new DependencyProperty[] { 
                    Text.TextKeyProperty,
                    Text.TextProperty,
                    Text.TextCaseProperty,
                    Text.Parameter0Property,
                    Text.Parameter1Property,
                    Text.Parameter2Property,
                    Text.Parameter3Property,
                    Text.Parameter4Property,
                    Text.Parameter5Property,
                    Text.Parameter6Property,
                    Text.Parameter7Property,
                    Text.Parameter8Property,
                    Text.Parameter9Property,
                })
                {
                    // Each bound Text property re-reads its source so the values Update reads
                    // reflect the current bindings.
                    var bindingExpression =
                        BindingOperations.GetBindingExpression(_headeredContentControl, property);

                    if (bindingExpression != null)
                    {
                        bindingExpression.UpdateTarget();
                    }
                }

                // Queues Update after the binding refreshes above.
                Invalid();
            }));
        }

        #endregion //HeaderedContentControl Events
    }
