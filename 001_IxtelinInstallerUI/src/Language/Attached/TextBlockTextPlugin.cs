/*
 * Rebuilds a TextBlock's inlines from the localized text attached properties: an explicit Text
 * wins over a TextKey looked up in LanguageService. Unless parameter calculation is off, the text
 * is split into literal parts and placeholders, each becoming its own inline. Invalid marks the
 * plugin dirty and queues one Update on the dispatcher, so repeated changes collapse into a single
 * rebuild. Loaded subscribes to language changes and Unloaded unsubscribes; the language-changed
 * handler re-reads bindings on the attached properties and invalidates again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using Ixtelin.Installer.UI.Language.Service;

namespace Ixtelin.Installer.UI.Language.Attached
{
    /// <summary>
    /// 表示TextBlock文本插件。
    /// </summary>
    internal class TextBlockTextPlugin : ITextPlugin
    {
        private TextBlock _textBlock;
        /// <summary>
        /// Language tag recorded at the last rebuild; Loaded compares it with the current one to
        /// catch a language change that happened while the TextBlock was unloaded and not
        /// listening.
        /// </summary>
        private string _preLanguageTag;
        /// <summary>
        /// Set by Invalid and cleared at the start of Update, so at most one rebuild is waiting at
        /// a time; Text.Update reads it to decide whether to rebuild immediately.
        /// </summary>
        private bool _isNeedUpdate;

        /// <summary>
        /// 初始化TextBlockTextPlugin类的新实例。
        /// </summary>
        public TextBlockTextPlugin(TextBlock textBlock)
        {
            if (textBlock == null)
            {
                throw new ArgumentNullException(nameof(textBlock));
            }

            _textBlock = textBlock;
            textBlock.Loaded += TextBlock_Loaded;
            textBlock.Unloaded += TextBlock_Unloaded;
        }

        /// <summary>
        /// 是否需要更新。
        /// </summary>
        public bool IsNeedUpdate { get => _isNeedUpdate; set => _isNeedUpdate = value; }

        /// <summary>
        /// 标记为无效，实际更新操作会有延迟。
        /// </summary>
        public void Invalid()
        {
            // Update changes the TextBlock's inlines, which belong to the UI thread, so a call
            // from any other thread raises an exception here.
            if (!_textBlock.Dispatcher.CheckAccess())
            {
                throw new Exception("Must be call on UI thread.");
            }

            if (_isNeedUpdate)
            {
                return;
            }

            _isNeedUpdate = true;
            // The rebuild is queued rather than run now, so setting TextKey and then Parameter0 in
            // one pass, for example, produces a single rebuild that sees both values.
            _textBlock.Dispatcher.BeginInvoke(new Action(Update));
        }

        /// <summary>
        /// 更新。
        /// </summary>
        public void Update()
        {
            // The flag is cleared first, so an Invalid raised while this rebuild runs queues a new
            // rebuild instead of being ignored.
            _isNeedUpdate = false;

            if (LanguageService.IsInitialized || !DesignerHelper.IsDesignMode)
            {
                _preLanguageTag = LanguageService.Resource.CurrentLanguageTag;
            }

            TextBlock o = _textBlock;
            string textKey = Text.GetTextKey(o);
            string text = Text.GetText(o);
            TextCases textCase = Text.GetTextCase(o);
            double? pluralCount = Text.GetTextPluralCount(o);

            var inlines = o.Inlines;

            // Existing inlines are always removed, so a TextBlock whose key and text are both
            // empty ends up blank.
            if (inlines.Count > 0)
            {
                inlines.Clear();
            }

            if (string.IsNullOrEmpty(textKey) && string.IsNullOrEmpty(text))
            {
                return;
            }

            string actualText = text;

            // A key is looked up only when no literal Text is set. In the designer the key itself
            // is shown when the service is not initialized or the lookup gives nothing; at run
            // time an empty lookup leaves the TextBlock blank.
            if (string.IsNullOrEmpty(actualText) && !string.IsNullOrEmpty(textKey))
            {
                if (LanguageService.IsInitialized || !DesignerHelper.IsDesignMode)
                {
                    actualText = LanguageService.GetText(textKey, TextCases.Original);
                    if (string.IsNullOrEmpty(actualText) && DesignerHelper.IsDesignMode)
                    {
                        actualText = textKey;
                    }
                }
                else
                {
                    actualText = textKey;
                }
            }

            if (string.IsNullOrEmpty(actualText))
            {
                return;
            }

            // With calculation off, placeholders and the plural count are not processed, and the
            // whole text goes into one Run.
            if (!Text.GetIsParameterCalculationEnabled(o))
            {
                Run run = new Run();
                // Both switches are set before SetText, which creates the Run's plugin through
                // Text's change callback; Text.Update then applies that plugin's pending rebuild
                // at once.
                Text.SetIsLanguageChangingListenerEnabled(run, false);
                Text.SetIsParameterCalculationEnabled(run, false);
                Text.SetText(run, actualText);
                inlines.Add(run);
                Text.Update(run);

                return;
            }

            // A snapshot of the ten parameters; a placeholder's integer index maps straight into
            // this array.
            object[] parameters = new object[]
            {
                Text.GetParameter0(o),
                Text.GetParameter1(o),
                Text.GetParameter2(o),
                Text.GetParameter3(o),
                Text.GetParameter4(o),
                Text.GetParameter5(o),
                Text.GetParameter6(o),
                Text.GetParameter7(o),
                Text.GetParameter8(o),
                Text.GetParameter9(o)
            };

            if (pluralCount != null)
            {
                // Plural handling runs before the placeholder analysis, so the form chosen for the
                // count may itself contain placeholders.
                actualText = TextHelper.ExtractCountText(actualText, pluralCount.Value);
            }

            TextHelper.AnalyzeFormatString(actualText, (isParam, paramName, intParamName, partText) =>
            {
                if (isParam)
                {
                    // A placeholder is filled only when its index is between 0 and 9 and the
                    // matching parameter is not null. Otherwise its name is shown in braces; for
                    // example, a null Parameter1 gives the text {1}.
                    if (intParamName >= 0 && parameters.Length > intParamName && parameters[intParamName] != null)
                    {
                        object parameter = parameters[intParamName];
                        Inline inline = null;

                        if (parameter is Inline)
                        {
                            inline = parameter as Inline;
                            // The caller's own Inline object is added to this TextBlock, not a
                            // copy of it.
                            inlines.Add(inline);

                            if (Text.HasPlugin(inline))
                            {
                                Text.Update(inline);
                                return;
                            }
                            else if (inline is Run)
                            {
                                // For a bound Run without a plugin that already shows text, the
                                // text is emptied and UpdateTarget pulls the bound value again.
                                BindingExpression be = inline.GetBindingExpression(Run.TextProperty);
                                if (be != null && !string.IsNullOrEmpty(inline.GetValue(Run.TextProperty) as string))
                                {
                                    inline.SetCurrentValue(Run.TextProperty, string.Empty);
                                    be.UpdateTarget();
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // string is a special class.
                            string parameterStr = parameter is string ? parameter as string : parameter.ToString();
                            // Any other value becomes a Run holding its ToString text, configured
                            // like the literal parts.
                            inline = new Run();
                            Text.SetIsLanguageChangingListenerEnabled(inline, false);
                            Text.SetIsParameterCalculationEnabled(inline, false);
                            Text.SetText(inline, parameterStr);
                            inlines.Add(inline);
                            Text.Update(inline);

                            return;
                        }
                    }
                    else
                    {
                        var partParam = new Run(string.Format("{{{0}}}", paramName));
                        inlines.Add(partParam);
                        return;
                    }
                }
                else
                {
                    // Literal text between placeholders becomes a Run with both switches off, the
                    // same setup as the single-Run case.
                    var partNotParam = new Run();
                    Text.SetIsLanguageChangingListenerEnabled(partNotParam, false);
                    Text.SetIsParameterCalculationEnabled(partNotParam, false);
                    Text.SetText(partNotParam, partText);
                    inlines.Add(partNotParam);
                    Text.Update(partNotParam);
                }
            });
        }

        /// <summary>
        /// TextBlock卸载时发生。
        /// </summary>
        private void TextBlock_Unloaded(object sender, RoutedEventArgs e)
        {
            // The handler is removed on unload, so an unloaded TextBlock stops rebuilding on
            // language changes; the tag check in Loaded catches up when it is loaded again.
            if (LanguageService.IsInitialized || !DesignerHelper.IsDesignMode)
            {
                var r = LanguageService.Resource;
                r.LanguageChanged -= Resources_LanguageChanged;
            }
        }

        /// <summary>
        /// TextBlock完全加载并可交互时发生。
        /// </summary>
        private void TextBlock_Loaded(object sender, RoutedEventArgs e)
        {
            if (LanguageService.IsInitialized || !DesignerHelper.IsDesignMode)
            {
                var r = LanguageService.Resource;
                if (Text.GetIsLanguageChangingListenerEnabled(_textBlock))
                {
                    r.LanguageChanged += Resources_LanguageChanged;

                    // An empty tag means no rebuild has recorded one yet, so there is nothing to
                    // compare against.
                    if (!string.IsNullOrEmpty(_preLanguageTag) && _preLanguageTag != r.CurrentLanguageTag)
                    {
                        Invalid();
                    }
                }
            }
        }

        /// <summary>
        /// 语言改变时发生。
        /// </summary>
        private void Resources_LanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            // The work is queued on the TextBlock's dispatcher, so Invalid, which requires the UI
            // thread, is called on that thread.
            _textBlock.Dispatcher.BeginInvoke(new Action(() =>
            {
                var properties = new List<DependencyProperty>() {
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
                };

                // Bindings on these attached properties are re-read first, so a bound key or
                // parameter that depends on the language is current before the rebuild is queued.
                foreach (var p in properties)
                {
                    var be = BindingOperations.GetBindingExpression(_textBlock, p);
                    if (be != null)
                    {
                        be.UpdateTarget();
                    }
                }

                Invalid();
            }));
        }
    }
}
