/*
 * Base window for element editors: it edits a copy of the given view model, runs the shared image
 * slot actions, background colour and stopwatch controls, and checks the images on close.
 * Detection attaches DetectInputHandler to the InputParser's GetInput event and forwards inputs to
 * the GetInputWhenDetecting event that subclasses handle, until StopDetecting detaches it, at the
 * latest when the window closes. SaveConfig and CloseWindow set _closeType before calling Close,
 * and OnClosing reads it to choose between discarding and running the image checks that set
 * DialogResult.
 */
using FancyInput.Models;
using FancyInput.Views.Controls;
using FancyInput.Views.Windows;
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FancyInput.ViewModels;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using System.Windows;

namespace FancyInput.Views.Elements {
    public class ElementBase : Window {
        /// <summary>
        /// Set through the InputParser property; while it is null, detection only toggles the flag
        /// and no input arrives.
        /// </summary>
        protected InputParser _inputParser;
        protected event Action<InputArgs>? GetInputWhenDetecting;
        protected void OnGetInputWhenDetecting(InputArgs args) {
            GetInputWhenDetecting?.Invoke(args);
        }
        public InputParser InputParser { get => _inputParser; set => _inputParser = value; }

        public ElementViewModel ElementViewModel { get; set; }

        /// <summary>
        /// Held by this window, not the system clipboard; CopyImage fills it and PasteImage reads
        /// it.
        /// </summary>
        protected XImage? ClipboardImage { get; set; }

        // 用于自定义窗口关闭逻辑
        private WindowCloseType _closeType = WindowCloseType.Discard;


        public Color ImageBackGround { get; set; } = Colors.Black;

        public ElementBase(ElementViewModel elementViewModel) {
            // The window and its bindings work on the object returned by Copy(), not on the
            // argument.
            ElementViewModel = elementViewModel.Copy();
            DataContext = ElementViewModel;
            Loaded += ElementBase_Loaded;
            // Whichever way the window closes, detection stops with it.
            Closed += (s, e) => StopDetecting();
        }

        private void ElementBase_Loaded(object sender, RoutedEventArgs e) {
            WindowHelper.TryAddRawInputHook(this);
        }

        /// <summary>
        /// Enter pushes the text into the bound source without waiting for the binding's own
        /// trigger, then drops keyboard focus.
        /// </summary>
        protected void ConfirmTextInput(object sender, KeyEventArgs e) {
            if (e.Key == Key.Enter) {
                if (sender is TextBox textBox) {
                    var binding = textBox.GetBindingExpression(TextBox.TextProperty);
                    binding?.UpdateSource();
                    Keyboard.ClearFocus();
                }
            }
        }
        /// <summary>
        /// Each notch changes the value by 10, or by 100 with Shift held; results outside 50–5000
        /// are ignored, not clamped, so 4950 plus 100 leaves 4950. Handled stops the event from
        /// reaching other handlers.
        /// </summary>
        protected void WheelStopwatch(object sender, MouseWheelEventArgs e) {
            int step = e.Delta > 0 ? 1 : -1;
            int multiplier = (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) ? 100 : 10;
            int change = step * multiplier;
            int newValue = ElementViewModel.StopwatchMilliseconds + change;
            if (newValue >= 50 && newValue <= 5000) {
                ElementViewModel.StopwatchMilliseconds = newValue;
            }
            e.Handled = true;
        }
        /// <summary>
        /// Text that is not an integer in 50–5000 leaves the stored value unchanged.
        /// </summary>
        protected void ChangeStopwatch(object sender, TextChangedEventArgs e) {
            if (sender is TextBox textBox && int.TryParse(textBox.Text, out int value)) {
                if (value >= 50 && value <= 5000) {
                    ElementViewModel.StopwatchMilliseconds = value;
                }
            }
        }

