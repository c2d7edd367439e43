/*
 * Attached properties that make a TextBox accept only integers. Setting IsEnabled to true turns
 * off the input method and subscribes three static handlers. Typed text and pasted text are
 * checked by building the text the edit would produce and rejecting it unless it is digits with at
 * most a leading minus sign. The mouse wheel steps the parsed value by SpinIncrement, held within
 * the int range. AllowNegative and AllowZero are read inside each handler when the event fires, so
 * they can change after the behaviour is enabled.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FancyInput.Common
{
    public static class IntegerTextBoxBehavior
    {
        #region IsEnabled

        /// <summary>
        /// The change callback only runs when the stored value actually changes, so setting true
        /// twice never subscribes the handlers twice.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled",
                typeof(bool), typeof(IntegerTextBoxBehavior),
                new PropertyMetadata(false, OnIsEnabledChanged));

        public static bool GetIsEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsEnabledProperty, value);
        }

        #endregion IsEnabled


        #region AllowNegative

        // 附加属性：是否允许负数
        public static readonly DependencyProperty AllowNegativeProperty =
            DependencyProperty.RegisterAttached("AllowNegative", typeof(bool), typeof(IntegerTextBoxBehavior), new PropertyMetadata(false));

        /// <summary>
        /// Default false, which rejects any typed, pasted or wheeled result below zero.
        /// </summary>
        public static bool GetAllowNegative(DependencyObject obj) => (bool)obj.GetValue(AllowNegativeProperty);
        public static void SetAllowNegative(DependencyObject obj, bool value) => obj.SetValue(AllowNegativeProperty, value);

        #endregion AllowNegative


        #region AllowZero

        // 附加属性：是否允许0
        public static readonly DependencyProperty AllowZeroProperty =
            DependencyProperty.RegisterAttached("AllowZero", typeof(bool), typeof(IntegerTextBoxBehavior), new PropertyMetadata(true));

        public static bool GetAllowZero(DependencyObject obj) => (bool)obj.GetValue(AllowZeroProperty);
        public static void SetAllowZero(DependencyObject obj, bool value) => obj.SetValue(AllowZeroProperty, value);

        #endregion AllowZero


        #region SpinIncrement

        // 附加属性：滚轮增量
        public static readonly DependencyProperty SpinIncrementProperty =
            DependencyProperty.RegisterAttached("SpinIncrement", typeof(int), typeof(IntegerTextBoxBehavior), new PropertyMetadata(1));

        /// <summary>
        /// Default 1; each wheel event moves the value by this amount, up or down according to the
        /// wheel direction.
        /// </summary>
        public static int GetSpinIncrement(DependencyObject obj) => (int)obj.GetValue(SpinIncrementProperty);
        public static void SetSpinIncrement(DependencyObject obj, int value) => obj.SetValue(SpinIncrementProperty, value);

        #endregion SpinIncrement


        #region MinValue

        // 附加属性：最小值
        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.RegisterAttached("MinValue", typeof(int?), typeof(IntegerTextBoxBehavior), new PropertyMetadata(null));

        #endregion MinValue


        /// <summary>
        /// Only TextBox targets are wired; on other elements the flag is stored but does nothing.
        /// The handlers are static methods, so the -= calls and RemovePastingHandler detach exactly
        /// the delegates added on enable.
        /// </summary>
        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBox tb)
            {
                return;
            }

            if ((bool)e.NewValue)
            {
                // 核心：禁用输入法组合状态
                InputMethod.SetIsInputMethodEnabled(tb, false);

                // 键盘输入控制
                tb.PreviewTextInput += OnPreviewTextInput;        // 阻止非法字符输入

                // 滚轮控制
                tb.PreviewMouseWheel += OnPreviewMouseWheel;           // 滚轮增减数值

                // 粘贴校验
                DataObject.AddPastingHandler(tb, OnPasting);           // 阻止非法粘贴
            }
            else
            {
                // 恢复输入法
                InputMethod.SetIsInputMethodEnabled(tb, true);

                // 键盘输入控制
                tb.PreviewTextInput -= OnPreviewTextInput;

                // 滚轮控制
                tb.PreviewMouseWheel -= OnPreviewMouseWheel;

                // 粘贴校验
                DataObject.RemovePastingHandler(tb, OnPasting);
            }
        }

        /// <summary>
        /// Builds the text as it would look after the keystroke, with the selection replaced by
        /// e.Text. Example: Text "12", caret at 1, no selection, typing "a" gives "1a2". That fails
        /// to parse, so the character is dropped. Numbers beyond the int range also fail TryParse
        /// and are dropped.
        /// </summary>
        private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // 获取当前文本、光标、选区
                var currentText = tb.Text;
                // 从当前文本中删除选中的文本
                currentText = currentText.Remove(tb.SelectionStart, tb.SelectionLength);
                // 将新输入的文本（e.Text）插入到当前文本的指定位置（SelectionStart）
                var newText = currentText.Insert(tb.SelectionStart, e.Text);

                bool allowNegative = GetAllowNegative(tb);

                // A lone "-" does not parse as an int, so this case is what lets a negative number
                // be started. It applies only when nothing else would remain once the selection is
                // removed.
                if (allowNegative && currentText.Length == 0 && e.Text == "-") // 允许首位输入负号
                {
                    return;
                }

                if (TryParseInteger(newText, out int value) && (allowNegative || value >= 0) && (value != 0 || GetAllowZero(tb))) // 允许的输入
                {
                    return;
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs the same check on the whole pasted string; non-text data or a non-TextBox sender
        /// falls through to CancelCommand. Example: pasting "-5" into an empty box with
        /// AllowNegative false parses as -5, fails the sign check and is cancelled.
        /// </summary>
        private static void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string))) // 仅允许文本粘贴输入
            {
                if (sender is TextBox tb)
                {
                    var input = (string)e.DataObject.GetData(typeof(string));
                    var currentText = tb.Text;

                    // 从当前文本中删除选中的文本
                    currentText = currentText.Remove(tb.SelectionStart, tb.SelectionLength);
                    // 将粘贴的文本插入到当前文本的指定位置（SelectionStart）
                    var newText = currentText.Insert(tb.SelectionStart, input);

                    bool allowNegative = GetAllowNegative(tb);

                    if (allowNegative && currentText.Length == 0 && input == "-") // 允许整体是-
                    {
                        return;
                    }

                    if (TryParseInteger(newText, out int value) && (allowNegative || value >= 0) && (value != 0 || GetAllowZero(tb))) // 允许的输入（输入是合法整数，且负数合法 or 结果非负 0 or 正数都合法）
                    {
                        return;
                    }
                }
            }
            e.CancelCommand();
        }

        /// <summary>
        /// 只接受数字和可选的前导负号：空白和正号都不算整数
        /// </summary>
        private static bool TryParseInteger(string text, out int value)
        {
            value = 0;
            return !text.StartsWith('+') && int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// The wheel does nothing while the text is not an integer, such as an empty box or a lone
        /// "-". Example: value 0, increment 1, AllowNegative false; scrolling down gives -1, which
        /// is floored to 0 and equals the old value. Nothing changes, and the event is left
        /// unhandled so it can still reach other elements. With AllowZero false, a step onto 0 is
        /// left out the same way.
        /// </summary>
        private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not TextBox textBox) return;

            // 非法输入都不让滚轮滚动，防止非法输入
            if (!int.TryParse(textBox.Text, out int value))
            {
                return;
            }

            var inc = GetSpinIncrement(textBox);
            var newValue = (int)Math.Clamp((long)value + (e.Delta > 0 ? inc : -inc), int.MinValue, int.MaxValue);// 计算新值

            // 非负数输入的话，负数返回 0
            if (newValue < 0 && !GetAllowNegative(textBox))
            {
                newValue = 0;
            }

            if (newValue == value || (newValue == 0 && !GetAllowZero(textBox)))
            {
                return;
            }

            textBox.Text = newValue.ToString();
            e.Handled = true;
        }
    }
}
