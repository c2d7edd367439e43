/*
 * Runs the element editing window: mouse handlers on canvas elements, the element list and the
 * empty canvas change the view model's SelectedElementViewModels and each element's PosX/PosY,
 * while the layer, alignment, binding and dialog handlers pass work to the ElementTreeViewModel.
 * Pressing on an element records a grab offset for every selected element and captures the mouse.
 * The move handler starts dragging only after a small threshold, and the release handler decides
 * whether the click toggles selection instead. Pressing on empty canvas starts a rubber-band
 * selection that is rebuilt from scratch on every move. Unsaved changes are found by comparing the
 * JSON of the view model's DTO with a fingerprint taken at construction and after each successful
 * export, and OnClosing uses that comparison to offer saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FancyInput.Models;
using FancyInput.ViewModels;
using FancyInput.Views.Controls;
using FancyInput.Views.Windows;

namespace FancyInput.Views;

public partial class ElementTreeWindow : Window
{
    //拖拽
    private AnimatedImage? draggingImage;
    /// <summary>
    /// Canvas position of the last press on an element; it is the origin for the drag threshold
    /// test and for every grab offset stored in dragOffsetFromElementTopLefts.
    /// </summary>
    private Point mouseDownPos;
    //记录多个选中对象距离容器的偏移量
    private List<Point> dragOffsetFromElementTopLefts = [];
    /// <summary>
    /// Stays false from the press until the pointer has moved past mouseMoveThreshold; if it is
    /// still false at release, the release is handled as a click that may toggle selection.
    /// </summary>
    private bool isDragging;
    //缓存是否是新增的拖拽对象
    private bool _dragNew;

    // 矩形选中状态
    private bool _isRectSelecting;
    /// <summary>
    /// Set when Ctrl is held without Alt at the canvas press: the rectangle adds to the selection
    /// captured in _rectSelectionBase.
    /// </summary>
    private bool _isRectSelectAppend;
    /// <summary>
    /// Set when Ctrl and Alt are both held at the canvas press: the rectangle removes from
    /// _rectSelectionBase; with both flags false, the rectangle replaces the selection.
    /// </summary>
    private bool _isRectSelectSubtract;
    /// <summary>
    /// Fixed corner of the rubber band, in canvas coordinates; the opposite corner follows the
    /// pointer.
    /// </summary>
    private Point _selectionStartPoint;
    /// <summary>
    /// Snapshot of the unlocked selection taken at the press. Each move rebuilds the selection from
    /// this list, so an element the rectangle crosses and then leaves returns to its state at the
    /// press.
    /// </summary>
    private readonly List<ElementViewModel> _rectSelectionBase = [];

    public ElementTreeViewModel ElementTreeViewModel { get; set; }

    /// <summary>
    /// 最近一次成功保存（或加载后）的 <see cref="ElementTreeViewModelDto"/> 的 JSON，用于判断是否有未保存修改。
    /// </summary>
    private string _savedFingerprint = string.Empty;
    
    //拖拽阈值
    private double mouseMoveThreshold = 4;
    
    /// <summary>
    /// The fingerprint is taken only after the view model is assigned, so a freshly opened project
    /// counts as unmodified until a persisted value changes.
    /// </summary>
    public ElementTreeWindow(ElementTreeViewModel elementTreeViewModel)
    {
        InitializeComponent();
        ElementTreeViewModel = elementTreeViewModel;
        DataContext = ElementTreeViewModel;
        _savedFingerprint = ComputePersistenceFingerprint();
    }

    /// <summary>
    /// Serializes the whole DTO each call. Any change to a persisted value therefore gives a
    /// different string, which OnClosing compares ordinally with _savedFingerprint.
    /// </summary>
    private string ComputePersistenceFingerprint()
    {
        var dto = ElementTreeViewModel.ToDto(ElementTreeViewModel);
        return System.Text.Json.JsonSerializer.Serialize(dto);
    }

    /// <summary>
    /// Null until the canvas raises Loaded; Draggable_MouseMove does nothing while it is null.
    /// </summary>
    private Canvas? MainCanvas;

    private void MainCanvas_Loaded(object sender, RoutedEventArgs e) {
        MainCanvas = sender as Canvas;
    }

    /// <summary>
    /// Ends any rubber-band selection: releases the canvas capture only if the canvas holds it,
    /// clears both mode flags and the snapshot, and hides and zero-sizes the rectangle. The current
    /// selection is left as it is.
    /// </summary>
    private void CancelRectSelection(Canvas? canvas = null) {
        var target = canvas ?? MainCanvas;
        if (target is not null && target.IsMouseCaptured) {
            target.ReleaseMouseCapture();
        }

        _isRectSelecting = false;
        _isRectSelectAppend = false;
        _isRectSelectSubtract = false;
        _rectSelectionBase.Clear();
        ElementTreeViewModel.SelectionRectVisibility = Visibility.Collapsed;
        ElementTreeViewModel.SelectionRectWidth = 0;
        ElementTreeViewModel.SelectionRectHeight = 0;
    }

    /// <summary>
    /// 鼠标左键按下（确定目标）
    /// </summary>
    private void Draggable_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        //正确获取到DataContext
        if (sender is not AnimatedImage image ||
            image.DataContext is not ElementViewModel vm) return;

        // A double-click drops any drag or rectangle in progress and opens the edit dialog, except
        // for locked elements, and it never changes the selection.
        if (e.ClickCount == 2) {
            CancelRectSelection();
            draggingImage?.ReleaseMouseCapture();
            draggingImage = null;
            if (!vm.IsLocked) {
                ChangeElement(vm);
            }
            isDragging = false;
            e.Handled = true;
            return;
        }

        // Element presses cancel a stale rubber band first, so Canvas_MouseMove cannot keep
        // rewriting the selection while an element is pressed.
        CancelRectSelection();

        // Locked elements are pruned before offsets are recorded, so a drag never moves a locked
        // element.
        ElementTreeViewModel.RemoveLockedSelectedElements();
        // A press on a locked element resets all drag state and is marked handled, so it neither
        // selects, drags nor starts a canvas selection.
        if (vm.IsLocked) {
            draggingImage?.ReleaseMouseCapture();
            draggingImage = null;
            isDragging = false;
            _dragNew = false;
            e.Handled = true;
            return;
        }

        bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
        bool alt = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);

        var collection = ElementTreeViewModel.SelectedElementViewModels;

        // _dragNew records that this press added the element, so the following release does not
        // immediately toggle it off again. With Ctrl+Alt held, an unselected element is not added,
        // but the existing selection can still be dragged.
        _dragNew = false;
        //未同时按住ctrl和alt，且尚未被选中的新对象才需要特殊处理
        if (!(ctrl && alt) && !collection.Contains(vm)) {
            if (!ctrl) collection.Clear();
            collection.Add(vm);
            _dragNew = true;
        }

        //处理一下多个选中对象自身与拖拽目标的距离
        mouseDownPos = e.GetPosition(MainCanvas);
        // Offsets are stored in the same order as SelectedElementViewModels, and
        // Draggable_MouseMove pairs them by index. The selection must therefore not be reordered
        // or resized while the mouse is held.
        dragOffsetFromElementTopLefts.Clear();
        foreach (var selectedVm in collection) {
            // Example: press at (120, 80) on an element whose visual top-left is (100, 50) stores
            // (20, 30); during the drag that element's visual top-left stays 20, 30 up and left of
            // the pointer.
            var selectedVmOffset = new Point(mouseDownPos.X - selectedVm.VisualPosX, mouseDownPos.Y - selectedVm.VisualPosY);
            dragOffsetFromElementTopLefts.Add(selectedVmOffset);
        }
        draggingImage = image;
        // Capture keeps MouseMove and MouseLeftButtonUp arriving at this image even when the
        // pointer leaves it or moves faster than the element.
        draggingImage.CaptureMouse();
        isDragging = false;
        e.Handled = true;
    }

    /// <summary>
    /// 鼠标左键抬起（确定目标）
    /// </summary>
    private void Draggable_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
        // Capture is released first and for any sender, so a later early return cannot leave the
        // mouse captured.
        draggingImage?.ReleaseMouseCapture();
        draggingImage = null;
        //正确获取到DataContext
        if (sender is not AnimatedImage image ||
            image.DataContext is not ElementViewModel vm) return;

        ElementTreeViewModel.RemoveLockedSelectedElements();
        if (vm.IsLocked) {
            isDragging = false;
            _dragNew = false;
            e.Handled = true;
            return;
        }
        
        //没有触发拖拽含义的操作，对单元素取消框选，单元素反选
        if (!isDragging) {
            // Only a release without dragging reaches this branch. For an element that was already
            // selected before the press: Ctrl+Alt removes it, a plain click removes it, and Ctrl
            // keeps it. The not-contained case occurs when Ctrl+Alt was held at the press, so
            // nothing was added, but released before the button came up.
            bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            bool alt = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);

            var collection = ElementTreeViewModel.SelectedElementViewModels;
            //不是新加的元素对象且可能会取消选中时，进行额外处理
            if (!_dragNew) {
                //同时按住ctrl和alt时，从选中集合中移除
                if (ctrl && alt) {
                    collection.Remove(vm);
                }
                else if (!collection.Contains(vm)) {
                    if (!ctrl) collection.Clear();
                    collection.Add(vm);
                }
                else if(collection.Contains(vm) && !ctrl) {
                    collection.Remove(vm);
                }
            }
        }

        isDragging = false;
        _dragNew = false;
        e.Handled = true;
    }
    
    /// <summary>
    /// 鼠标移动（确定目标）
    /// </summary>
    private void Draggable_MouseMove(object sender, MouseEventArgs e) {
        // Positions are computed in canvas coordinates, so nothing can move until the canvas has
        // loaded.
        if (MainCanvas == null)
            return;
        
        //没有按下拖拽目标时不处理
         if (draggingImage == null) return;
        
          //鼠标现在的位置
          var currentPosition = e.GetPosition(MainCanvas);
          // With a threshold of 4, moving from (100, 100) to (103, 103) does not start a drag;
          // reaching (104, 100) does. After that, every move repositions the selection.
          if (!isDragging) {
              //未超过拖拽阈值时返回
              if (Math.Abs(currentPosition.X - mouseDownPos.X) >= mouseMoveThreshold || 
                 Math.Abs(currentPosition.Y - mouseDownPos.Y) >= mouseMoveThreshold) {
                  isDragging = true;
              }
              else return;
          }

          // The selection and dragOffsetFromElementTopLefts are indexed together, which relies on
          // their counts matching since the press.
          for(int i=0;i<ElementTreeViewModel.SelectedElementViewModels.Count;i++) {
              var vm = ElementTreeViewModel.SelectedElementViewModels[i];
              var dragOffsetFromElementTopLeft = dragOffsetFromElementTopLefts[i];
              var newElementTopLeft = new Point(currentPosition.X - dragOffsetFromElementTopLeft.X, currentPosition.Y - dragOffsetFromElementTopLeft.Y);
              // The new visual top-left is turned back into a stored position by subtracting the
              // element's offset, since PosX/PosY exclude OffsetX/OffsetY.
              var actualPosition = new Point(newElementTopLeft.X - vm.OffsetX, newElementTopLeft.Y - vm.OffsetY);
              // Example: canvas width 800 and a visual width of 100 (MappingW times Scale) give a
              // maximum of 700, so a computed X of -20 becomes 0 and 750 becomes 700; a canvas
              // narrower than the element gives a maximum of 0.
              var canvasMaxX = Math.Max(0, MainCanvas.ActualWidth - GetVisualWidth(vm));
              var canvasMaxY = Math.Max(0, MainCanvas.ActualHeight - GetVisualHeight(vm));
              vm.PosX = (int)Math.Round(Math.Max(0, Math.Min(actualPosition.X, canvasMaxX)));
              vm.PosY = (int)Math.Round(Math.Max(0, Math.Min(actualPosition.Y, canvasMaxY)));
          }
    }

    /// <summary>
    /// 主选择框
    /// </summary>
    private void ChangeSelect(object sender, MouseButtonEventArgs e) {
        // Click handler for a row of the element list. Unlike the canvas handlers, it applies the
        // selection change on the press and does not skip locked elements.
        if (sender is Border border && border.DataContext is ElementViewModel vm) {

            // A double-click opens the edit dialog immediately and leaves the selection untouched.
            if (e.ClickCount == 2) {
                CancelRectSelection();
                ChangeElement(vm);
                e.Handled = true;
                return;
            }

            //左ctrl或右ctrl判断
            bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            bool alt = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);

            var collection = ElementTreeViewModel.SelectedElementViewModels;
            // Rules: with an empty selection, a click adds the element unless Ctrl+Alt is held.
            // For an unselected element, Ctrl adds, a plain click replaces, and Ctrl+Alt does
            // nothing. For a selected element, Ctrl+Alt or a plain click removes it and Ctrl alone
            // keeps it.
            if(collection.Count == 0) {
                if(!(ctrl && alt)) collection.Add(vm);
            }
            else {
                if(!collection.Contains(vm)) {
                    //同时按住ctrl和alt时不追加选中
                    if(!(ctrl && alt))
                    {
                        if (!ctrl) collection.Clear();
                        collection.Add(vm);
                    }
                }
                else {
                    if (ctrl && alt) {
                        collection.Remove(vm);
                    }
                    else if(!ctrl) {
                        collection.Remove(vm);
                    }
                }
            }

            e.Handled = true;
        }
    }

    /// <summary>
    /// 用方向键维度不同地移动选中对象
    /// </summary>
    private void MoveSelectedElement(object sender, KeyEventArgs e) {
        // 使用PreviewKeyDown获取方向键，普通事件无法获取
        if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Left || e.Key == Key.Right) {
            // Handled in PreviewKeyDown because, as noted above, arrow keys do not reach the
            // bubbling KeyDown here; an empty selection leaves the key unhandled.
            var collection = ElementTreeViewModel.SelectedElementViewModels;
            if (collection.Count == 0) return;

            bool shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            // Shift makes each press move 10 units instead of 1, applied to every selected
            // element.
            int move = shift ? 10 : 1;

            switch (e.Key) {
                case Key.Up:
                    foreach (var vm in collection) {
                        vm.PosY = Math.Max(0, vm.PosY - move);
                    }
                    break;
                case Key.Down:
                    foreach (var vm in collection) {
                        // The lower bound uses the scaled height. Example: ActualHeight 600,
                        // MappingH 50 and Scale 2 give a limit of 500, so PosY 495 plus 10 becomes
                        // 500; the int cast truncates fractional limits.
                        vm.PosY = (int)Math.Min(vm.PosY + move, MainCanvas.ActualHeight - vm.MappingH * vm.Scale);
                    }
                    break;
                case Key.Left:
                    foreach (var vm in collection) {
                        vm.PosX = Math.Max(0, vm.PosX - move);
                    }
                    break;
                case Key.Right:
                    foreach (var vm in collection) {
                        vm.PosX = (int)Math.Min(vm.PosX + move, MainCanvas.ActualWidth - vm.MappingW * vm.Scale);
                    }
                    break;
            }

            e.Handled = true;
        }
    }

    /// <summary>
    /// 图层提升一层
    /// </summary>
    private void UpMove(object sender, RoutedEventArgs e) {
        // The same handler serves a list button and a context menu item. Both read the element's
        // Idx and pass it to the view model, which performs the reorder.
        if (sender is Button button && button.DataContext is ElementViewModel vm) {
            ElementTreeViewModel.UpMoveAt(vm.Idx);
        }
        if(sender is MenuItem menuItem && menuItem.DataContext is ElementViewModel vm2)
        {
            ElementTreeViewModel.UpMoveAt(vm2.Idx);
        }
    }

    /// <summary>
    /// 图层降低一层
    /// </summary>
    private void DownMove(object sender, RoutedEventArgs e) {
        if (sender is Button button && button.DataContext is ElementViewModel vm) {
            ElementTreeViewModel.DownMoveAt(vm.Idx);
        }
        if(sender is MenuItem menuItem && menuItem.DataContext is ElementViewModel vm2)
        {
            ElementTreeViewModel.DownMoveAt(vm2.Idx);
        }
    }

    /// <summary>
    /// 置于底层
    /// </summary>
    private void BottomMove(object sender, RoutedEventArgs e) {
        // Only the context menu offers sending to the bottom, so only MenuItem senders are
        // handled.
        if (sender is MenuItem menuItem && menuItem.DataContext is ElementViewModel vm) {
            ElementTreeViewModel.BottomMoveAt(vm.Idx);
        }
    }
    
    /// <summary>
    /// 置于顶层
    /// </summary>
    private void TopMove(object sender, RoutedEventArgs e) {
        if (sender is MenuItem menuItem && menuItem.DataContext is ElementViewModel vm) {
            ElementTreeViewModel.TopMoveAt(vm.Idx);
        }
    }

    /// <summary>
    /// 删除这个项
    /// </summary>
    private void RemoveItem(object sender, RoutedEventArgs e) {
        // Deletion goes through the view model by Idx, for both the list button and the context
        // menu.
        if (sender is Button button && button.DataContext is ElementViewModel vm) {
            ElementTreeViewModel.RemoveAt(vm.Idx);
        }
        if(sender is MenuItem menuItem && menuItem.DataContext is ElementViewModel vm2)
        {
            ElementTreeViewModel.RemoveAt(vm2.Idx);
        }
    }

    /// <summary>
    /// Opens the type-specific modal editor on vm and returns true only when the dialog was
    /// confirmed. Unknown element types throw instead of opening anything.
    /// </summary>
    private bool ChangeElement(ElementViewModel vm) 
    {
        Views.Elements.ElementBase? dialog = null;
        
        switch (vm.ElementType)
        {
            case Models.ElementType.KeyboardButton:
                dialog = new Elements.KeyBoardButton(vm);
                break;
            case Models.ElementType.GamepadButton:
                dialog = new Elements.GamepadButton(vm);
                break;
            case Models.ElementType.MouseButton:
                dialog = new Elements.MouseButton(vm);
                break;
            case Models.ElementType.MouseWheel:
                dialog = new Elements.MouseWheel(vm);
                break;
            case Models.ElementType.GamepadTrigger:
                dialog = new Elements.GamepadTrigger(vm);
                break;
            case Models.ElementType.DPad:
                dialog = new Elements.GamepadDpad(vm);
                break;
            case Models.ElementType.Texture:
                dialog = new Elements.Texture(vm);
                break;
            case Models.ElementType.AnalogStick:
                dialog = new Elements.AnalogStick(vm);
                break;
            case Models.ElementType.MouseMovement:
                dialog = new Elements.MouseMovement(vm);
                break;
            case Models.ElementType.GamepadPlayerId:
                dialog = new Elements.GamepadPlayerId(vm);
                break;
            default:
                throw new ArgumentOutOfRangeException($"不支持的元素类型:{vm.ElementType}");
        }

        if (dialog == null) 
            return false;
        
        // The parser is lent to the dialog only for its lifetime and cleared afterwards, whether
        // or not the dialog was confirmed.
        dialog.InputParser = ElementTreeViewModel.InputParser;
        dialog.Owner = this;

        // The dialog edits its own ElementViewModel. On confirmation its values are copied into vm
        // and the dialog's copy is disposed, so a cancelled dialog leaves vm unchanged.
        var result = dialog.ShowDialog() == true;
        if (result)
        {
            var dialogElementViewModel = dialog.ElementViewModel;
            //将对话框中的修改拷贝回原元素对象
            vm.CopyFrom(dialogElementViewModel);
            dialogElementViewModel.Dispose();
        }
        dialog.InputParser = null;

        //保险起见刷新字典
        if(ElementTreeViewModel.InputHandler != null) {
            // Responders and dictionaries are rebuilt after every dialog, confirmed or cancelled.
            ElementTreeViewModel.InputHandler.ResetRespondersAndDictionaries();
        }

        return result;
    }

    private void AddElement(object sender, RoutedEventArgs e) {
        if(sender is not MenuItem menuItem){ return; }
        // A menu item whose Tag is not an ElementType falls back to the enum value 0.
        ElementType vmType = menuItem.Tag is ElementType type ? type : 0;
        
        ElementViewModel vm = new ElementViewModel();
        vm.ElementType = vmType;
        var result = ChangeElement(vm);
        // The new element joins the tree only if its dialog was confirmed; a cancelled dialog
        // discards it.
        if(!result) return;

        ElementTreeViewModel.AddElement(vm);
    }
    
    /// <summary>
    /// 保存文件
    /// </summary>
    private void SaveFile(object sender, RoutedEventArgs e)
    {
        try {
            if(sender is not MenuItem menuItem){ return; }
            ExportType exportType = menuItem.Tag is ExportType type ? type : 0;
            ElementTreeViewModel.Export(exportType);
            // The fingerprint is refreshed only after Export returns without throwing. A failed
            // export therefore leaves the window counting as unsaved, and closing will still
            // prompt.
            _savedFingerprint = ComputePersistenceFingerprint();
        }
        catch (Exception ex) {
            AppMessageBox.Show($"保存文件失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Yes saves as a project file and lets the window close; if saving throws, the close is
    /// cancelled so the changes stay open. No closes without saving, and Cancel keeps the window
    /// open.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e) {
        var current = ComputePersistenceFingerprint();
        if (!string.Equals(_savedFingerprint, current, StringComparison.Ordinal)) {
            var res = AppMessageBox.Show(
                "当前配置未保存，是否要保存？",
                "提示",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);
            if (res == MessageBoxResult.Yes) {
                try {
                    ElementTreeViewModel.Export(ExportType.ProjectFile);
                    _savedFingerprint = ComputePersistenceFingerprint();
                }
                catch (Exception ex) {
                    AppMessageBox.Show($"保存文件失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    e.Cancel = true;
                }
            }
            else if (res == MessageBoxResult.Cancel) {
                e.Cancel = true;
            }
        }
    }

    /// <summary>
    /// 图片加载完成
    /// </summary>
    private void AnimatedImage_Loaded(object sender, RoutedEventArgs e) {
        if (sender is not AnimatedImage image) 
            return;

        if (image.DataContext is ElementViewModel vm) {
            // Gives the element's view model a reference to the control that draws it.
            vm.AnimatedImageControl = image;
        }
    }
    
    /// <summary>
    /// 图片更新
    /// </summary>
    private void AnimatedImage_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
        if (sender is not AnimatedImage image) 
            return;

        if (image.DataContext is ElementViewModel vm) {
            // Repeats the link when the image is bound to a different element, since Loaded does
            // not fire again for a reused control.
            vm.AnimatedImageControl = image;
        }
    }

    /// <summary>
    /// Visual size is the mapped size times the element's Scale; the alignment, distribution and
    /// hit-test code measures elements with it.
    /// </summary>
    private static double GetVisualWidth(ElementViewModel vm) {
        return vm.MappingW * vm.Scale;
    }

    private static double GetVisualHeight(ElementViewModel vm) {
        return vm.MappingH * vm.Scale;
    }

    /// <summary>
    /// Rounds, then clamps to 0. Math.Round rounds halves to even, so 12.5 gives 12 and 13.5 gives
    /// 14, while -3.6 gives -4 and then 0.
    /// </summary>
    private static int RoundToPos(double value) {
        return (int)Math.Max(0, Math.Round(value));
    }

    /// <summary>
    /// Needs at least two selected elements. The anchor is the bounding box of their visual
    /// rectangles, and every element, including those on the edge, is repositioned against it.
    /// </summary>
    private void AlignSelectedElements(Action<AnchorRect, ElementViewModel> alignAction) {
        var collection = ElementTreeViewModel.SelectedElementViewModels;
        if (collection.Count < 2) return;

        double left = collection.Min(vm => vm.VisualPosX);
        double top = collection.Min(vm => vm.VisualPosY);
        double right = collection.Max(vm => vm.VisualPosX + GetVisualWidth(vm));
        double bottom = collection.Max(vm => vm.VisualPosY + GetVisualHeight(vm));

        // Example: A at (10, 20) sized 30x10 and B at (50, 5) sized 20x40 give left 10, top 5,
        // right 70 and bottom 45, so AlignTop sets both visual tops to 5.
        AnchorRect anchor = new AnchorRect(left, top, right, bottom);
        for (int i = 0; i < collection.Count; i++) {
            alignAction(anchor, collection[i]);
        }
    }

    private void AlignTop(object sender, RoutedEventArgs e) {
        AlignSelectedElements((anchor, current) =>
            // 顶部对齐 = 锚点矩形的顶边 Y，转成当前元素绝对位置
            current.PosY = RoundToPos(anchor.VisualPosY - current.OffsetY));
    }

    private void AlignCenterV(object sender, RoutedEventArgs e) {
        AlignSelectedElements((anchor, current) => {
            // The element's centre is placed on the anchor's centre by moving its top edge up by
            // half its own scaled height.
            double targetVisualCenterY = anchor.CenterY - GetVisualHeight(current) / 2d;
            current.PosY = RoundToPos(targetVisualCenterY - current.OffsetY);
        });
    }

    private void AlignBottom(object sender, RoutedEventArgs e) {
        AlignSelectedElements((anchor, current) => {
            // Subtracting the element's scaled height puts its bottom edge on the anchor's bottom
            // edge.
            double targetVisualBottom = anchor.Bottom - GetVisualHeight(current);
            current.PosY = RoundToPos(targetVisualBottom - current.OffsetY);
        });
    }

    private void AlignLeft(object sender, RoutedEventArgs e) {
        AlignSelectedElements((anchor, current) =>
            // 左对齐 = 锚点矩形的左边 X，转成当前元素绝对位置
            current.PosX = RoundToPos(anchor.VisualPosX - current.OffsetX));
    }

    private void AlignCenterH(object sender, RoutedEventArgs e) {
        AlignSelectedElements((anchor, current) => {
            double targetVisualCenterX = anchor.CenterX - GetVisualWidth(current) / 2d;
            current.PosX = RoundToPos(targetVisualCenterX - current.OffsetX);
        });
    }

    private void AlignRight(object sender, RoutedEventArgs e) {
        AlignSelectedElements((anchor, current) => {
            // Subtracting the element's scaled width puts its right edge on the anchor's right
            // edge.
            double targetVisualRight = anchor.Right - GetVisualWidth(current);
            current.PosX = RoundToPos(targetVisualRight - current.OffsetX);
        });
    }
    
    private void AlignVDistribute(object sender, RoutedEventArgs e) {
        var collection = ElementTreeViewModel.SelectedElementViewModels;
        // Needs at least three elements. The first and last in visual order stay put, and the ones
        // between keep their order with equal gaps.
        if (collection.Count < 3) return;

        var ordered = collection.OrderBy(vm => vm.VisualPosY).ToList();
        double firstTop = ordered[0].VisualPosY;
        double lastBottom = ordered[^1].VisualPosY + GetVisualHeight(ordered[^1]);
        double occupiedHeight = ordered.Sum(GetVisualHeight);
        // Example: tops 0, 30 and 100 with heights 10, 10 and 20 give a span of 120 and occupied
        // 40, so the spacing is 40. Overlapping elements give a negative spacing.
        double spacing = (lastBottom - firstTop - occupiedHeight) / (ordered.Count - 1);

        // Continuing the example, the middle element's visual top becomes 0 + 10 + 40 = 50,
        // leaving 40 above it and 40 below it before 100.
        double cursorTop = firstTop + GetVisualHeight(ordered[0]) + spacing;
        for (int i = 1; i < ordered.Count - 1; i++) {
            var vm = ordered[i];
            vm.PosY = RoundToPos(cursorTop - vm.OffsetY);
            cursorTop += GetVisualHeight(vm) + spacing;
        }
    }

    private void AlignHDistribute(object sender, RoutedEventArgs e) {
        var collection = ElementTreeViewModel.SelectedElementViewModels;
        if (collection.Count < 3) return;

        var ordered = collection.OrderBy(vm => vm.VisualPosX).ToList();
        double firstLeft = ordered[0].VisualPosX;
        double lastRight = ordered[^1].VisualPosX + GetVisualWidth(ordered[^1]);
        double occupiedWidth = ordered.Sum(GetVisualWidth);
        double spacing = (lastRight - firstLeft - occupiedWidth) / (ordered.Count - 1);

        // Same walk as the vertical case along X: each middle element starts one spacing after the
        // previous element's right edge.
        double cursorLeft = firstLeft + GetVisualWidth(ordered[0]) + spacing;
        for (int i = 1; i < ordered.Count - 1; i++) {
            var vm = ordered[i];
            vm.PosX = RoundToPos(cursorLeft - vm.OffsetX);
            cursorLeft += GetVisualWidth(vm) + spacing;
        }
    }
    
    /// <summary>
    /// 按下Canvas时，不管取消多选还是开始框选，被隐式操作时，都应该强制开启框选
    /// </summary>
    private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        if (sender is not Canvas canvas) {
            return;
        }

        // Passing the canvas releases any capture it still holds before the new rubber band takes
        // it.
        CancelRectSelection(canvas);

        ElementTreeViewModel.RemoveLockedSelectedElements();
        _isRectSelecting = true;
        bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
        bool alt = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);
        // Ctrl alone means append and Ctrl+Alt means subtract. Alt alone counts as a plain
        // selection, which clears the current selection.
        _isRectSelectAppend = ctrl && !alt;
        _isRectSelectSubtract = ctrl && alt;

        _selectionStartPoint = e.GetPosition(canvas);
        _rectSelectionBase.Clear();
        if (_isRectSelectAppend || _isRectSelectSubtract) {
            // Locked elements are left out of the snapshot, so they are never reselected by an
            // append or subtract.
            _rectSelectionBase.AddRange(ElementTreeViewModel.SelectedElementViewModels.Where(vm => !vm.IsLocked));
        }
        else {
            ElementTreeViewModel.SelectedElementViewModels.Clear();
        }

        ElementTreeViewModel.SelectionRectLeft = _selectionStartPoint.X;
        ElementTreeViewModel.SelectionRectTop = _selectionStartPoint.Y;
        ElementTreeViewModel.SelectionRectWidth = 0;
        ElementTreeViewModel.SelectionRectHeight = 0;
        ElementTreeViewModel.SelectionRectVisibility = Visibility.Visible;
        // Capturing the canvas keeps MouseMove and MouseLeftButtonUp arriving while the rectangle
        // is dragged outside it.
        canvas.CaptureMouse();
        e.Handled = true;
    }

    private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
        var canvas = sender as Canvas;

        // The selection built by the last move is kept; this only stops the rubber band and hides
        // the rectangle.
        CancelRectSelection(canvas);

        e.Handled = true;
    }

    /// <summary>
    /// 追加选中时会记录按下时已选元素，并在拖拽过程中并入相交元素。
    /// </summary>
    private void Canvas_MouseMove(object sender, MouseEventArgs e) {
        if (!_isRectSelecting) {
            return;
        }
        if (sender is not Canvas canvas) {
            return;
        }

        // The rectangle is normalized so its width and height are never negative. Example: start
        // (100, 100) and pointer (40, 160) give left 40, top 100, width 60, height 60.
        var current = e.GetPosition(canvas);
        double left = Math.Min(_selectionStartPoint.X, current.X);
        double top = Math.Min(_selectionStartPoint.Y, current.Y);
        double width = Math.Abs(current.X - _selectionStartPoint.X);
        double height = Math.Abs(current.Y - _selectionStartPoint.Y);

        ElementTreeViewModel.SelectionRectLeft = left;
        ElementTreeViewModel.SelectionRectTop = top;
        ElementTreeViewModel.SelectionRectWidth = width;
        ElementTreeViewModel.SelectionRectHeight = height;

        Rect selectionRect = new Rect(left, top, width, height);
        var selected = ElementTreeViewModel.SelectedElementViewModels;
        // The selection is rebuilt from scratch on every move, so shrinking the rectangle
        // deselects elements it no longer touches.
        selected.Clear();
        if (_isRectSelectAppend) {
            foreach (var baseVm in _rectSelectionBase) {
                if (!baseVm.IsLocked && !selected.Contains(baseVm)) {
                    selected.Add(baseVm);
                }
            }
        }
        else if (_isRectSelectSubtract) {
            // Subtract keeps only the snapshot elements the rectangle does not touch and returns,
            // so it never adds new elements.
            foreach (var baseVm in _rectSelectionBase) {
                if (baseVm.IsLocked) {
                    continue;
                }
                var rect = new Rect(baseVm.VisualPosX, baseVm.VisualPosY, GetVisualWidth(baseVm), GetVisualHeight(baseVm));
                if (!selectionRect.IntersectsWith(rect)) {
                    selected.Add(baseVm);
                }
            }
            return;
        }

        // Reached in plain mode (empty start) and append mode (snapshot already restored): every
        // unlocked element touching the rectangle is added once.
        foreach (var vm in ElementTreeViewModel.ElementViewModels) {
            if (vm.IsLocked) {
                continue;
            }

            var rect = new Rect(vm.VisualPosX, vm.VisualPosY, GetVisualWidth(vm), GetVisualHeight(vm));
            // Rect.IntersectsWith counts shared edges, so a zero-size rectangle at the press point
            // already selects an element under it.
            if (selectionRect.IntersectsWith(rect) && !selected.Contains(vm)) {
                selected.Add(vm);
            }
        }
    }

    private void ConfirmTextInput(object sender, KeyEventArgs e) {
        if (e.Key == Key.Enter) {
            if (sender is TextBox textBox) {
                // Enter pushes the text to the source immediately instead of waiting for focus
                // loss, then drops keyboard focus.
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                Keyboard.ClearFocus();
            }
        }
    }
    
    private void ChangeBindDouble(object sender, MouseWheelEventArgs e) {
        if (sender is TextBox textBox) {
            var expression = textBox.GetBindingExpression(TextBox.TextProperty);
            if (expression != null) {
                // Only bindings on an element or on the tree view model are stepped; any other
                // binding still swallows the wheel.
                if (expression.DataItem is ElementViewModel || expression.DataItem is ElementTreeViewModel) {
                    
                    double value = 0;
                    if (double.TryParse(textBox.Text, out value)) {
                        bool shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                        double move = shift ? 10 : 1;
                        if (e.Delta > 0) value += move;
                        else value -= move;
                        
                        // Example: "12.5" with a downward wheel becomes 11.5 and is written back
                        // with two decimals before the source is updated. Text that does not parse
                        // is left unchanged.
                        textBox.Text = value.ToString("F2");
                        expression.UpdateSource();
                    }
                }
                // Marking the wheel handled keeps it from also scrolling an enclosing scroll view.
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// 切换可见状态
    /// </summary>
    private void ChangeVisibleState(object sender, MouseButtonEventArgs e) {
        if(sender is not IconButton button) {
            return;
        }

        if(button.DataContext is ElementViewModel vm) {
            // Toggles visibility only; the selection is left as it is.
            vm.IsVisible = !vm.IsVisible;
        }

        e.Handled = true;
    }

    private void ChangeLockState(object sender, MouseButtonEventArgs e) {
        if(sender is not IconButton button) {
            return;
        }

        if (button.DataContext is ElementViewModel vm) {
            vm.IsLocked = !vm.IsLocked;
            if (vm.IsLocked) {
                // Locking immediately drops the element from the selection, so group moves and
                // alignment no longer touch it.
                ElementTreeViewModel.RemoveLockedSelectedElements();
            }
        }

        e.Handled = true;
    }
    
    private void Help(object sender, RoutedEventArgs e) {
        var dialog = new ElementTreeHelpWindow();
        dialog.Owner = this;
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        dialog.ShowDialog();
    }

    private void ChangeBackground(object sender, MouseButtonEventArgs e) {
        RgbInputDialog rgbInputDialog = new RgbInputDialog(ElementTreeViewModel.ImageBackGroundColor);
        rgbInputDialog.Owner = this;
        rgbInputDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        rgbInputDialog.ShowDialog();

        // The colour is applied only when the dialog was confirmed.
        if (rgbInputDialog.DialogResult == true) {
            ElementTreeViewModel.ImageBackGroundColor = rgbInputDialog.SelectedColor;
        }
    }

    private void ChangeScale(object sender, MouseWheelEventArgs e) {
        if (sender is not TextBox textBox) {
            return;
        }

        if (textBox.DataContext is not ElementViewModel vm) { 
            return;
        }

        // Scale is stepped on a base-10 logarithmic value, so each wheel notch changes the scale
        // by the same factor whatever its current size.
        var lgValue = vm.LogScale;

        bool shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
        double move = shift ? 0.1 : 0.01;
        if (e.Delta > 0) {
            //按下Shift键时，滚轮每次增加0.1，否则增加0.01
            lgValue += move;
        }
        else {
            //按下Shift键时，滚轮每次减少0.1，否则减少0.01
            lgValue -= move;
        }
        //限制范围在-1到1之间,对应0.1到10倍
        lgValue = Math.Max(-1, Math.Min(1, lgValue));
        vm.LogScale = lgValue;
        e.Handled = true;
    }
    
    private void MainCanvas_PreviewMouseWheel(object sender, MouseWheelEventArgs e) {
        //10为底数，以0.1为倍率进行索引，对应0.1倍到10倍
        var lgValue = Math.Log(ElementTreeViewModel.CanvasScale, 10);
        
        bool shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
        double move = shift ? 0.1 : 0.01;
        if (e.Delta > 0) {
            //按下Shift键时，滚轮每次增加0.1，否则增加0.01
            lgValue += move;
        }
        else {
            //按下Shift键时，滚轮每次减少0.1，否则减少0.01
            lgValue -= move;
        }
        //限制范围在-1到1之间,对应0.1到10倍
        lgValue = Math.Max(-1, Math.Min(1, lgValue));
        // Example: a scale of 1 has log 0; one Shift notch up gives 0.1 and a scale of about
        // 1.259, and one plain notch gives 0.01, about 1.023.
        ElementTreeViewModel.CanvasScale = Math.Pow(10, lgValue);
        e.Handled = true;
    }

    private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        if (sender is not ComboBox comboBox) {
            return;
        }

        // Undoes a rejected pick: clears the owner's anchor if there is one and returns the combo
        // box to no selection.
        void SafeResetBinding(ElementViewModel? owner) {
            // 延后重置，避免在同一次 SelectionChanged 链路中再次写入 ObservableCollection 可能导致重载。
            _ = comboBox.Dispatcher.BeginInvoke(new Action(() => {
                // The Send-priority post runs first: it clears the selection, writes null to the
                // bound source, and refreshes the target from the source.
                if (owner != null) {
                    owner.OffsetAnchorViewModel = null;
                }
                comboBox.SetCurrentValue(ComboBox.SelectedItemProperty, null);
                comboBox.SelectedIndex = -1;
                comboBox.Text = string.Empty;
                comboBox.GetBindingExpression(ComboBox.SelectedItemProperty)?.UpdateSource();
                comboBox.GetBindingExpression(ComboBox.SelectedItemProperty)?.UpdateTarget();
            }), DispatcherPriority.Send);

            // The Background-priority post runs after higher-priority work queued by the selection
            // change, clearing the box again in case that work restored a value.
            _ = comboBox.Dispatcher.BeginInvoke(new Action(() => {
                comboBox.SetCurrentValue(ComboBox.SelectedItemProperty, null);
                comboBox.SelectedIndex = -1;
                comboBox.Text = string.Empty;
            }), DispatcherPriority.Background);
        }
        
        // Changes that only remove an item, such as setting SelectedItem to null, return here, so
        // clearing the box never triggers validation.
        ElementViewModel? bindTarget = e.AddedItems.Count > 0 ? e.AddedItems[0] as ElementViewModel : null;
        if (bindTarget == null) {
            return;
        }

        if (comboBox.DataContext is ElementViewModel ownerVm) {
            if (ReferenceEquals(bindTarget, ownerVm)) {
                SafeResetBinding(ownerVm);
                AppMessageBox.Show("无法绑定元素自身。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A depth of -1 from GetOffsetAnchorChainDepth is treated as a cycle. In the
            // per-element case this handler only rejects bad picks and assigns nothing.
            if (ownerVm.GetOffsetAnchorChainDepth(bindTarget) == -1) {
                SafeResetBinding(ownerVm);
                AppMessageBox.Show("无法绑定会形成循环依赖的元素。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else if (comboBox.DataContext is ElementTreeViewModel treeVm) {
            if (treeVm.SelectedElementViewModels.Contains(bindTarget)) {
                SafeResetBinding(null);
                AppMessageBox.Show("无法绑定元素自身。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // In the tree case, the check covers binding every selected element at once before any
            // anchor is assigned.
            if (treeVm.HasCircleChainIfSelectedBind(bindTarget)) {
                SafeResetBinding(null);
                AppMessageBox.Show("无法绑定会形成循环依赖的元素。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Every selected element gets the same anchor only after both checks have passed.
            foreach (var elementVm in treeVm.SelectedElementViewModels) {
                elementVm.OffsetAnchorViewModel = bindTarget;
            }
        }
    }

    private void ClearMoveBind(object sender, RoutedEventArgs e) {
        if (sender is not Button button) {
            return;
        }

        if (button.DataContext is not ElementViewModel vm) {
            return;
        }

        // Clears the anchor of the single element the button belongs to.
        vm.OffsetAnchorViewModel = null;
    }

    private void ClearSelectedMoveBind(object sender, RoutedEventArgs e) {
        if (sender is not Button) {
            return;
        }

        foreach (var vm in ElementTreeViewModel.SelectedElementViewModels) {
            vm.OffsetAnchorViewModel = null;
        }

        // Clearing the box raises a selection change with no added item, which returns early in
        // ComboBox_SelectionChanged.
        BindComboBox.SelectedItem = null;
    }
    
    private void EditElement(object sender, RoutedEventArgs e) {
        // Edits the view model's single SelectedElementViewModel and does nothing when it is null.
        var vm = ElementTreeViewModel.SelectedElementViewModel;
        if (vm == null) {
            return;
        }
        ChangeElement(vm);
    }
    
    private void AlignSegments(object sender, RoutedEventArgs e) {
        var vm = ElementTreeViewModel.SelectedElementViewModel;
        // Both the parser and an element are required before the test dialog can be opened.
        if (ElementTreeViewModel.InputParser == null || vm == null) {
            AppMessageBox.Show("InputParser 或 ElementViewModel 未正确初始化。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The dialog is shown modally and disposed as soon as it closes. Saving rewrites the
        // images, so the responders are rebuilt afterwards, as ChangeElement does.
        var dialog = new Elements.ElementTest(ElementTreeViewModel.InputParser, vm);
        dialog.ShowDialog();
        dialog.Dispose();
        ElementTreeViewModel.InputHandler.ResetRespondersAndDictionaries();
    }
    
    private void Window_Loaded(object sender, RoutedEventArgs e) {
        // The raw input hook is attached once the window is loaded and detached in Window_Closed.
        WindowHelper.TryAddRawInputHook(this);
    }

    private void Window_Closed(object sender, EventArgs e) {
        WindowHelper.TryRemoveRawInputHook(this);
        // Closed follows OnClosing, so any save triggered by the close prompt has finished before
        // the view model is disposed.
        ElementTreeViewModel.Dispose();
    }
}
