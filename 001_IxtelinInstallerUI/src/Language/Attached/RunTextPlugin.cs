/*
 * Writes localized text into a Run's Text from the attached Text properties. Loaded and Unloaded
 * attach and detach a LanguageChanged handler on the language resource, and that handler refreshes
 * the Text property bindings before calling Invalid. Invalid queues a single Update on the
 * dispatcher, and Update resolves literal text or a translated key, formats it when parameter
 * calculation is on and applies the text case.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using Ixtelin.Installer.UI.Language.Service;

namespace Ixtelin.Installer.UI.Language.Attached
{
    /// <summary>
    /// Run用的文本插件。
    /// </summary>
    internal class RunTextPlugin : ITextPlugin
    {
        #region Private Members

        private Run _run;
        /// <summary>
        /// Language tag captured by the last Update, used on Loaded to spot a change made while the
        /// Run was unloaded.
        /// </summary>
        private string _preLanguageTag;
        /// <summary>
        /// Pending-update flag shared by Invalid and Update; true means an Update is already
        /// queued.
        /// </summary>
        private bool _isNeedUpdate;

        #endregion //Private Members

        #region Constructions

        /// <summary>
        /// 利用指定的Run创建Run用的文本插件。
        /// </summary>
        /// <param name="run">指定的Run。</param>
        /// <exception cref="ArgumentNullException">run为空。</exception>
        public RunTextPlugin(Run run)
        {
            if (run == null)
            {
                throw new ArgumentNullException(@"run");
            }

            _run = run;

            // A Run has its own Loaded and Unloaded events, which drive the subscription to
            // language changes.
            _run.Loaded += _run_Loaded;
            _run.Unloaded += _run_Unloaded;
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
            if (!_run.Dispatcher.CheckAccess())
            {
                throw new Exception(@"Must be call on UI thread.");
            }

            // Several Invalid calls before the queued Update runs produce only one Update.
            if (_isNeedUpdate)
            {
                return;
            }
            _isNeedUpdate = true;
            _run.Dispatcher.BeginInvoke(new Action(Update));
        }

        /// <summary>
        /// 立即更新依附特性绑定对象的文本内容。
        /// </summary>
        public void Update()
        {
            // Reset before reading the properties so a later Invalid, even one raised during this
            // pass, schedules again.
            _isNeedUpdate = false;

            if (LanguageService.IsInitialized || !DesignerHelper.IsDesignMode)
            {
                _preLanguageTag = LanguageService.Resource.CurrentLanguageTag;
            }

            Run run = _run;
            string key = Text.GetTextKey(run);
            string text = Text.GetText(run);
            var textCase = Text.GetTextCase(run);
            var textPluralCount = Text.GetTextPluralCount(run);

            if (string.IsNullOrEmpty(key) && string.IsNullOrEmpty(text))
            {
                run.Text = null;
                return;
            }

            string t = text;
            if (string.IsNullOrEmpty(t) && !string.IsNullOrEmpty(key))
            {
                // The lookup asks for the original case; the requested text case is applied only
                // after formatting.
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

            // Only a runtime lookup that finds no translation reaches here with an empty string,
            // and the Run's Text is set to null.
            if (string.IsNullOrEmpty(t))
            {
                run.Text = null;

                return;
            }

            // With parameter calculation off, the text skips formatting entirely and only gets its
            // case applied.
            if (!Text.GetIsParameterCalculationEnabled(run))
            {
                run.Text = TextHelper.ApplyTextCase(t, textCase);

                return;
            }

            object[] par = new object[] {
                Text.GetParameter0(run),
                Text.GetParameter1(run),
                Text.GetParameter2(run),
                Text.GetParameter3(run),
                Text.GetParameter4(run),
                Text.GetParameter5(run),
                Text.GetParameter6(run),
                Text.GetParameter7(run),
                Text.GetParameter8(run),
                Text.GetParameter9(run)
            };

            string resultString;
            // For example, a plural count of 3 is passed to FormatCountString along with the ten
            // parameters; a null count uses FormatString.
            if (textPluralCount != null)
            {
                resultString = TextHelper.FormatCountString(t, textPluralCount.Value, par);
            }
            else
            {
                resultString = TextHelper.FormatString(t, par);
            }

            run.Text = TextHelper.ApplyTextCase(resultString, textCase);
        }

        #endregion //ITextPlugin Members

        #region Run Events

        private void _run_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removing the handler on unload ends language updates for this Run until it loads
            // again.
            if (LanguageService.IsInitialized || !DesignerHelper.IsDesignMode)
            {
                ILanguageResource resource = LanguageService.Resource;

                resource.LanguageChanged -= Resources_LanguageChanged;
            }
        }

        private void _run_Loaded(object sender, RoutedEventArgs e)
        {
            if (LanguageService.IsInitialized || !DesignerHelper.IsDesignMode)
            {
                ILanguageResource resource = LanguageService.Resource;
                // The Run follows language changes only when the listener attached property is
                // enabled.
                if (Text.GetIsLanguageChangingListenerEnabled(_run))
                {
                    resource.LanguageChanged += Resources_LanguageChanged;

                    // A tag differing from the last Update's tag means the language changed while
                    // unsubscribed; a null or empty tag skips the check.
                    if (!string.IsNullOrEmpty(_preLanguageTag) && _preLanguageTag != resource.CurrentLanguageTag)
                    {
                        Invalid();
                    }
                }
            }
        }

        void Resources_LanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            // Marshals to the Run's dispatcher, since Invalid rejects calls from other threads.
            _run.Dispatcher.BeginInvoke(new Action(() => {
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
                    // Re-evaluates bindings on the key, text, case and Parameter0 to Parameter9
                    // properties so Update sees fresh values.
                    var bindingExpression =
                        BindingOperations.GetBindingExpression(_run, property);

                    if (bindingExpression != null)
                    {
                        bindingExpression.UpdateTarget();
                    }
                }

                // Called inside the dispatcher callback, so Update is queued after the bindings
                // above have refreshed.
                Invalid();
            }));
        }

        #endregion //Run Events
    }
}
