namespace Ixtelin.Installer.UI.Language.Attached
{
    /// <summary>
    /// 表示文本插件：刷新一个元素的本地化文本。
    /// </summary>
    internal interface ITextPlugin
    {
        /// <summary>
        /// A refresh is queued.
        /// </summary>
        bool IsNeedUpdate { get; set; }

        /// <summary>
        /// Queues a refresh.
        /// </summary>
        void Invalid();

        /// <summary>
        /// Rebuilds the element's text now.
        /// </summary>
        void Update();
    }
}
