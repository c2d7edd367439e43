/*
 * Builds a saturation/brightness field of 50 by 50 coloured rectangles and a hue column of 50
 * rectangles, and reports each pick through SelectedColor and the SelectedColorChanged event.
 * Pressing any rectangle picks its fill and sets a shared drag flag, so entering further
 * rectangles while the flag is set keeps picking until a mouse-up clears it. The hue column drives
 * MainSlider from the pointer height, and the slider's change handler recolours every field
 * rectangle through HsbToRgb for the new hue. The field rectangles are kept in a per-column list
 * so that recolouring can reach them without walking the grid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FancyInput.Views.Controls
{
    /// <summary>
    /// Interaction logic for RGBColorSelect.xaml
    /// </summary>
    public partial class RGBColorSelect : UserControl
    {
        const int _xNumber = 50;
        const int _yNumber = 50;
        /// <summary>
        /// Set by a press on any rectangle and cleared on mouse-up or by DisableDrag; while it is
        /// true, hovering a rectangle or moving over the hue column keeps changing the selection.
        /// </summary>
        bool _allowDrag = false;

        public event Action<object, Color> SelectedColorChanged;

        /// <summary>
        /// Indexed [column][row]: each inner list holds the 50 rectangles of one column from top to
        /// bottom, matching the grid cells they are placed in.
        /// </summary>
        List<List<Rectangle>> rectangles = new List<List<Rectangle>>();

        public Color SelectedColor = Color.FromRgb(0, 0, 0);

        public RGBColorSelect()
        {
            InitializeComponent();

            InitGrid(MainGrid);

            InitHueGrid(HueGrid);
        }

        /// <summary>
        /// Columns map saturation from 0 up to 0.98 (x / 50) left to right, and rows map brightness
        /// from 1 at the top down to 0.02 at the bottom ((50 - y) / 50); for example, column 25,
        /// row 10 gets saturation 0.5 and brightness 0.8.
        /// </summary>
        private void InitGrid(Grid grid, float hue = 1)
        {
            grid.Children.Clear();

            for (int x = 0; x < _xNumber; x++)
            {
                ColumnDefinition column = new ColumnDefinition();
                column.Width = new GridLength(1, GridUnitType.Star);
                grid.ColumnDefinitions.Add(column);
            }
            for (int y = 0; y < _yNumber; y++)
            {
                RowDefinition row = new RowDefinition();
                row.Height = new GridLength(1, GridUnitType.Star);
                grid.RowDefinitions.Add(row);
            }

            for (int x = 0; x < _xNumber; x++)
            {
                List<Rectangle> columnRectangles = new List<Rectangle>();

                for (int y = 0; y < _yNumber; y++)
                {
                    Rectangle rectangle = new Rectangle();
                    rectangle.Fill = new SolidColorBrush(HsbToRgb(hue, x / (float)_xNumber, (_yNumber - y) / (float)_yNumber));

                    // The white stroke stays invisible at thickness 0 until MouseEnter raises it
                    // to 1 as a hover outline.
                    rectangle.Stroke = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                    rectangle.StrokeThickness = 0;

                    rectangle.HorizontalAlignment = HorizontalAlignment.Stretch;
                    rectangle.VerticalAlignment = VerticalAlignment.Stretch;

                    rectangle.MouseDown += Rectangle_MouseDown;
                    rectangle.MouseUp += Rectangle_MouseUp;
                    rectangle.MouseEnter += Rectangle_MouseEnter;
                    rectangle.MouseLeave += Rectangle_MouseLeave;

                    columnRectangles.Add(rectangle);
                }

                rectangles.Add(columnRectangles);
            }

            // Rectangles are placed in a second pass once the list is complete, at column x and
            // row y, so a cell's grid position equals its index in rectangles.
            for (int x = 0; x < _xNumber; x++)
            {
                for (int y = 0; y < _yNumber; y++)
                {
                    Rectangle rectangle = rectangles[x][y];
                    grid.Children.Add(rectangle);
                    Grid.SetColumn(rectangle, x);
                    Grid.SetRow(rectangle, y);
                }
            }
        }

        /// <summary>
        /// Row y gets hue ((50 - y) / 50) * 359 at full saturation and brightness, so the top row
        /// is hue 359 and the bottom row about 7.2, which keeps every value below 360 and within
        /// sectors 0 to 5 of HsbToRgb.
        /// </summary>
        private void InitHueGrid(Grid grid)
        {
            for (int y = 0; y < _yNumber; y++)
            {
                RowDefinition row = new RowDefinition();
                row.Height = new GridLength(1, GridUnitType.Star);
                grid.RowDefinitions.Add(row);
            }

            for (int y = 0; y < _yNumber; y++)
            {
                Rectangle rectangle = new Rectangle();
                rectangle.Fill = new SolidColorBrush(HsbToRgb(((_yNumber - y) / (float)_yNumber) * 359, 1, 1));

                rectangle.Stroke = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                rectangle.StrokeThickness = 0;

                rectangle.HorizontalAlignment = HorizontalAlignment.Stretch;
                rectangle.VerticalAlignment = VerticalAlignment.Stretch;

                // The hue rectangles share the field's handlers, so pressing one also sets the
                // drag flag that HueGrid_PreviewMouseMove needs, and it picks that rectangle's
                // pure hue as SelectedColor.
                rectangle.MouseDown += Rectangle_MouseDown;
                rectangle.MouseUp += Rectangle_MouseUp;
                rectangle.MouseEnter += Rectangle_MouseEnter;
                rectangle.MouseLeave += Rectangle_MouseLeave;

                grid.Children.Add(rectangle);
                Grid.SetRow(rectangle, y);
            }
        }

        private void Rectangle_MouseEnter(object sender, MouseEventArgs e)
        {
            Rectangle? selectedRectangle = sender as Rectangle;
            if (selectedRectangle is not null)
            {
                selectedRectangle.StrokeThickness = 1;

                // Hovering always shows the outline, but it changes the selection only while a
                // press from an earlier MouseDown is still held.
                SolidColorBrush? selectedBrush = (sender as Rectangle)?.Fill as SolidColorBrush;
                if (selectedBrush is not null && _allowDrag)
                {
                    this.SelectedColor = selectedBrush.Color;
                    SelectedColorChanged?.Invoke(this, SelectedColor);
                }
            }
        }

        private void Rectangle_MouseLeave(object sender, MouseEventArgs e)
        {
            // The direct cast relies on this handler being attached only to the Rectangle
            // instances created in the two init methods.
            Rectangle selectedRectangle = (Rectangle)sender;
            selectedRectangle.StrokeThickness = 0;
        }

        private void Rectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _allowDrag = true;

            SolidColorBrush? selectedBrush = (sender as Rectangle)?.Fill as SolidColorBrush;
            if (selectedBrush is not null)
            {
                this.SelectedColor = selectedBrush.Color;
                SelectedColorChanged?.Invoke(this, SelectedColor);
            }
        }

        private void Rectangle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _allowDrag = false;
        }

        private void DisableDrag(object sender, MouseEventArgs e)
        {
            _allowDrag = false;
        }

        /// <summary>
        /// Hue is in degrees, and saturation and brightness run from 0 to 1; the hue is split into
        /// 60-degree sectors, and p, q and t are the low, falling and rising channel values within
        /// a sector.
        /// </summary>
        public static Color HsbToRgb(float hue, float saturation, float brightness)
        {
            float r = 0, g = 0, b = 0;

            if (saturation == 0)
            {
                // 彩度が0の場合は、明度がそのままグレースケールになります
                r = g = b = brightness;
            }
            else
            {
                // 色相を60度のセクターに分け、セクター番号と余りを計算します
                float h = hue / 60;
                // Worked example: hue 90, saturation 1, brightness 1 gives h 1.5, sector 1, f 0.5,
                // p 0, q 0.5 and t 0.5, so r 0.5, g 1, b 0, which becomes ARGB (255, 127, 255, 0)
                // because the byte cast truncates 127.5.
                int i = (int)Math.Floor(h);
                float f = h - i;

                float p = brightness * (1 - saturation);
                float q = brightness * (1 - saturation * f);
                float t = brightness * (1 - saturation * (1 - f));

                // セクター番号に応じて、RGB値を設定します
                switch (i)
                {
                    case 0:
                        r = brightness;
                        g = t;
                        b = p;
                        break;
                    case 1:
                        r = q;
                        g = brightness;
                        b = p;
                        break;
                    case 2:
                        r = p;
                        g = brightness;
                        b = t;
                        break;
                    case 3:
                        r = p;
                        g = q;
                        b = brightness;
                        break;
                    case 4:
                        r = t;
                        g = p;
                        b = brightness;
                        break;
                    case 5:
                        r = brightness;
                        g = p;
                        b = q;
                        break;
                }
            }

            // RGB値を0から255の範囲に変換し、Color構造体に格納して返します
            return Color.FromArgb(255, (byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
        }

        /// <summary>
        /// The slider value times 1.79 becomes the hue in degrees. Every field rectangle is
        /// refilled in place with the same saturation/brightness mapping as InitGrid, then
        /// SelectedColor is reset to that hue at full saturation and brightness and the event
        /// fires.
        /// </summary>
        private void MainSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider? slider = sender as Slider;

            if (slider is null)
            {
                return;
            }

            for (int x = 0; x < _xNumber; x++)
            {
                for (int y = 0; y < _yNumber; y++)
                {
                    rectangles[x][y].Fill = new SolidColorBrush(HsbToRgb((float)(slider.Value * 1.79), x / (float)_xNumber, (_yNumber - y) / (float)_yNumber));
                }
            }

            this.SelectedColor = HsbToRgb((float)(slider.Value * 1.79), 1, 1);
            SelectedColorChanged?.Invoke(this, SelectedColor);
        }

        /// <summary>
        /// This preview handler on the grid runs before the rectangle's own MouseDown. The position
        /// is flipped so that the bottom edge gives slider value 0 and the top edge gives
        /// ActualHeight. The rectangle handler then runs and overwrites SelectedColor with the
        /// pressed rectangle's fill.
        /// </summary>
        private void HueGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var pos = e.GetPosition(HueGrid);
            MainSlider.Value = HueGrid.ActualHeight - pos.Y;
        }

        private void HueGrid_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Tracking happens only while a press that started on a rectangle is held.
            if (!_allowDrag)
            {
                return;
            }

            var pos = e.GetPosition(HueGrid);
            MainSlider.Value = HueGrid.ActualHeight - pos.Y;
        }
    }
}
