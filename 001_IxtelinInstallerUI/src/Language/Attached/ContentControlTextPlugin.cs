/*
 * Keeps a ContentControl's Content in step with localized text described by the attached Text
 * properties. Loaded subscribes to the language resource's LanguageChanged event and Unloaded
 * unsubscribes. A language change refreshes the Text property bindings and calls Invalid, which
 * queues one Update on the dispatcher. Update resolves the string from literal text or a resource
 * key, optionally formats it with ten parameters and a plural count, applies the text case and
 * writes Content.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Ixtelin.Installer.UI.Language.Service;

namespace Ixtelin.Installer.UI.Language.Attached;

/// <summary>
///  ContentControl用的文本插件。
/// </summary>
    internal class ContentControlTextPlugin : ITextPlugin
    {
        #region Private Members

        private ContentControl _contentControl;
        /// <summary>
        /// Language tag in effect at the last Update; Loaded compares it with the current tag to
        /// catch a change missed while the control was unloaded.
        /// </summary>
        private string _preLanguageTag;
        /// <summary>
        /// True while an Update is queued, so repeated Invalid calls made before it runs collapse
        /// into one.
        /// </summary>
        private bool _isNeedUpdate;

        #endregion //Private Members

        #region Constructions

        /// <summary>
        /// 利用指定的ContentControl创建ContentControl用的文本插件。
        /// </summary>
        /// <param name="contentControl">指定的ContentControl。</param>
        /// <exception cref="ArgumentNullException">contentControl为空。</exception>
        public ContentControlTextPlugin(ContentControl contentControl)
        {
            if (contentControl == null)
            {
                throw new ArgumentNullException(@"contentControl");
            }

            _contentControl = contentControl;

            _contentControl.Loaded += _contentControl_Loaded;
            _contentControl.Unloaded += _contentControl_Unloaded;
        }

        #endregion //Constructions

        #region ITextPlugin Members

        /// <summary>
        /// 获取或设置插件是否需要更新。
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
        /// 使该插件失效，即让语言特性稍后更新文本内容。
        /// </summary>
        public void Invalid()
        {
            // Only the UI thread may call this; any other thread gets a plain Exception instead of
            // a queued update.
            if (!_contentControl.Dispatcher.CheckAccess())
            {
                throw new Exception(@"Must be call on UI thread.");
            }

            // For example, with three property changes before the dispatcher runs, the first call
            // queues Update and the next two return here.
            if (_isNeedUpdate)
            {
                return;
            }
            _isNeedUpdate = true;
            _contentControl.Dispatcher.BeginInvoke(new Action(Update));
        }

        /// <summary>
        /// 立即更新依附特性绑定对象的文本内容。
        /// </summary>
        public void Update()
        {
            // Cleared first, so an Invalid raised during this Update queues a fresh one rather
            // than being dropped.
            _isNeedUpdate = false;

            // At runtime the service is always used; in the designer it is used only once it is
            // initialized.
            if (LanguageService.IsInitialized || !DesignerHelper.IsDesignMode)
            {
                _preLanguageTag = LanguageService.Resource.CurrentLanguageTag;
            }

            ContentControl contentControl = _contentControl;
            string key = Text.GetTextKey(contentControl);
            string text = Text.GetText(contentControl);
            var textCase = Text.GetTextCase(contentControl);
            var textPluralCount = Text.GetTextPluralCount(contentControl);

            if (string.IsNullOrEmpty(key) && string.IsNullOrEmpty(text))
            {
                contentControl.Content = null;
                return;
            }

            // A non-empty literal Text takes precedence; TextKey is looked up only when Text is
            // null or empty.
            string t = text;
            if (string.IsNullOrEmpty(t) && !string.IsNullOrEmpty(key))
            {
                if (LanguageService.IsInitialized || !DesignerHelper.IsDesignMode)
                {
                    t = LanguageService.GetText(key, TextCases.Original);
                    // In the designer a missing translation shows the key itself; at runtime it
                    // leaves t empty and Content is cleared below.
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

            if (string.IsNullOrEmpty(t))
            {
                contentControl.Content = null;

                return;
            }

            // Without parameter calculation the ten parameters are never read and the text is only
            // passed through ApplyTextCase.
            if (!Text.GetIsParameterCalculationEnabled(contentControl))
            {
                contentControl.Content = TextHelper.ApplyTextCase(t, textCase);

                return;
            }

            object[] par = new object[] {
                Text.GetParameter0(contentControl),
                Text.GetParameter1(contentControl),
                Text.GetParameter2(contentControl),
                Text.GetParameter3(contentControl),
                Text.GetParameter4(contentControl),
                Text.GetParameter5(contentControl),
                Text.GetParameter6(contentControl),
                Text.GetParameter7(contentControl),
                Text.GetParameter8(contentControl),
                Text.GetParameter9(contentControl)
            };

            string resultString;
            // A set plural count goes to FormatCountString together with the parameters; otherwise
            // FormatString uses the parameters alone.
            if (textPluralCount != null)
            {
                resultString = TextHelper.FormatCountString(t, textPluralCount.Value, par);
            }
            else
            {
                resultString = TextHelper.FormatString(t, par);
            }

            contentControl.Content = TextHelper.ApplyTextCase(resultString, textCase);
        }

        #endregion //ITextPlugin Members

        #region ContentControl Events

        private void _contentControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing stops the language resource from keeping and updating an unloaded
            // control; a later Loaded subscribes again.
            if (LanguageService.IsInitialized || !DesignerHelper.IsDesignMode)
            {
                ILanguageResource resource = LanguageService.Resource;

                resource.LanguageChanged -= Resources_LanguageChanged;
            }
        }

        private void _contentControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (LanguageService.IsInitialized || !DesignerHelper.IsDesignMode)
            {
                ILanguageResource resource = LanguageService.Resource;
                if (Text.GetIsLanguageChangingListenerEnabled(_contentControl))
                {
                    resource.LanguageChanged += Resources_LanguageChanged;

                    // An unloaded control misses LanguageChanged, so a tag that differs from the
                    // one recorded at the last Update triggers a refresh; a null or empty recorded
                    // tag skips the check.
                    if (!string.IsNullOrEmpty(_preLanguageTag) && _preLanguageTag != resource.CurrentLanguageTag)
                    {
                        Invalid();
                    }
                }
            }
        }

        void Resources_LanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            // Posting to the control's dispatcher means Invalid below runs on the UI thread, as it
            // requires, whichever thread raises the event.
            _contentControl.Dispatcher.BeginInvoke(new Action(() => {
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
                    // Forcing each bound property to re-read its source lets the queued Update see
                    // current key, text, case and parameter values.
                    var bindingExpression =
                        BindingOperations.GetBindingExpression(_contentControl, property);

                    if (bindingExpression != null)
                    {
                        bindingExpression.UpdateTarget();
                    }
                }

                Invalid();
            }));
        }

        #endregion //ContentControl Events
    }