        /// <summary>
        /// A failure while building the XImage is shown as a message and leaves the slot at e.Index
        /// unchanged.
        /// </summary>
        protected void LoadImage(object sender, ImageActionEventArgs e) {
            var dlg = new OpenFileDialog {
                Filter = "Png Files (*.png)|*.png|GIF Files(*.gif)|*.gif"
            };
            if (dlg.ShowDialog() == true) {
                try {
                    var image = new XImage(dlg.FileName);
                    ElementViewModel[e.Index] = image;
                } catch (Exception ex) {
                    AppMessageBox.Show("加载图片失败：" + ex.Message);
                }
            }
        }

        protected void EditImage(object sender, ImageActionEventArgs e) {
            int index = e.Index;
            var image = ElementViewModel[index];
            if (image is null) {
                AppMessageBox.Show("请先加载图片！");
                return;
            }
            if (image.ImageType == XImageType.GIF || image.ImageType == XImageType.Unknown) {
                AppMessageBox.Show("当前图片格式不受支持编辑！");
                return;
            }
            var editor = new ImageEditor(image) {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            editor.ShowDialog();
            // Only an accepted edit is written back, as a Copy() of the editor's MainImage.
            if (editor.DialogResult == true) {
                ElementViewModel[index] = editor.ImageEditorViewModel.MainImage.Copy();
            }
        }


        protected void CopyImage(object sender, ImageActionEventArgs e) {
            var image = ElementViewModel[e.Index];
            if (image is null) {
                AppMessageBox.Show("请先加载图片！");
                return;
            }
            ClipboardImage = image.Copy();
        }

        protected void PasteImage(object sender, ImageActionEventArgs e) {
            if (ClipboardImage is null) {
                AppMessageBox.Show("剪贴板中没有图片！");
                return;
            }
            // Each paste writes a fresh Copy(), so one held image can fill several slots.
            ElementViewModel[e.Index] = ClipboardImage.Copy();
        }

        protected void BackGroundBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // The dialog starts from, and the picked colour goes to,
            // ElementViewModel.ImageBackGroundColor, the colour the header binds to.
            var colorDialog = new RgbInputDialog(ElementViewModel.ImageBackGroundColor) {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            colorDialog.ShowDialog();
            if (colorDialog.DialogResult == true) {
                ElementViewModel.ImageBackGroundColor = colorDialog.SelectedColor;
            }
        }

        protected void StartDetecting() {
            ElementViewModel.IsDetectingInput = true;
            if (_inputParser is null) return;
            // Removing a handler that is not attached does nothing, so the first switch-on needs
            // no special case.
            _inputParser.GetInput -= DetectInputHandler; // 避免重复订阅
            _inputParser.GetInput += DetectInputHandler;
        }

        protected void StopDetecting() {
            ElementViewModel.IsDetectingInput = false;
            if (_inputParser is null) return;
            _inputParser.GetInput -= DetectInputHandler;
        }


        protected void DetectInput(object sender, RoutedEventArgs e) {
            if (ElementViewModel.IsDetectingInput) {
                StopDetecting();
                return;
            }
            StartDetecting();
        }   


        public void DetectInputHandler(object sender, InputArgs args) {
            // Inputs reach subclasses only while the flag is set, even if this handler is still
            // attached.
            if (!ElementViewModel.IsDetectingInput) return;
            OnGetInputWhenDetecting(args);
        }


        /// <summary>
        /// On discard the detection handler is detached and DialogResult is false. On save the
        /// checks run in order: trigger rules, GIF sizes, missing images, then differing sizes. A
        /// Yes or No answer accepts with DialogResult true, while Cancel also cancels the close,
        /// keeping the window open with _closeType still Save.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
            base.OnClosing(e);
            if (_closeType == WindowCloseType.Discard) {
                // 取消输入监听
                if (_inputParser is not null) {
                    _inputParser.GetInput -= DetectInputHandler;
                }
                DialogResult = false;
                return;
            }
            // Without an owner no check runs, and the close continues with _closeType back at
            // Discard.
            if (Owner is null) { _closeType = WindowCloseType.Discard; return; }

            bool isMain = ElementViewModel.IsMainImageLoaded;
            bool isLoad = ElementViewModel.IsImagesLoaded;
            bool isSame = ElementViewModel.IsAllSameShape;
            bool isGif = ElementViewModel.IsGIFExist;
            // A trigger element with IsGIFExist set, or without IsImagesLoaded, gets an error and
            // DialogResult false without cancelling the close. Mismatched sizes are resized to the
            // largest without asking, and matching ones fall through to the general checks.
            if (ElementViewModel.ElementType == ElementType.GamepadTrigger) {
                if (isGif) {
                    DialogResult = false;
                    AppMessageBox.Show("手柄扳机元素不支持GIF图片，请移除GIF图片后重试。", "错误",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (!isLoad) {
                    DialogResult = false;
                    AppMessageBox.Show("手柄扳机元素不支持存在空图片，请补全图片后重试。", "错误",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (!isSame) {
                    ElementViewModel.ResizeAllImagesToMaxSize();
                    DialogResult = true;
                    return;
                }
            }
            // With a GIF present only sizes are checked; Yes resizes all images to the first GIF,
            // and the missing-image check is skipped.
            if (isGif) {
                if (!isSame) {
                    var result = AppMessageBox.Show("存在GIF图片且图片尺寸不一致，是否全缩放至GIF尺寸？", "提示", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes) {
                        ElementViewModel.ResizeAllImagesToFirstGIF();
                        DialogResult = true;
                        return;
                    } else if (result == MessageBoxResult.No) {
                        DialogResult = true;
                        return;
                    } else {
                        DialogResult = false;
                        e.Cancel = true;
                        return;
                    }
                }
                DialogResult = true;
                return;
            }
            if (!isMain) {
                DialogResult = true;
                return;
            }
            if (isMain && !isLoad) {
                var result = AppMessageBox.Show("有图片未加载，是否全使用主图替代？", "提示", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes) {
                    ElementViewModel.FillMissingImagesWithMainImage();
                    DialogResult = true;
                    return;
                } else if (result == MessageBoxResult.No) {
                    DialogResult = true;
                    return;
                } else {
                    DialogResult = false;
                    e.Cancel = true;
                    return;
                }
            }
            // Reached only with a main image and IsImagesLoaded true.
            if (!isSame) {
                var result = AppMessageBox.Show("图片尺寸不一致，是否全缩放至最大尺寸？", "提示", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes) {
                    ElementViewModel.ResizeAllImagesToMaxSize();
                    DialogResult = true;
                    return;
                } else if (result == MessageBoxResult.No) {
                    DialogResult = true;
                    return;
                } else {
                    DialogResult = false;
                    e.Cancel = true;
                    return;
                }
            }
            // All checks passed: the close is accepted, detection input stops, and _closeType
            // returns to Discard.
            DialogResult = true;
            if (_inputParser is not null) {
                _inputParser.GetInput -= DetectInputHandler;
            }

            if (DialogResult is null) throw new Exception("无法确定对话框结果状态");

            _closeType = WindowCloseType.Discard;
        }

        /// <summary>
        /// Marks the close as a save so OnClosing runs the image checks, which may cancel it.
        /// </summary>
        protected void SaveConfig(object sender, RoutedEventArgs e) {
            _closeType = WindowCloseType.Save;
            Close();
        }

        protected void CloseWindow(object sender, RoutedEventArgs e) {
            _closeType = WindowCloseType.Discard;
            Close();
        }

        /// <summary>
        /// 打开元素测试开始测试
        /// </summary>
        protected void AlignAndTest(object sender, RoutedEventArgs e) {
            // The test window receives the edited copy, not the caller's original view model.
            if (InputParser is null || ElementViewModel is null) {
                AppMessageBox.Show("InputParser 或 ElementViewModel 未正确初始化。", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var testWindow = new ElementTest(InputParser, ElementViewModel);
            testWindow.ShowDialog();
            testWindow.Dispose();
        }

    }
}
