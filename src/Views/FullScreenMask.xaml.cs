/*
 * Lets the user pick a screen point. Each mouse move reads the cursor in screen pixels and moves a
 * coordinate readout next to it. A left click stores the point in X and Y and closes with
 * DialogResult true, so the caller reads X and Y only after a true result.
 */
using System.Windows;
using System.Windows.Input;
using Point = System.Drawing.Point;
using Cursor = System.Windows.Forms.Cursor;
using System.Windows.Controls;
using System.Windows.Media;

namespace FancyInput.Views
{
    public partial class FullScreenMask : Window
    {
        public int X { get; set; }
        public int Y { get; set; }

        public FullScreenMask()
        {
            InitializeComponent();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point pos = System.Windows.Forms.Cursor.Position;
            X = pos.X;
            Y = pos.Y;
            DialogResult = true;
            Close();
        }

        private void Window_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Point pos = System.Windows.Forms.Cursor.Position;
            X = pos.X;
            Y = pos.Y;
            var dpi = VisualTreeHelper.GetDpi(this);
            double dpiScaleX = dpi.DpiScaleX;
            double dpiScaleY = dpi.DpiScaleY;
            // Dividing the screen-pixel position by the DPI scale converts it to the window's
            // device-independent units, and the readout is offset 15 units so it sits beside the
            // cursor. At 150% scaling, cursor (300, 200) places the panel at (215, 148.3).
            Canvas.SetLeft(Coordinates, X / dpiScaleX + 15);
            Canvas.SetTop(Coordinates, Y / dpiScaleY + 15);
            XLabel.Content = $"{X}";
            YLabel.Content = $"{Y}";
        }
    }
}
