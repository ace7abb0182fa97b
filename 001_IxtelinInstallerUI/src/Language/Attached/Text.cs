/*
 * Attaches localized text to WPF elements through attached properties: a text key or literal text,
 * a case option, a plural count, two switches and ten positional parameters. Setting TextKey or
 * Text creates a plugin that is chosen by the element's type (Run, TextBlock,
 * HeaderedContentControl or ContentControl) and stored in a private attached property on that same
 * element. Later changes that affect the output call Invalid, which forwards to that plugin so it
 * can schedule a rebuild, while Update runs a pending rebuild at once. Elements of any other type
 * never get a plugin, so Invalid and Update do nothing for them. UpdateTree walks panels, content,
 * decorators and inline collections depth-first, so all pending rebuilds below an element are
 * applied synchronously instead of waiting for the dispatcher.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Ixtelin.Installer.UI.Language.Service;

namespace Ixtelin.Installer.UI.Language.Attached
{
    /// <summary>
    /// 表示本地化对象。
    /// </summary>
    public static class Text
    {
        #region TextKey
        /// <summary>
        /// TextKey依赖属性。
        /// </summary>
        public static readonly DependencyProperty TextKeyProperty =
            DependencyProperty.RegisterAttached("TextKey", typeof(string), typeof(Text), new PropertyMetadata(null, TextKeyChanged));

        /// <summary>
        /// 获取文本键。
        /// </summary>
        public static string GetTextKey(DependencyObject obj)
        {
            return obj.GetValue(TextKeyProperty) as string;
        }

        /// <summary>
        /// 设置文本键。
        /// </summary>
        public static void SetTextKey(DependencyObject obj, string value)
        {
            // WPF calls TextKeyChanged only when the effective value really changes, so setting
            // the same key again neither creates a plugin nor invalidates.
            obj.SetValue(TextKeyProperty, value);
        }

        /// <summary>
        /// TextKey属性被修改。
        /// </summary>
        private static void TextKeyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // The plugin must exist before Invalid runs, because Invalid only forwards to a plugin
            // already stored on the element; for example, the first SetTextKey on a fresh
            // TextBlock creates its TextBlockTextPlugin here, and the next line then schedules
            // that plugin's first rebuild.
            CreatePlugin(obj);
            Invalid(obj);
        }
        #endregion

        #region Text
        /// <summary>
        /// Text依赖属性。
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached("Text", typeof(string), typeof(Text), new PropertyMetadata(null, TextChanged));

        /// <summary>
        /// 获取文本。
        /// </summary>
        public static string GetText(DependencyObject obj)
        {
            return obj.GetValue(TextProperty) as string;
        }

        /// <summary>
        /// 设置文本。
        /// </summary>
        public static void SetText(DependencyObject obj, string value)
        {
            // As with TextKey, assigning an equal string does not raise TextChanged.
            obj.SetValue(TextProperty, value);
        }

        /// <summary>
        /// Text属性被修改。
        /// </summary>
        private static void TextChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // Same order as for TextKey: a literal Text alone is enough to give the element a
            // plugin, even with no key set.
            CreatePlugin(obj);
            Invalid(obj);
        }
        #endregion

        #region TextCase
        /// <summary>
        /// TextCase依赖属性。
        /// </summary>
        public static readonly DependencyProperty TextCaseProperty =
            DependencyProperty.RegisterAttached("TextCase", typeof(TextCases), typeof(Text), new FrameworkPropertyMetadata(TextCases.Original, FrameworkPropertyMetadataOptions.Inherits, TextCaseChanged));

        /// <summary>
        /// 获取文本大小写转换。
        /// </summary>
        public static TextCases GetTextCase(DependencyObject obj)
        {
            // TextCase is registered with Inherits, so this returns a value set on an ancestor
            // when none is set locally, and Original when none is set anywhere up the tree.
            return (TextCases)obj.GetValue(TextCaseProperty);
        }

        /// <summary>
        /// 设置文本大小写转换。
        /// </summary>
        public static void SetTextCase(DependencyObject obj, TextCases value)
        {
            obj.SetValue(TextCaseProperty, value);
        }

        /// <summary>
        /// TextCase属性被修改。
        /// </summary>
        private static void TextCaseChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // No plugin is created here, so a TextCase change only refreshes elements that already
            // got a plugin from TextKey or Text. Because the value inherits, setting it on a
            // container also reaches each descendant whose effective value changes, and every such
            // descendant with a plugin is invalidated.
            Invalid(obj);
        }
        #endregion

        #region TextPluralCount
        /// <summary>
        /// TextPluralCount依赖属性。
        /// </summary>
        public static readonly DependencyProperty TextPluralCountProperty =
            DependencyProperty.RegisterAttached("TextPluralCount", typeof(double?), typeof(Text), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, TextPluralCountChanged));

        /// <summary>
        /// 获取复数数量，非规范化。
        /// </summary>
        public static double? GetTextPluralCount(DependencyObject obj)
        {
            // Null means no plural count. Like TextCase, the value inherits, so a count set on a
            // container applies to every text element below it that has no local value of its own.
            return (double?)obj.GetValue(TextPluralCountProperty);
        }

        /// <summary>
        /// 设置复数数量，非规范化。
        /// </summary>
        public static void SetTextPluralCount(DependencyObject obj, double? value)
        {
            obj.SetValue(TextPluralCountProperty, value);
        }

        /// <summary>
        /// TextPluralCount属性被修改。
        /// </summary>
        private static void TextPluralCountChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // Only invalidates, as for TextCase; a plural count on its own never creates a plugin.
            Invalid(obj);
        }
        #endregion



        #region RunTextPlugin
        /// <summary>
        /// RunTextPlugin依赖属性。
        /// </summary>
        private static readonly DependencyProperty RunTextPluginProperty =
            DependencyProperty.RegisterAttached("RunTextPlugin", typeof(RunTextPlugin), typeof(Text), new PropertyMetadata(null, RunTextPluginChanged));

        /// <summary>
        /// 获取或创建插件。
        /// </summary>
        private static RunTextPlugin GetOrCreateRunTextPlugin(Run obj)
        {
            // Looks up the plugin stored on the Run itself. Creating one only when none is stored
            // keeps at most one plugin per Run, so repeated Text or TextKey changes reuse the
            // existing instance.
            RunTextPlugin plugin = GetRunTextPlugin(obj);

            if (plugin == null)
            {
                plugin = new RunTextPlugin(obj);
                // Storing the instance on the element ties it to that element; HasPlugin, Invalid
                // and Update all find it again through this property.
                SetRunTextPlugin(obj, plugin);
            }

            return plugin;
        }

        /// <summary>
        /// 获取插件。
        /// </summary>
        private static RunTextPlugin GetRunTextPlugin(Run obj)
        {
            return obj.GetValue(RunTextPluginProperty) as RunTextPlugin;
        }

        /// <summary>
        /// 设置插件。
        /// </summary>
        private static void SetRunTextPlugin(Run obj, RunTextPlugin value)
        {
            obj.SetValue(RunTextPluginProperty, value);
        }

        /// <summary>
        /// RunTextPlugin属性被修改。
        /// </summary>
        private static void RunTextPluginChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {

        }
        #endregion

        #region TextBlockTextPlugin
        /// <summary>
        /// TextBlockTextPlugin依赖属性。
        /// </summary>
        private static readonly DependencyProperty TextBlockTextPluginProperty =
            DependencyProperty.RegisterAttached("TextBlockTextPlugin", typeof(TextBlockTextPlugin), typeof(Text), new PropertyMetadata(null, TextBlockTextPluginChanged));

        /// <summary>
        /// 获取或创建插件。
        /// </summary>
        private static TextBlockTextPlugin GetOrCreateTextBlockTextPlugin(TextBlock obj)
        {
            // Same get-or-create pattern for TextBlock. It matters here because the
            // TextBlockTextPlugin constructor hooks the TextBlock's Loaded and Unloaded events, so
            // building a second plugin would attach a second set of handlers.
            TextBlockTextPlugin plugin = GetTextBlockTextPlugin(obj);

            if (plugin == null)
            {
                plugin = new TextBlockTextPlugin(obj);
                SetTextBlockTextPlugin(obj, plugin);
            }

            return plugin;
        }

        /// <summary>
        /// 获取插件。
        /// </summary>
        private static TextBlockTextPlugin GetTextBlockTextPlugin(TextBlock obj)
        {
            return obj.GetValue(TextBlockTextPluginProperty) as TextBlockTextPlugin;
        }

        /// <summary>
        /// 设置插件。
        /// </summary>
        private static void SetTextBlockTextPlugin(TextBlock obj, TextBlockTextPlugin value)
        {
            obj.SetValue(TextBlockTextPluginProperty, value);
        }

        /// <summary>
        /// TextBlockTextPlugin属性被修改。
        /// </summary>
        private static void TextBlockTextPluginChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {

        }
        #endregion

        #region ContentControlTextPlugin
        /// <summary>
        /// ContentControlTextPlugin依赖属性。
        /// </summary>
        private static readonly DependencyProperty ContentControlTextPluginProperty =
            DependencyProperty.RegisterAttached("ContentControlTextPlugin", typeof(ContentControlTextPlugin), typeof(Text), new PropertyMetadata(null, ContentControlTextPluginChanged));

        /// <summary>
        /// 获取或创建插件。
        /// </summary>
        private static ContentControlTextPlugin GetOrCreateContentControlTextPlugin(ContentControl obj)
        {
            // Same get-or-create pattern, keyed on a ContentControl and its own private property.
            ContentControlTextPlugin plugin = GetContentControlTextPlugin(obj);

            if (plugin == null)
            {
                plugin = new ContentControlTextPlugin(obj);
                SetContentControlTextPlugin(obj, plugin);
            }

            return plugin;
        }

        /// <summary>
        /// 获取插件。
        /// </summary>
        private static ContentControlTextPlugin GetContentControlTextPlugin(ContentControl obj)
        {
            return obj.GetValue(ContentControlTextPluginProperty) as ContentControlTextPlugin;
        }

        /// <summary>
        /// 设置插件。
        /// </summary>
        private static void SetContentControlTextPlugin(ContentControl obj, ContentControlTextPlugin value)
        {
            obj.SetValue(ContentControlTextPluginProperty, value);
        }

        /// <summary>
        /// ContentControlTextPlugin属性被修改。
        /// </summary>
        private static void ContentControlTextPluginChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {

        }
        #endregion

        #region HeaderedContentControlTextPlugin
        /// <summary>
        /// HeaderedContentControlTextPlugin依赖属性。
        /// </summary>
        private static readonly DependencyProperty HeaderedContentControlTextPluginProperty =
            DependencyProperty.RegisterAttached("HeaderedContentControlTextPlugin", typeof(HeaderedContentControlTextPlugin), typeof(Text), new PropertyMetadata(null, HeaderedContentControlTextPluginChanged));

        /// <summary>
        /// 获取或创建插件。
        /// </summary>
        private static HeaderedContentControlTextPlugin GetOrCreateHeaderedContentControlTextPlugin(HeaderedContentControl obj)
        {
            // Same pattern for headered controls. CreatePlugin tests for this type before
            // ContentControl, so such controls receive this plugin rather than the ContentControl
            // one.
            HeaderedContentControlTextPlugin plugin = GetHeaderedContentControlTextPlugin(obj);

            if (plugin == null)
            {
                plugin = new HeaderedContentControlTextPlugin(obj);
                SetHeaderedContentControlTextPlugin(obj, plugin);
            }

            return plugin;
        }

        /// <summary>
        /// 获取插件。
        /// </summary>
        private static HeaderedContentControlTextPlugin GetHeaderedContentControlTextPlugin(HeaderedContentControl obj)
        {
            return obj.GetValue(HeaderedContentControlTextPluginProperty) as HeaderedContentControlTextPlugin;
        }

        /// <summary>
        /// 设置插件。
        /// </summary>
        private static void SetHeaderedContentControlTextPlugin(HeaderedContentControl obj, HeaderedContentControlTextPlugin value)
        {
            obj.SetValue(HeaderedContentControlTextPluginProperty, value);
        }

        /// <summary>
        /// HeaderedContentControlTextPlugin属性被修改。
        /// </summary>
        private static void HeaderedContentControlTextPluginChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }
        #endregion



        #region IsLanguageChangingListener
        /// <summary>
        /// IsLanguageChangingListenerEnabled依赖属性。
        /// </summary>
        public static readonly DependencyProperty IsLanguageChangingListenerEnabledProperty =
            DependencyProperty.RegisterAttached("IsLanguageChangingListenerEnabled", typeof(bool), typeof(Text), new PropertyMetadata(true, IsLanguageChangingListenerEnabledChanged));

        /// <summary>
        /// 获取启用“语言改变监听器”。
        /// </summary>
        public static bool GetIsLanguageChangingListenerEnabled(DependencyObject obj)
        {
            // Defaults to true. TextBlockTextPlugin reads it in its Loaded handler to decide
            // whether to subscribe to language changes, so changing it on a TextBlock that is
            // already loaded takes effect at its next load. The child Runs that
            // TextBlockTextPlugin builds have it set to false.
            return (bool)obj.GetValue(IsLanguageChangingListenerEnabledProperty);
        }

        /// <summary>
        /// 设置启用“语言改变监听器”。
        /// </summary>
        public static void SetIsLanguageChangingListenerEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsLanguageChangingListenerEnabledProperty, value);
        }

        /// <summary>
        /// IsLanguageChangingListener属性被修改。
        /// </summary>
        private static void IsLanguageChangingListenerEnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {

        }
        #endregion

        #region IsParameterCalculationEnabled
        /// <summary>
        /// IsParameterCalculationEnabled依赖属性。
        /// </summary>
        public static readonly DependencyProperty IsParameterCalculationEnabledProperty =
            DependencyProperty.RegisterAttached("IsParameterCalculationEnabled", typeof(bool), typeof(Text), new PropertyMetadata(true, IsParameterCalculationEnabledChanged));

        /// <summary>
        /// 获取启用“参数计算”。
        /// </summary>
        public static bool GetIsParameterCalculationEnabled(DependencyObject obj)
        {
            // Defaults to true. When it is false, TextBlockTextPlugin shows the resolved text as a
            // single Run, with no placeholder substitution and no plural handling.
            return (bool)obj.GetValue(IsParameterCalculationEnabledProperty);
        }

        /// <summary>
        /// 设置启用“参数计算”。
        /// </summary>
        public static void SetIsParameterCalculationEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsParameterCalculationEnabledProperty, value);
        }

        /// <summary>
        /// IsParameterCalculationEnabled属性被修改。
        /// </summary>
        private static void IsParameterCalculationEnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {

        }
        #endregion



        #region Parameter0
        /// <summary>
        /// Parameter0依赖属性。
        /// </summary>
        public static readonly DependencyProperty Parameter0Property =
            DependencyProperty.RegisterAttached("Parameter0", typeof(object), typeof(Text), new PropertyMetadata(null, Parameter0Changed));

        /// <summary>
        /// 获取参数0。
        /// </summary>
        public static object GetParameter0(DependencyObject obj)
        {
            // Parameters 0 to 9 fill placeholders with the matching index. A value may be an
            // Inline, which TextBlockTextPlugin inserts as is, or any other object, which is shown
            // through its ToString text.
            return obj.GetValue(Parameter0Property);
        }

        /// <summary>
        /// 设置参数0。
        /// </summary>
        public static void SetParameter0(DependencyObject obj, object value)
        {
            obj.SetValue(Parameter0Property, value);
        }

        /// <summary>
        /// Parameter0属性被修改。
        /// </summary>
        private static void Parameter0Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // A parameter change only invalidates an existing plugin. Setting parameters before
            // TextKey or Text still works, because the later key or text change creates the plugin
            // and its rebuild reads all ten parameters at that time.
            Invalid(obj);
        }
        #endregion

        #region Parameter1
        /// <summary>
        /// Parameter1依赖属性。
        /// </summary>
        public static readonly DependencyProperty Parameter1Property =
            DependencyProperty.RegisterAttached("Parameter1", typeof(object), typeof(Text), new PropertyMetadata(null, Parameter1Changed));

        /// <summary>
        /// 获取参数1。
        /// </summary>
        public static object GetParameter1(DependencyObject obj)
        {
            return obj.GetValue(Parameter1Property);
        }

        /// <summary>
        /// 设置参数1。
        /// </summary>
        public static void SetParameter1(DependencyObject obj, object value)
        {
            obj.SetValue(Parameter1Property, value);
        }

        /// <summary>
        /// Parameter1属性被修改。
        /// </summary>
        private static void Parameter1Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region Parameter2
        /// <summary>
        /// Parameter2依赖属性。
        /// </summary>
        public static readonly DependencyProperty Parameter2Property =
            DependencyProperty.RegisterAttached("Parameter2", typeof(object), typeof(Text), new PropertyMetadata(null, Parameter2Changed));

        /// <summary>
        /// 获取参数2。
        /// </summary>
        public static object GetParameter2(DependencyObject obj)
        {
            return obj.GetValue(Parameter2Property);
        }

        /// <summary>
        /// 设置参数2。
        /// </summary>
        public static void SetParameter2(DependencyObject obj, object value)
        {
            obj.SetValue(Parameter2Property, value);
        }

        /// <summary>
        /// Parameter2属性被修改。
        /// </summary>
        private static void Parameter2Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region Parameter3
        /// <summary>
        /// Parameter3依赖属性。
        /// </summary>
        public static readonly DependencyProperty Parameter3Property =
            DependencyProperty.RegisterAttached("Parameter3", typeof(object), typeof(Text), new PropertyMetadata(null, Parameter3Changed));

        /// <summary>
        /// 获取参数3。
        /// </summary>
        public static object GetParameter3(DependencyObject obj)
        {
            return obj.GetValue(Parameter3Property);
        }

        /// <summary>
        /// 设置参数3。
        /// </summary>
        public static void SetParameter3(DependencyObject obj, object value)
        {
            obj.SetValue(Parameter3Property, value);
        }

        /// <summary>
        /// Parameter3属性被修改。
        /// </summary>
        private static void Parameter3Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region Parameter4
        /// <summary>
        /// Parameter4依赖属性。
        /// </summary>
        public static readonly DependencyProperty Parameter4Property =
            DependencyProperty.RegisterAttached("Parameter4", typeof(object), typeof(Text), new PropertyMetadata(null, Parameter4Changed));

        /// <summary>
        /// 获取参数4。
        /// </summary>
        public static object GetParameter4(DependencyObject obj)
        {
            return obj.GetValue(Parameter4Property);
        }

        /// <summary>
        /// 设置参数4。
        /// </summary>
        public static void SetParameter4(DependencyObject obj, object value)
        {
            obj.SetValue(Parameter4Property, value);
        }

        /// <summary>
        /// Parameter4属性被修改。
        /// </summary>
        private static void Parameter4Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region Parameter5
        /// <summary>
        /// Parameter5依赖属性。
        /// </summary>
        public static readonly DependencyProperty Parameter5Property =
            DependencyProperty.RegisterAttached("Parameter5", typeof(object), typeof(Text), new PropertyMetadata(null, Parameter5Changed));

        /// <summary>
        /// 获取参数5。
        /// </summary>
        public static object GetParameter5(DependencyObject obj)
        {
            return obj.GetValue(Parameter5Property);
        }

        /// <summary>
        /// 设置参数5。
        /// </summary>
        public static void SetParameter5(DependencyObject obj, object value)
        {
            obj.SetValue(Parameter5Property, value);
        }

        /// <summary>
        /// Parameter5属性被修改。
        /// </summary>
        private static void Parameter5Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region Parameter6
        /// <summary>
        /// Parameter6依赖属性。
        /// </summary>
        public static readonly DependencyProperty Parameter6Property =
            DependencyProperty.RegisterAttached("Parameter6", typeof(object), typeof(Text), new PropertyMetadata(null, Parameter6Changed));

        /// <summary>
        /// 获取参数6。
        /// </summary>
        public static object GetParameter6(DependencyObject obj)
        {
            return obj.GetValue(Parameter6Property);
        }

        /// <summary>
        /// 设置参数6。
        /// </summary>
        public static void SetParameter6(DependencyObject obj, object value)
        {
            obj.SetValue(Parameter6Property, value);
        }

        /// <summary>
        /// Parameter6属性被修改。
        /// </summary>
        private static void Parameter6Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region Parameter7
        /// <summary>
        /// Parameter7依赖属性。
        /// </summary>
        public static readonly DependencyProperty Parameter7Property =
            DependencyProperty.RegisterAttached("Parameter7", typeof(object), typeof(Text), new PropertyMetadata(null, Parameter7Changed));

        /// <summary>
        /// 获取参数7。
        /// </summary>
        public static object GetParameter7(DependencyObject obj)
        {
            return obj.GetValue(Parameter7Property);
        }

        /// <summary>
        /// 设置参数7。
        /// </summary>
        public static void SetParameter7(DependencyObject obj, object value)
        {
            obj.SetValue(Parameter7Property, value);
        }

        /// <summary>
        /// Parameter7属性被修改。
        /// </summary>
        private static void Parameter7Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region Parameter8
        /// <summary>
        /// Parameter8依赖属性。
        /// </summary>
        public static readonly DependencyProperty Parameter8Property =
            DependencyProperty.RegisterAttached("Parameter8", typeof(object), typeof(Text), new PropertyMetadata(null, Parameter8Changed));

        /// <summary>
        /// 获取参数8。
        /// </summary>
        public static object GetParameter8(DependencyObject obj)
        {
            return obj.GetValue(Parameter8Property);
        }

        /// <summary>
        /// 设置参数8。
        /// </summary>
        public static void SetParameter8(DependencyObject obj, object value)
        {
            obj.SetValue(Parameter8Property, value);
        }

        /// <summary>
        /// Parameter8属性被修改。
        /// </summary>
        private static void Parameter8Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion

        #region Parameter9
        /// <summary>
        /// Parameter9依赖属性。
        /// </summary>
        public static readonly DependencyProperty Parameter9Property =
            DependencyProperty.RegisterAttached("Parameter9", typeof(object), typeof(Text), new PropertyMetadata(null, Parameter9Changed));

        /// <summary>
        /// 获取参数9。
        /// </summary>
        public static object GetParameter9(DependencyObject obj)
        {
            return obj.GetValue(Parameter9Property);
        }

        /// <summary>
        /// 设置参数9。
        /// </summary>
        public static void SetParameter9(DependencyObject obj, object value)
        {
            obj.SetValue(Parameter9Property, value);
        }

        /// <summary>
        /// Parameter9属性被修改。
        /// </summary>
        private static void Parameter9Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Invalid(obj);
        }
        #endregion



        /// <summary>
        /// 创建插件。
        /// </summary>
        internal static void CreatePlugin(DependencyObject obj)
        {
            // Chooses the plugin by runtime type; an element of any other type gets none, so these
            // attached properties have no visible effect on it.
            if (obj is Run)
            {
                GetOrCreateRunTextPlugin(obj as Run);
            }
            else if (obj is TextBlock)
            {
                GetOrCreateTextBlockTextPlugin(obj as TextBlock);
            }
            else if (obj is HeaderedContentControl)
            {
                // HeaderedContentControl derives from ContentControl, so this test has to come
                // before the ContentControl branch, or headered controls would get the plain
                // content plugin.
                GetOrCreateHeaderedContentControlTextPlugin(obj as HeaderedContentControl);
            }
            else if (obj is ContentControl)
            {
                GetOrCreateContentControlTextPlugin(obj as ContentControl);
            }
        }

        /// <summary>
        /// 是否拥有插件。
        /// </summary>
        internal static bool HasPlugin(DependencyObject obj)
        {
            // Uses the same type order as CreatePlugin, so it checks exactly the slot that
            // CreatePlugin would have filled for this element.
            ITextPlugin plugin = null;

            if (obj is Run)
            {
                plugin = GetRunTextPlugin(obj as Run);
            }
            else if (obj is TextBlock)
            {
                plugin = GetTextBlockTextPlugin(obj as TextBlock);
            }
            else if (obj is HeaderedContentControl)
            {
                plugin = GetHeaderedContentControlTextPlugin(obj as HeaderedContentControl);
            }
            else if (obj is ContentControl)
            {
                plugin = GetContentControlTextPlugin(obj as ContentControl);
            }

            return plugin != null;
        }

        /// <summary>
        /// 标记为无效。
        /// </summary>
        public static void Invalid(DependencyObject obj)
        {
            // Calling this on an element without a plugin, such as one that only has parameters or
            // TextCase set, does nothing.
            ITextPlugin plugin = null;

            if (obj is Run)
            {
                plugin = GetRunTextPlugin(obj as Run);
            }
            else if (obj is TextBlock)
            {
                plugin = GetTextBlockTextPlugin(obj as TextBlock);
            }
            else if (obj is HeaderedContentControl)
            {
                plugin = GetHeaderedContentControlTextPlugin(obj as HeaderedContentControl);
            }
            else if (obj is ContentControl)
            {
                plugin = GetContentControlTextPlugin(obj as ContentControl);
            }

            if (plugin != null)
            {
                // The plugin decides how to defer the work; TextBlockTextPlugin, for instance,
                // queues one rebuild on the dispatcher and ignores further calls until that
                // rebuild starts.
                plugin.Invalid();
            }
        }

        /// <summary>
        /// 更新。
        /// </summary>
        public static void Update(DependencyObject obj)
        {
            // Same type dispatch as Invalid, so a null or unsupported element simply finds no
            // plugin and returns.
            ITextPlugin plugin = null;

            if (obj is Run)
            {
                plugin = GetRunTextPlugin(obj as Run);
            }
            else if (obj is TextBlock)
            {
                plugin = GetTextBlockTextPlugin(obj as TextBlock);
            }
            else if (obj is HeaderedContentControl)
            {
                plugin = GetHeaderedContentControlTextPlugin(obj as HeaderedContentControl);
            }
            else if (obj is ContentControl)
            {
                plugin = GetContentControlTextPlugin(obj as ContentControl);
            }

            // Rebuilds only when the plugin reports a pending invalidation, so calling Update on
            // an up-to-date element costs only the lookup. This is what lets UpdateTree apply
            // queued rebuilds immediately without redoing finished ones.
            if (plugin != null && plugin.IsNeedUpdate)
            {
                plugin.Update();
            }
        }

        /// <summary>
        /// 更新树。
        /// </summary>
        public static void UpdateTree(DependencyObject obj)
        {
            // Only the root is checked for null; each recursive call below is made only with a
            // non-null child.
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            // The element itself is brought up to date before its children, so a TextBlock
            // rebuilds its inlines first and the walk below then visits those fresh inlines.
            Update(obj);

            // Every child of a panel is walked, in collection order.
            if (obj is Panel) // Contains multi child-elements.
            {
                foreach (var c in (obj as Panel).Children)
                {
                    UpdateTree((UIElement)c);
                }
            }
            else if (obj is HeaderedContentControl) // Can only contains one single child-element and One header.
            {
                // A header and a content that are DependencyObjects are both walked.
                DependencyObject header = (obj as HeaderedContentControl).Header as DependencyObject;
                if (header != null)
                {
                    UpdateTree(header);
                }
                // Header and content are both walked, header first; either one that is not a
                // DependencyObject, such as a plain string, is skipped.
                DependencyObject content = (obj as HeaderedContentControl).Content as DependencyObject;
                if (content != null)
                {
                    UpdateTree(content);
                    return;
                }
            }
            else if (obj is ContentControl) // Can only contains one single child-element.
            {
                // Content that is plain data, such as a string, is not a DependencyObject, so the
                // walk stops here and any visuals generated for that data are not visited.
                DependencyObject content = (obj as ContentControl).Content as DependencyObject;
                if (content != null)
                {
                    UpdateTree(content);
                    return;
                }
            }
            else if (obj is ContentPresenter)
            {
                // ContentPresenter is followed through its Content value, not through its visual
                // children.
                DependencyObject content = (obj as ContentPresenter).Content as DependencyObject;
                if (content != null)
                {
                    UpdateTree(content);
                    return;
                }
            }
            else if (obj is Decorator)
            {
                // A Decorator has at most one Child, which is walked when present.
                UIElement child = (obj as Decorator).Child;
                if (child != null)
                {
                    UpdateTree(child);
                    return;
                }
            }
            else if (obj is TextBlock)
            {
                // ToArray takes a snapshot of the inlines, so the loop never enumerates the live
                // collection while the updates of child inlines run.
                foreach (var c in (obj as TextBlock).Inlines.ToArray())
                {
                    UpdateTree(c);
                }
            }
            else if (obj is Span)
            {
                // Spans nest further inlines, so nested Spans and Runs inside a TextBlock are
                // reached through this branch.
                foreach (var c in (obj as Span).Inlines.ToArray())
                {
                    UpdateTree(c);
                }
            }
        }
    }
}
