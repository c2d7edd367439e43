/*
 * A small flat button that draws its PathData geometry in its Foreground colour. It is a Button, so
 * it raises ButtonBase.Click and keeps Tag; handlers of its left mouse press go on
 * PreviewMouseLeftButtonDown, since a button marks the plain press as handled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FancyInput.Views.Controls
{
    public partial class IconButton : Button
    {
        public static readonly DependencyProperty PathDataProperty =
            DependencyProperty.Register(nameof(PathData), typeof(Geometry), typeof(IconButton),
                new PropertyMetadata(null));

        public Geometry? PathData
        {
            get => (Geometry?)GetValue(PathDataProperty);
            set => SetValue(PathDataProperty, value);
        }

        public IconButton()
        {
            InitializeComponent();
        }
    }
}
