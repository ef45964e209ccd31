namespace Alrorex.GameData
{
    /// <summary>表示一条由自动配置输出的属性变化。</summary>
    /// <param name="Section">属性来源分区。</param>
    /// <param name="Title">界面显示的属性名称。</param>
    /// <param name="Before">应用前的属性值文本。</param>
    /// <param name="After">应用后的属性值文本。</param>
    /// <param name="State">属性变化状态。</param>
    /// <param name="Note">补充说明。</param>
    public sealed record AutoConfigChange(
        string Section,
        string Title,
        string Before,
        string After,
        AutoConfigChangeState State,
        string Note)
    {
        /// <summary>取得或初始化当前属性是否为可取舍建议。</summary>
        public bool Optional { get; init; }

        /// <summary>取得当前属性变化是否可参与属性变化确认项。</summary>
        public bool CanApply => State is AutoConfigChangeState.Apply
            or AutoConfigChangeState.Customized;

        /// <summary>取得当前属性变化是否应在确认界面默认勾选。</summary>
        /// <remarks>
        /// 仅不可取舍且状态为应用的属性默认勾选；可选项需手动勾选。
        /// </remarks>
        public bool DefaultSelected => State == AutoConfigChangeState.Apply && !Optional;
    }
}
