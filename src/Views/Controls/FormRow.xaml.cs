/*
 * Declares the bindable values of a labelled input row as dependency properties: label width,
 * label text, field text, an integer-only flag and whether that integer may be negative. The
 * row's markup and its callers both bind to them.
 */
using System.Windows;
using System.Windows.Controls;

namespace FancyInput.Views.Controls
{
    /// <summary>
    /// FormRow.xaml 的交互逻辑
    /// </summary>
    public partial class FormRow : UserControl
    {
        public FormRow()
        {
            InitializeComponent();
        }

        // 标签宽度属性（GridLength支持Auto，适应Grid布局）
        public static readonly DependencyProperty LabelWidthProperty =
            DependencyProperty.Register(
                nameof(LabelWidth),
                typeof(GridLength),
                typeof(FormRow),
                new PropertyMetadata(new GridLength(80))); // 默认宽度80px

        /// <summary>
        /// This accepts fixed pixel sizes such as 80, star sizes or Auto, and a row that does not
        /// set it gets 80 pixels.
        /// </summary>
        public GridLength LabelWidth
        {
            // The CLR wrappers only call GetValue and SetValue, because XAML and bindings set the
            // dependency property directly. Any extra logic added here would be bypassed, while
            // styles, bindings and animations keep working.
            get => (GridLength)GetValue(LabelWidthProperty);
            set => SetValue(LabelWidthProperty, value);
        }
        // 标签内容属性
        public static readonly DependencyProperty LabelContentProperty =
            DependencyProperty.Register(
                nameof(LabelContent),
                typeof(string),
                typeof(FormRow),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// The default is an empty string, so an unlabelled row shows no text instead of holding
        /// null.
        /// </summary>
        public string LabelContent
        {
            get => (string)GetValue(LabelContentProperty);
            set => SetValue(LabelContentProperty, value);
        }

        // 文本框内容属性（添加双向绑定）
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                nameof(Text),
                typeof(string),
                typeof(FormRow),
                new FrameworkPropertyMetadata(
                    string.Empty,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)); // 关键：启用双向绑定

        /// <summary>
        /// Because Text binds two-way by default, a plain binding such as Text="{Binding Name}"
        /// sends the user's edits back to the source without needing Mode=TwoWay.
        /// </summary>
        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }
        public static readonly DependencyProperty IsIntegerOnlyProperty =
            DependencyProperty.Register(
                nameof(IsIntegerOnly),
                typeof(bool),
                typeof(FormRow),
                new PropertyMetadata(false)); // 默认不限制为整数

        // 封装属性
        public bool IsIntegerOnly
        {
            get => (bool)GetValue(IsIntegerOnlyProperty);
            set => SetValue(IsIntegerOnlyProperty, value);
        }
        // 整数是否可为负（坐标偏移等）
        public static readonly DependencyProperty AllowNegativeProperty =
            DependencyProperty.Register(
                nameof(AllowNegative),
                typeof(bool),
                typeof(FormRow),
                new PropertyMetadata(false)); // 默认不允许负数

        public bool AllowNegative
        {
            get => (bool)GetValue(AllowNegativeProperty);
            set => SetValue(AllowNegativeProperty, value);
        }
    }
}
