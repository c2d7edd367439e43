/*
 * Lets the user choose an ARGB colour, either by typing four 0–255 values into text boxes or
 * through the RGBSelect picker, which fills in the red, green and blue boxes. A preview label
 * shows the typed colour whenever all four values parse. SelectedColor keeps the starting colour
 * until OK succeeds, and closing the window any other way leaves DialogResult false.
 */
using FancyInput.Views.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FancyInput.Views.Windows
{
    public partial class RgbInputDialog : Window
    {
        public Color SelectedColor { get; private set; }

        public RgbInputDialog(Color color)
        {
            InitializeComponent();
            SelectedColor = color;
            // The boxes are filled before the picker event is subscribed, so setting the starting
            // values does not trigger that handler.
            InitTextBox();
            RGBSelect.SelectedColorChanged += RGBSelect_SelectedColorChanged;
        }

        private void RGBSelect_SelectedColorChanged(object sender, Color color)
        {
            // The picker sets only red, green and blue; the alpha box keeps whatever value it
            // already holds.
            RedTextBox.Text = color.R.ToString();
            GreenTextBox.Text = color.G.ToString();
            BlueTextBox.Text = color.B.ToString();
        }

        private void InitTextBox()
        {
            AlphaTextBox.Text = SelectedColor.A.ToString();
            RedTextBox.Text = SelectedColor.R.ToString();
            GreenTextBox.Text = SelectedColor.G.ToString();
            BlueTextBox.Text = SelectedColor.B.ToString();
            UpdatePreview(AlphaTextBox, RedTextBox, GreenTextBox, BlueTextBox, PreviewLabel);
        }

        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            // SelectedColor changes only when all four boxes parse, so an invalid entry leaves the
            // starting colour in place and keeps the dialog open.
            if (TryParseColor(AlphaTextBox.Text, RedTextBox.Text, GreenTextBox.Text, BlueTextBox.Text, out var color))
            {
                SelectedColor = color;
                DialogResult = true;
                Close();
            }
            else
            {
                AppMessageBox.Show("无效的输入，请输入有效的整数。");
            }
        }

        private bool TryParseColor(string alphaText, string redText, string greenText, string blueText, out Color color)
        {
            // byte.TryParse rejects empty text and anything outside 0–255, so "256" or "-1" in any
            // box makes the whole parse fail.
            if (byte.TryParse(alphaText, out byte a) && byte.TryParse(redText, out byte r) && byte.TryParse(greenText, out byte g) && byte.TryParse(blueText, out byte b))
            {
                color = Color.FromArgb(a, r, g, b);
                return true;
            }

            color = new Color();
            return false;
        }

        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Any close that did not set a result, such as the window's close button, is reported
            // as a cancelled dialog.
            if (DialogResult == null)
            {
                DialogResult = false;
            }
        }

        private void OnColorChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePreview(AlphaTextBox, RedTextBox, GreenTextBox, BlueTextBox, PreviewLabel);
        }

        private void UpdatePreview(TextBox alphaTextBox, TextBox redTextBox, TextBox greenTextBox, TextBox blueTextBox, Label previewLabel)
        {
            if (alphaTextBox == null || redTextBox == null || blueTextBox == null || previewLabel == null)
            {
                return;
            }
            // The preview goes blank, with a null background, whenever any box holds text that is
            // not a value from 0 to 255.
            if (byte.TryParse(alphaTextBox.Text, out byte a) && byte.TryParse(redTextBox.Text, out byte r) && byte.TryParse(greenTextBox.Text, out byte g) && byte.TryParse(blueTextBox.Text, out byte b))
            {

                previewLabel.Background = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            }
            else
            {
                previewLabel.Background = null;
            }
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter removes keyboard focus from the box and is marked handled, so other
                // handlers do not also act on it.
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }
    }
}
