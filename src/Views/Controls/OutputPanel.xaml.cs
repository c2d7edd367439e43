/*
 * Keeps one Paragraph inside the RichTextBox's FlowDocument and appends every message to it as
 * coloured Runs separated by LineBreaks, so the whole log is a single block. Write and ClearOutput
 * run their work through the application dispatcher, so callers on any thread can use them. The
 * Paragraph is created once in the constructor, and every later call appends to or clears that
 * same instance. Holding Ctrl while turning the wheel changes the control's FontSize, which the
 * RichTextBox inherits. Copy reads the document as plain text.
 */
namespace FancyInput.Views.Controls;

using FancyInput.Common;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>
/// Chooses the colour of a message's main text through LevelColors; the timestamp is coloured the
/// same for every level.
/// </summary>
public enum OutputLevel
{
    Info,
    Debug,
    Success,
    Warn,
    Error
}

public partial class OutputPanel : UserControl
{
    // 定义每种级别对应的颜色
    private static readonly Dictionary<OutputLevel, Brush> LevelColors = new()
    {
        { OutputLevel.Info, Brushes.White },
        { OutputLevel.Debug, Brushes.Gray },
        { OutputLevel.Success, Brushes.Green },
        { OutputLevel.Warn, Brushes.Yellow },
        { OutputLevel.Error, Brushes.Red }
    };

    /// <summary>
    /// Bound in XAML, through ElementName=Root, to the RichTextBox background; defaults to black.
    /// </summary>
    public static readonly DependencyProperty BackgroundColorProperty =
        DependencyProperty.Register(nameof(BackgroundColor), typeof(Brush), typeof(OutputPanel), new PropertyMetadata(Brushes.Black));

    /// <summary>
    /// Defaults to white and is bound to the RichTextBox foreground; Write also uses it for a level
    /// that has no entry in LevelColors.
    /// </summary>
    public static readonly DependencyProperty ForegroundColorProperty =
        DependencyProperty.Register(nameof(ForegroundColor), typeof(Brush), typeof(OutputPanel), new PropertyMetadata(Brushes.White));

    public Brush BackgroundColor
    {
        get => (Brush)GetValue(BackgroundColorProperty);
        set => SetValue(BackgroundColorProperty, value);
    }

    /// <summary>
    /// The only block in MainFlowDocument; Write, ClearOutput and IconButton_Click all work on its
    /// Inlines.
    /// </summary>
    private Paragraph _outputParagraph;
    public Brush ForegroundColor
    {
        get => (Brush)GetValue(ForegroundColorProperty);
        set => SetValue(ForegroundColorProperty, value);
    }

    public OutputPanel()
    {
        this.InitializeComponent();
        // Must follow InitializeComponent, because MainFlowDocument is created by the XAML and is
        // null before then.
        this.InitFlowDocument();
    }

    private void InitFlowDocument()
    {
        this._outputParagraph = new Paragraph
        {
            Margin = new Thickness(0)
        };

        // 将段落添加到流文档
        MainFlowDocument.Blocks.Add(this._outputParagraph);
    }

    // 写入文本，支持不同级别颜色
    public void Write(string text, OutputLevel level = OutputLevel.Info, bool showTimestamp = true)
    {
        // Invoke is synchronous, so the caller waits until the message has been appended and
        // scrolled into view.
        Application.Current.Dispatcher.Invoke(() =>
        {
            // The first message after construction or after a clear starts with no line break, so
            // the log never opens with a blank line.
            if (this._outputParagraph.Inlines.Count > 0) // 已有内容时先换行
            {
                this._outputParagraph.Inlines.Add(new LineBreak());
            }

            // The gray prefix has millisecond precision and a trailing space before the message
            // text.
            if (showTimestamp)
            {
                // 添加时间戳（带毫秒）
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                this._outputParagraph.Inlines.Add(
                    new Run($"[{timestamp}] ") { Foreground = Brushes.Gray }
                );
            }

            // 添加主文本（使用类型对应的颜色）
            this._outputParagraph.Inlines.Add(
                new Run(text) { Foreground = LevelColors.TryGetValue(level, out var color) ? color : this.ForegroundColor }
            );

            // 滚动到底部
            this.OutputRichTextBox.ScrollToEnd();
        });
    }

    // 清空输出
    public void ClearOutput()
    {
        // Only the inlines are removed; the paragraph stays in the document, so later Write calls
        // still have a target.
        Application.Current.Dispatcher.Invoke(() =>
        {
            this._outputParagraph.Inlines.Clear();
        });
    }

    private void IconButton_Click(object sender, RoutedEventArgs e)
    {
        // Clears directly rather than through the dispatcher, because a click handler already runs
        // on the UI thread.
        this._outputParagraph.Inlines.Clear();
    }

    private void OutputRichTextBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            // The cast truncates, so a size of 13.5 becomes 13 and then 14 after one upward notch.
            int fontsize = (int)this.FontSize;
            if (e.Delta > 0)
            {
                // 放大文本
                ++fontsize;
            }
            else if (e.Delta < 0)
            {
                // 缩小文本
                --fontsize;
            }
            // Clamps the size to 8..30; at 30, an upward notch gives 31, which is set back to 30.
            fontsize = Math.Min(Math.Max(fontsize, 8), 30);
            this.FontSize = fontsize;
            // Marking the event handled keeps the RichTextBox from also scrolling while it zooms.
            e.Handled = true;
        }
    }

    private async void Copy(object sender, RoutedEventArgs e)
    {
        // A TextRange over the whole document yields its plain text, with each LineBreak turned
        // into a newline.
        bool success = Utility.TrySetClipboardText(
            new TextRange(MainFlowDocument.ContentStart, MainFlowDocument.ContentEnd).Text,
            out string errorString);
        if (!success)
        {
            AppMessageBox.Show(
                $"无法将文本复制到剪贴板。\n{errorString}",
                "复制失败",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        else
        {
            // Shows a check icon for 200 ms. The await resumes on the UI thread, so resetting the
            // icon there is allowed.
            CopyButton.PathData = PathDataGeometry.CheckSolid;
            await Task.Delay(200);
            CopyButton.PathData = PathDataGeometry.Copy;
        }
    }
}
