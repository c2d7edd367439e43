/*
 * Lays out a panel with a title row, an AnimatedImage row and a row of Load, Edit, Copy and Paste
 * buttons. Its XAML binds to the dependency properties here through a RelativeSource ancestor
 * lookup. ImageSource passes straight into AnimatedImage.ImageSource, and that control chooses
 * animated or still display. Each button raises its own bubbling routed event whose
 * ImageActionEventArgs carries this panel's Index, so one handler on a parent can serve several
 * panels. The panel does no image work itself: loading, editing, copying and pasting happen only
 * in whatever handles these events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FancyInput.Views.Controls;

namespace FancyInput.Views.Controls
{
    public partial class ElementViewPanel : UserControl
    {
        /// <summary>
        /// Defaults to 0, so panels left without an explicit Index all report 0 and cannot be told
        /// apart by a shared handler.
        /// </summary>
        public static readonly DependencyProperty IndexProperty = DependencyProperty.Register(
            nameof(Index),
            typeof(int),
            typeof(ElementViewPanel),
            new PropertyMetadata(0));

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(ElementViewPanel),
            new PropertyMetadata(string.Empty));

        /// <summary>
        /// Applied to each of the four buttons alike, giving 3 units on every side by default.
        /// </summary>
        public static readonly DependencyProperty ButtonMarginProperty = DependencyProperty.Register(
            nameof(ButtonMargin),
            typeof(Thickness),
            typeof(ElementViewPanel),
            new PropertyMetadata(new Thickness(3)));

        /// <summary>
        /// Defaults to 20 units left and right and 5 top and bottom around the image.
        /// </summary>
        public static readonly DependencyProperty ImageMarginProperty = DependencyProperty.Register(
            nameof(ImageMargin),
            typeof(Thickness),
            typeof(ElementViewPanel),
            new PropertyMetadata(new Thickness(20, 5, 20, 5)));

        /// <summary>
        /// Star sizes are relative. With the defaults 100, 1000 and 250 (total 1350), the title row
        /// gets about 7.4% of the height, the image row 74.1% and the button row 18.5%.
        /// </summary>
        public static readonly DependencyProperty RowHeight1Property = DependencyProperty.Register(
            nameof(RowHeight1),
            typeof(GridLength),
            typeof(ElementViewPanel),
            new PropertyMetadata(new GridLength(100, GridUnitType.Star)));

        public static readonly DependencyProperty RowHeight2Property = DependencyProperty.Register(
            nameof(RowHeight2),
            typeof(GridLength),
            typeof(ElementViewPanel),
            new PropertyMetadata(new GridLength(1000, GridUnitType.Star)));

        public static readonly DependencyProperty RowHeight3Property = DependencyProperty.Register(
            nameof(RowHeight3),
            typeof(GridLength),
            typeof(ElementViewPanel),
            new PropertyMetadata(new GridLength(250, GridUnitType.Star)));

        /// <summary>
        /// Fills the Border behind the image, including the margin area set by ImageMargin.
        /// </summary>
        public static readonly DependencyProperty ImageBackgroundProperty = DependencyProperty.Register(
            nameof(ImageBackground),
            typeof(Brush),
            typeof(ElementViewPanel),
            new PropertyMetadata(Brushes.Transparent));

        /// <summary>
        /// Bound one way into AnimatedImage. While null, the image row shows only ImageBackground.
        /// </summary>
        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register(
            nameof(ImageSource),
            typeof(ImageSource),
            typeof(ElementViewPanel),
            new PropertyMetadata(null));

        /// <summary>
        /// Bubbles, so it can be handled on any ancestor. The registered handler type matches the
        /// EventHandler&lt;ImageActionEventArgs&gt; wrapper below.
        /// </summary>
        public static readonly RoutedEvent LoadImageClickEvent = EventManager.RegisterRoutedEvent(
            nameof(LoadImageClick),
            RoutingStrategy.Bubble,
            typeof(System.EventHandler<ImageActionEventArgs>),
            typeof(ElementViewPanel));

        public static readonly RoutedEvent EditImageClickEvent = EventManager.RegisterRoutedEvent(
            nameof(EditImageClick),
            RoutingStrategy.Bubble,
            typeof(System.EventHandler<ImageActionEventArgs>),
            typeof(ElementViewPanel));

        public static readonly RoutedEvent CopyImageClickEvent = EventManager.RegisterRoutedEvent(
            nameof(CopyImageClick),
            RoutingStrategy.Bubble,
            typeof(System.EventHandler<ImageActionEventArgs>),
            typeof(ElementViewPanel));

        public static readonly RoutedEvent PasteImageClickEvent = EventManager.RegisterRoutedEvent(
            nameof(PasteImageClick),
            RoutingStrategy.Bubble,
            typeof(System.EventHandler<ImageActionEventArgs>),
            typeof(ElementViewPanel));

        public int Index
        {
            get => (int)GetValue(IndexProperty);
            set => SetValue(IndexProperty, value);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public Thickness ButtonMargin
        {
            get => (Thickness)GetValue(ButtonMarginProperty);
            set => SetValue(ButtonMarginProperty, value);
        }

        public Thickness ImageMargin
        {
            get => (Thickness)GetValue(ImageMarginProperty);
            set => SetValue(ImageMarginProperty, value);
        }

        public GridLength RowHeight1
        {
            get => (GridLength)GetValue(RowHeight1Property);
            set => SetValue(RowHeight1Property, value);
        }

        public GridLength RowHeight2
        {
            get => (GridLength)GetValue(RowHeight2Property);
            set => SetValue(RowHeight2Property, value);
        }

        public GridLength RowHeight3
        {
            get => (GridLength)GetValue(RowHeight3Property);
            set => SetValue(RowHeight3Property, value);
        }

        public Brush ImageBackground
        {
            get => (Brush)GetValue(ImageBackgroundProperty);
            set => SetValue(ImageBackgroundProperty, value);
        }

        public ImageSource ImageSource
        {
            get => (ImageSource)GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }

        /// <summary>
        /// The add and remove accessors go through AddHandler and RemoveHandler, so handlers set in
        /// XAML and in code share the same routed-event store.
        /// </summary>
        public event EventHandler<ImageActionEventArgs> LoadImageClick
        {
            add => AddHandler(LoadImageClickEvent, value);
            remove => RemoveHandler(LoadImageClickEvent, value);
        }

        public event EventHandler<ImageActionEventArgs> EditImageClick
        {
            add => AddHandler(EditImageClickEvent, value);
            remove => RemoveHandler(EditImageClickEvent, value);
        }

        public event EventHandler<ImageActionEventArgs> CopyImageClick
        {
            add => AddHandler(CopyImageClickEvent, value);
            remove => RemoveHandler(CopyImageClickEvent, value);
        }

        public event EventHandler<ImageActionEventArgs> PasteImageClick
        {
            add => AddHandler(PasteImageClickEvent, value);
            remove => RemoveHandler(PasteImageClickEvent, value);
        }

        public ElementViewPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Index is read when the button is clicked, so changing Index later affects only later
        /// events.
        /// </summary>
        private void LoadImage(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new ImageActionEventArgs(LoadImageClickEvent, Index));
        }

        private void EditImage(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new ImageActionEventArgs(EditImageClickEvent, Index));
        }

        private void CopyImage(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new ImageActionEventArgs(CopyImageClickEvent, Index));
        }

        private void PasteImage(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new ImageActionEventArgs(PasteImageClickEvent, Index));
        }
    }
}
