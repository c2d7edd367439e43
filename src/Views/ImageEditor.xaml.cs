/*
 * Edits an XImage through an ImageEditorViewModel that serves as the DataContext, and every
 * binding and handler reads and writes through it. A left drag on the canvas does one of three
 * things, chosen from the view model's flags: it paints a brush mask, it draws a rectangle mask
 * that is applied on release, or it sets the four cut margins. The mouse wheel zooms around the
 * cursor, and the side panel's text boxes step their values by wheel or commit on Enter. Holding
 * Ctrl passes false instead of true to the mask fills. Confirm hands a cropped, resized image back
 * to an owning window, while Save writes a cropped copy to disk.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using FancyInput.Models;
using FancyInput.ViewModels;
using FancyInput.Views.Windows;
using Microsoft.Win32;

namespace FancyInput.Views
{
    public partial class ImageEditor : Window
    {
        public ImageEditorViewModel ImageEditorViewModel { get; set; }

        // 用于记录左键按下时的鼠标位置
        private Point mouseDownPos;
        /// <summary>
        /// Set on left press and cleared on release. Mouse moves change the mask or the cut only
        /// while it is true; otherwise they only refresh the brush preview.
        /// </summary>
        private bool isDragging = false;

        public ImageEditor(XImage xImage)
        {
            ImageEditorViewModel = new ImageEditorViewModel(xImage);
            DataContext = ImageEditorViewModel;
            InitializeComponent();
            // Nearest-neighbour scaling keeps zoomed-in pixels as sharp blocks instead of blending
            // them, so brush and cut edges can be placed on exact pixels.
            RenderOptions.SetBitmapScalingMode(MainImage, BitmapScalingMode.NearestNeighbor);
        }

        /// <summary>
        /// Compare and Recover use the Preview mouse events because the button handles the plain
        /// mouse-down and mouse-up itself. While the button is held, the original image is shown;
        /// releasing it switches back to the edited one.
        /// </summary>
        private void Compare(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ImageEditorViewModel.ImageSourceType = ImageSourceType.Original;
        }

        private void Recover(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ImageEditorViewModel.ImageSourceType = ImageSourceType.MainImage;
        }

        private void BackGroundBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            RgbInputDialog rgbInputDialog = new RgbInputDialog(ImageEditorViewModel.ImageBackGroundColor);
            rgbInputDialog.Owner = this;
            rgbInputDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            rgbInputDialog.ShowDialog();
            // The colour is taken only when the dialog returns true; a cancel leaves the
            // background unchanged.
            if (rgbInputDialog.DialogResult == true)
            {
                ImageEditorViewModel.ImageBackGroundColor = rgbInputDialog.SelectedColor;
            }
        }

        private void ChangeMaskColor(object sender, MouseButtonEventArgs e)
        {
            RgbInputDialog rgbInputDialog = new RgbInputDialog(ImageEditorViewModel.MaskColor);
            rgbInputDialog.Owner = this;
            rgbInputDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            rgbInputDialog.ShowDialog();
            if (rgbInputDialog.DialogResult == true)
            {
                ImageEditorViewModel.MaskColor = rgbInputDialog.SelectedColor;
            }
        }

        /// <summary>
        /// Crops by the current four cut margins and writes the result without resizing it, leaving
        /// MainImage itself unchanged. Any failure, including one from the crop or the write, is
        /// reported in a message box instead of being thrown.
        /// </summary>
        private void Save(object sender, RoutedEventArgs e)
        {
            try
            {
                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "PNG 图片 (*.png)|*.png|所有文件 (*.*)|*.*",
                    RestoreDirectory = true
                };
                if (saveFileDialog.ShowDialog() == true)
                {
                    string filePath = saveFileDialog.FileName;
                    ImageEditorViewModel.MainImage.Cut(ImageEditorViewModel.LeftCut, ImageEditorViewModel.RightCut, ImageEditorViewModel.TopCut, ImageEditorViewModel.BottomCut).Save(filePath);
                    AppMessageBox.Show($"文件已保存到: {filePath}", "保存成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("保存文件时出错: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // When the window was shown with an owner and closes with no result set, its result
            // becomes false so the caller treats the close as a cancel; a result that was already
            // set is kept.
            if (Owner != null) // Cancel
            {
                if (DialogResult == null) DialogResult = false;
            }
        }

        /// <summary>
        /// Only an owned window reports back: it sets a true result and replaces MainImage with the
        /// cropped and resized image for the caller to read. Without an owner, the button just
        /// closes the window.
        /// </summary>
        private void ConfirmChange(object sender, RoutedEventArgs e)
        {
            if (Owner != null)
            {
                DialogResult = true;
                ImageEditorViewModel.MainImage = ImageEditorViewModel.MainImage.Cut(ImageEditorViewModel.LeftCut, ImageEditorViewModel.RightCut, ImageEditorViewModel.TopCut, ImageEditorViewModel.BottomCut).ReSize(ImageEditorViewModel.H, ImageEditorViewModel.W);
            }
            Close();
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ImageEditorViewModel.IsCutVisible = true;
        }

        private void MainCanvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            isDragging = true;
            mouseDownPos = e.GetPosition(MainCanvas);
            // Capturing the mouse keeps move and release events coming to the canvas even when the
            // pointer leaves it, so a drag always ends in MainCanvas_MouseLeftButtonUp.
            MainCanvas.CaptureMouse();
            // The mask modes take priority over cut editing. A visible mask with the brush on
            // paints; a visible mask without it draws a rectangle shown by the red border; cut
            // editing applies only when the mask is hidden.
            bool isMaskBrush = ImageEditorViewModel.IsMaskVisible && ImageEditorViewModel.UseMaskBrush;
            bool isQuadMask = ImageEditorViewModel.IsMaskVisible && !ImageEditorViewModel.UseMaskBrush;
            if (isMaskBrush)
            {
                ImageEditorViewModel.CutBorderBackgroundColor = Colors.Transparent;
                ImageEditorViewModel.MaskBorderVisibility = Visibility.Collapsed;
            }
            else if (isQuadMask)
            {
                ImageEditorViewModel.CutBorderBackgroundColor = Colors.Transparent;
                ImageEditorViewModel.MaskBorderVisibility = Visibility.Visible;
            }
            else if (ImageEditorViewModel.IsEditingCutBorder)
            {
                // During a cut drag the cut border gets a nearly transparent red tint, which is
                // cleared again on release.
                ImageEditorViewModel.CutBorderBackgroundColor = Color.FromArgb(10, 255, 0, 0);
                ImageEditorViewModel.MaskBorderVisibility = Visibility.Collapsed;
            }
        }

        private void MainCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // GetPosition relative to the canvas returns coordinates before its LayoutTransform
            // scale, so p is in image pixels at any zoom.
            Point p = e.GetPosition(MainCanvas);
            bool isPointInOriginalImage = p.X >= 0 && p.Y >= 0 && p.X < ImageEditorViewModel.OriginalW && p.Y < ImageEditorViewModel.OriginalH;
            bool isMaskBrush = ImageEditorViewModel.IsMaskVisible && ImageEditorViewModel.UseMaskBrush;
            bool isQuadMask = ImageEditorViewModel.IsMaskVisible && !ImageEditorViewModel.UseMaskBrush;
            // Clamping keeps the values inside the image while the captured mouse is outside it.
            // With OriginalW 200, p.X of -5 gives 0 and 250 gives 199.
            int xx = Math.Clamp((int)p.X, 0, ImageEditorViewModel.OriginalW - 1);
            int yy = Math.Clamp((int)p.Y, 0, ImageEditorViewModel.OriginalH - 1);
            if (isMaskBrush && isPointInOriginalImage)
            {
                ImageEditorViewModel.SetMaskBrushPreview(xx, yy);
            }
            else
            {
                ImageEditorViewModel.HideMaskBrushPreview();
            }
            if (!isDragging) return;
            // right and bottom
            int right = ImageEditorViewModel.OriginalW - xx;
            int bottom = ImageEditorViewModel.OriginalH - yy;
            // start point, and its right and bottom
            int startX = (int)mouseDownPos.X;
            int startY = (int)mouseDownPos.Y;
            int startRight = ImageEditorViewModel.OriginalW - startX;
            int startBottom = ImageEditorViewModel.OriginalH - startY;
            // With Ctrl held, false is passed to the mask fills instead of true; the same check is
            // repeated on release.
            bool toWhite = !(Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl));

            if (isMaskBrush)
            {
                // Brush painting uses the clamped point but only while the real point is inside
                // the image, and the return keeps brush drags from also touching the cut margins.
                if (isPointInOriginalImage)
                {
                    ImageEditorViewModel.FillBrushMask(xx, yy, ImageEditorViewModel.MaskBrushRadius, toWhite);
                }
                return;
            }
            if (isQuadMask)
            {
                // In rectangle mode the move only updates the red preview border; the mask itself
                // is filled on release.
                ImageEditorViewModel.MaskBorderX = Math.Min(xx, startX);
                ImageEditorViewModel.MaskBorderY = Math.Min(yy, startY);
                ImageEditorViewModel.MaskBorderW = Math.Abs(xx - startX);
                ImageEditorViewModel.MaskBorderH = Math.Abs(yy - startY);
                return;
            }
            if (ImageEditorViewModel.IsEditingCutBorder)
            {
                // A drag with zero width or height is ignored, so a click without movement cannot
                // shrink the cut to an empty area.
                if (xx == startX || yy == startY) return;
                // Each margin takes the smaller of the start and current distances, so dragging in
                // any direction gives the same rectangle. For a 200x100 image, a press at (30,20)
                // dragged to (150,80) gives Left 30, Right min(50,170)=50, Top 20, Bottom
                // min(20,80)=20.
                ImageEditorViewModel.LeftCut = Math.Min(xx, startX);
                ImageEditorViewModel.RightCut = Math.Min(right, startRight);
                ImageEditorViewModel.TopCut = Math.Min(yy, startY);
                ImageEditorViewModel.BottomCut = Math.Min(bottom, startBottom);
            }
        }

        private void MainCanvas_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Releasing ends the drag in every mode by hiding the tint and border and releasing
            // capture. Only rectangle-mask mode then applies a change, filling the area between
            // the press and release points.
            if (!isDragging) return;

            ImageEditorViewModel.CutBorderBackgroundColor = Colors.Transparent;
            ImageEditorViewModel.MaskBorderVisibility = Visibility.Collapsed;
            MainCanvas.ReleaseMouseCapture();
            isDragging = false;

            Point mouseUp = e.GetPosition(MainCanvas);
            int xup = (int)mouseUp.X;
            int yup = (int)mouseUp.Y;
            int left = (int)mouseDownPos.X;  // mouseDown 时保存的左端位置
            int top = (int)mouseDownPos.Y;

            bool toWhite = !(Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl));
            if (ImageEditorViewModel.IsMaskVisible && !ImageEditorViewModel.UseMaskBrush)
            {
                ImageEditorViewModel.MaskBorderX = Math.Min(xup, left);
                ImageEditorViewModel.MaskBorderY = Math.Min(yup, top);
                ImageEditorViewModel.MaskBorderW = Math.Abs(xup - left);
                ImageEditorViewModel.MaskBorderH = Math.Abs(yup - top);
                ImageEditorViewModel.FillCroppedMask(
                    ImageEditorViewModel.MaskBorderX,
                    ImageEditorViewModel.MaskBorderY,
                    ImageEditorViewModel.MaskBorderW,
                    ImageEditorViewModel.MaskBorderH,
                    toWhite
                );
            }
        }

        private void MainCanvas_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ImageEditorViewModel.HideMaskBrushPreview();
        }

        private void MainImage_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ImageEditorViewModel.HideMaskBrushPreview();
        }

        /// <summary>
        /// Ctrl+wheel over the image in brush mode resizes the brush and keeps the preview at the
        /// cursor. Marking the event handled stops it from bubbling to the canvas, which would
        /// otherwise zoom.
        /// </summary>
        private void MainImage_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) &&
                ImageEditorViewModel.IsMaskVisible &&
                ImageEditorViewModel.UseMaskBrush)
            {
                var p = e.GetPosition(MainCanvas);
                ImageEditorViewModel.SetMaskBrushPreview(p.X, p.Y);
                ImageEditorViewModel.AdjustMaskBrushRadiusByWheel(e.Delta);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Zooms while keeping the image point under the cursor fixed on screen. The offset is
        /// recomputed so that point's viewport position is unchanged: mouse at image x 100, offset
        /// 0 and scale 1 to 2 gives viewport x 100, then new offset 2*100-100 = 100.
        /// </summary>
        private void MainCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var vm = ImageEditorViewModel;
            var scrollViewer = MainScrollViewer;

            Point mousePos = e.GetPosition(MainCanvas);
            
            double oldScale = vm.CanvasScale;
            // Wheel up multiplies by PowStep and wheel down divides by it, and the result is then
            // held within ActualMinScale and ActualMaxScale.
            double newScale = oldScale * (e.Delta > 0 ? vm.PowStep : 1 / vm.PowStep);
            newScale = Math.Clamp(newScale, vm.ActualMinScale, vm.ActualMaxScale);

            double oldOffsetX = scrollViewer.HorizontalOffset;
            double oldOffsetY = scrollViewer.VerticalOffset;
            
            vm.CanvasScale = newScale; 
            // Lays the canvas out at the new scale now, so the clamp below uses the new extent.
            scrollViewer.UpdateLayout();
            
            double viewportMouseX = mousePos.X * oldScale - oldOffsetX;
            double viewportMouseY = mousePos.Y * oldScale - oldOffsetY;

            double newOffsetX = mousePos.X * newScale - viewportMouseX;
            double newOffsetY = mousePos.Y * newScale - viewportMouseY;

            // 边界约束：确保偏移量在有效范围内
            newOffsetX = Math.Max(0, Math.Min(newOffsetX, scrollViewer.ExtentWidth - scrollViewer.ViewportWidth));
            newOffsetY = Math.Max(0, Math.Min(newOffsetY, scrollViewer.ExtentHeight - scrollViewer.ViewportHeight));

            // 应用新的滚动位置
            scrollViewer.ScrollToHorizontalOffset(newOffsetX);
            scrollViewer.ScrollToVerticalOffset(newOffsetY);

            e.Handled = true;
        }

        /// <summary>
        /// A TextBox Text binding normally updates its source only when focus is lost. Enter pushes
        /// the value at once, and clearing focus ends the edit.
        /// </summary>
        private void ConfirmTextInput(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (sender is System.Windows.Controls.TextBox textBox)
                {
                    var binding = textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
                    if (binding != null)
                    {
                        binding.UpdateSource();
                    }
                    Keyboard.ClearFocus();
                }
            }
        }

        /// <summary>
        /// The wheel steps a numeric text box by 1, or by 10 with Shift held, then formats the
        /// value to two decimals, or a whole value with none so the int cut margins accept it, and
        /// pushes it to the source. Text that does not parse is left untouched, and only the
        /// listed view-model types are handled. For example, "12.5" with Shift and wheel down
        /// becomes "2.50", and "12" becomes "2".
        /// </summary>
        private void ChangeBindDouble(object sender, MouseWheelEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox textBox)
            {
                var binding = textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
                if (binding != null)
                {
                    var source = binding.DataItem;
                    // 仅当目标对象是 Element 时执行
                    if (source is ElementViewModel || source is ElementTreeViewModel || source == ImageEditorViewModel)
                    {
                        var currentValue = 0.0;
                        if (double.TryParse(textBox.Text, out currentValue))
                        {
                            var step = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ? 10 : 1;
                            if (e.Delta > 0)
                                currentValue += step;
                            else
                                currentValue -= step;
                            textBox.Text = currentValue.ToString(currentValue % 1 == 0 ? "F0" : "F2");
                            binding.UpdateSource();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The brush radius responds to the wheel only in brush mode. Handling the preview event
        /// also marks the bubbling wheel event handled, so the side panel's scroll viewer does not
        /// scroll at the same time.
        /// </summary>
        private void MaskBrushRadiusTextBox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (ImageEditorViewModel.IsMaskVisible && ImageEditorViewModel.UseMaskBrush)
            {
                ImageEditorViewModel.AdjustMaskBrushRadiusByWheel(e.Delta);
                e.Handled = true;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowHelper.TryAddRawInputHook(this);
        }
    }
}
