/*
 * Edits a working copy of one display element and writes the copy back to the source element only
 * when a save is confirmed. Mouse and keyboard handlers keep `SelectedSegmentViewModels` up to
 * date, move and scale segments, and drive an erase preview through the view model. Rectangle
 * selection, dragging and erasing each keep their own state, and they share mouse capture.
 * Property and collection change events set the unsaved flag. On close, `OnClosing` either acts on
 * the Save or Discard button or asks the user what to do, and the `Closed` event then runs
 * `Dispose` to detach every handler.
 */
using FancyInput.Models;
using FancyInput.ViewModels;
using FancyInput.Views.Controls;
using FancyInput.Views.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace FancyInput.Views.Elements
{
    public partial class ElementTest : Window
    {
        /// <summary>
        /// Fallback collection so `SelectedSegmentViewModels` never yields null, even when
        /// `ElementViewModel` is null.
        /// </summary>
        private readonly ObservableCollection<ElementSegmentViewModel> _emptySelectedSegmentViewModels = new();

        /// <summary>
        /// Only these three segment properties mark the window unsaved through
        /// `Segment_PropertyChanged`. Changes to any other segment property do not set the flag by
        /// that route.
        /// </summary>
        private static readonly HashSet<string> DirtySegmentPropertyNames = new(StringComparer.Ordinal)
        {
            nameof(ElementSegmentViewModel.LocalScale),
            nameof(ElementSegmentViewModel.OffsetX),
            nameof(ElementSegmentViewModel.OffsetY),
        };

        /// <summary>
        /// The element passed in by the caller. It is written only in `CommitChangesToSource`, so a
        /// discarded session leaves it unchanged.
        /// </summary>
        private readonly ElementViewModel _sourceElementViewModel;
        /// <summary>
        /// One grab offset per selected segment, stored in the same order as
        /// `SelectedSegmentViewModels` was in when the mouse went down. `Draggable_MouseMove` pairs
        /// the two lists by index.
        /// </summary>
        private readonly List<Point> _dragOffsetFromElementTopLefts = [];

        /// <summary>
        /// Set only by the Save and Close buttons. `OnClosing` reads it only when
        /// `_closeTypeSpecified` is true, and otherwise falls back to the unsaved-changes prompt.
        /// </summary>
        private WindowCloseType _closeType = WindowCloseType.Discard;
        private bool _closeTypeSpecified;
        private bool _isDisposed;
        /// <summary>
        /// Starts true, so closing an untouched window needs no prompt. `MarkUnsaved` clears it and
        /// a successful commit sets it again.
        /// </summary>
        private bool _isSaved = true;

        public InputParser InputParser { get; set; }

        public ElementViewModel ElementViewModel { get; set; }

        public InputHandler InputHandler { get; set; }

        /// <summary>
        /// Assigned in `MainCanvas_Loaded`. Until then it is null, and the drag handlers return
        /// early.
        /// </summary>
        private Canvas MainCanvas;

        private UIElement _draggingElement;
        private Point mouseDownPos;
        private bool isDragging = false;
        private bool _dragNew = false;

        private readonly List<ElementSegmentViewModel> _rectSelectionBase = new();
        /// <summary>
        /// Pointer travel, in canvas units, that must be reached on either axis before a press on a
        /// segment counts as a drag rather than a click.
        /// </summary>
        private readonly double mouseMoveThreshold = 4;

        private bool _isRectSelecting;
        private bool _isRectSelectAppend;
        private bool _isRectSelectSubtract;
        private Point _selectionStartPoint;

        private bool _isErasingPreview;
        private ElementSegmentViewModel _eraseTargetSegment;

        /// <summary>
        /// All editing happens on `elementViewModel.Copy()`, so the input handler, bindings and
        /// dirty tracking never touch the caller's instance.
        /// </summary>
        public ElementTest(InputParser inputParser, ElementViewModel elementViewModel)
        {
            InitializeComponent();

            _sourceElementViewModel = elementViewModel;
            InputParser = inputParser;
            ElementViewModel = elementViewModel.Copy();
            InputHandler = new InputHandler(ElementViewModel);

            DataContext = ElementViewModel;

            ElementViewModel.InitCanvasSize();
            ElementViewModel.GetSegments();
            ElementViewModel.ChangeModifiedVisual();

            InputParser.GetInput += InputParser_GetInput;
            // Subscribes after the canvas and segments are set up, so any collection changes made
            // while loading happen before the handlers exist and cannot mark the window unsaved.
            SubscribeDirtyTracking();

            // Ties cleanup to the `Closed` event so handlers are released however the window
            // closes.
            Closed += (s, e) => Dispose();
        }

        /// <summary>
        /// Forwards controller input to the handler only while the view model's `AllowTesting` is
        /// true. Input that arrives otherwise is dropped.
        /// </summary>
        private void InputParser_GetInput(object? sender, InputArgs e)
        {
            if (ElementViewModel.AllowTesting)
            {
                InputHandler.Handle(e);
            }
        }

        /// <summary>
        /// Safe to call more than once: the `_isDisposed` flag turns later calls into no-ops. It
        /// clears `DataContext`, unhooks the parser event, disposes the input handler and detaches
        /// the change handlers.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;

            DataContext = null;

            InputParser.GetInput -= InputParser_GetInput;
            InputHandler.Dispose();

            UnsubscribeDirtyTracking();
            ElementViewModel.DetachSegmentChangeHandler();

            SelectedSegmentViewModels.Clear();
            _dragOffsetFromElementTopLefts.Clear();
        }

        private void MarkUnsaved() => _isSaved = false;

        /// <summary>
        /// Attaches the window to the element, to its `Segments` collection and to every segment
        /// already present. `Segments_CollectionChanged` then keeps the per-segment subscriptions
        /// in step as items come and go.
        /// </summary>
        private void SubscribeDirtyTracking()
        {
            if (ElementViewModel == null) return;

            ElementViewModel.PropertyChanged += ElementViewModel_PropertyChanged;
            ElementViewModel.Segments.CollectionChanged += Segments_CollectionChanged;

            foreach (var seg in ElementViewModel.Segments)
                seg.PropertyChanged += Segment_PropertyChanged;
        }

        private void UnsubscribeDirtyTracking()
        {
            if (ElementViewModel == null) return;

            ElementViewModel.PropertyChanged -= ElementViewModel_PropertyChanged;
            ElementViewModel.Segments.CollectionChanged -= Segments_CollectionChanged;

            foreach (var seg in ElementViewModel.Segments)
                seg.PropertyChanged -= Segment_PropertyChanged;
        }

        /// <summary>
        /// Ends any erase stroke when the selected segment becomes a different object than the one
        /// being erased, or when `HasPendingErase` turns false. Mouse-move erasing then cannot
        /// continue on the wrong segment.
        /// </summary>
        private void ElementViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (ElementViewModel == null) return;

            if (e.PropertyName == nameof(ElementViewModel.SelectedSegmentViewModel))
            {
                if (!ReferenceEquals(ElementViewModel.SelectedSegmentViewModel, _eraseTargetSegment))
                {
                    _isErasingPreview = false;
                    _eraseTargetSegment = null;
                }
            }

            if (e.PropertyName == nameof(ElementViewModel.HasPendingErase))
            {
                if (!ElementViewModel.HasPendingErase)
                {
                    _isErasingPreview = false;
                    _eraseTargetSegment = null;
                }
            }
        }

        /// <summary>
        /// Removed segments are unsubscribed and dropped from the selection. Added segments are
        /// subscribed. Any change to the collection marks the window unsaved.
        /// </summary>
        private void Segments_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (ElementSegmentViewModel seg in e.OldItems)
                {
                    seg.PropertyChanged -= Segment_PropertyChanged;
                    SelectedSegmentViewModels.Remove(seg);
                }
            }

            if (e.NewItems != null)
            {
                foreach (ElementSegmentViewModel seg in e.NewItems)
                    seg.PropertyChanged += Segment_PropertyChanged;
            }

            SyncSelectionState();
            MarkUnsaved();
        }

        private void Segment_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A segment that becomes locked is taken out of the selection at once, so drags and
            // nudges never move it.
            if (sender is ElementSegmentViewModel seg && e.PropertyName == nameof(ElementSegmentViewModel.IsLocked) && seg.IsLocked)
            {
                SelectedSegmentViewModels.Remove(seg);
                SyncSelectionState();
            }

            if (!string.IsNullOrWhiteSpace(e.PropertyName) && DirtySegmentPropertyNames.Contains(e.PropertyName))
                MarkUnsaved();
        }

        private ObservableCollection<ElementSegmentViewModel> SelectedSegmentViewModels =>
            ElementViewModel?.SelectedSegmentViewModels ?? _emptySelectedSegmentViewModels;

        private void SyncSelectionState()
        {
            ElementViewModel?.SyncSelectedSegmentState();
        }

        private void RemoveLockedSelectedSegments()
        {
            ElementViewModel?.RemoveLockedSelectedSegments();
        }

        /// <summary>
        /// Calls `ChangeModifiedVisual` on the copy, then copies `ModifiedImages` entries 0 to
        /// count-1 into the source through its indexer, each as its own `Copy`. A null entry stays
        /// null. For example, if `ImagesCount` maps the element type to 3, slots 0, 1 and 2 are
        /// replaced. The background colour comes from `ImageBackground.Color`.
        /// </summary>
        private void CommitChangesToSource()
        {
            if (ElementViewModel == null) return;

            ElementViewModel.ChangeModifiedVisual();

            var count = ElementViewModel.ImagesCount[ElementViewModel.ElementType];
            for (int i = 0; i < count; i++)
                _sourceElementViewModel[i] = ElementViewModel.ModifiedImages[i]?.Copy();

            _sourceElementViewModel.ImageBackGroundColor = ElementViewModel.ImageBackground.Color;
        }

        private void MainCanvas_Loaded(object sender, RoutedEventArgs e)
        {
            MainCanvas = sender as Canvas;
        }

        /// <summary>
        /// Hit-test size of a segment on the canvas. For example, `Width` 50 at `LocalScale` 2
        /// gives 100.
        /// </summary>
        private static double GetVisualWidth(ElementSegmentViewModel vm) => vm.Width * vm.LocalScale;
        private static double GetVisualHeight(ElementSegmentViewModel vm) => vm.Height * vm.LocalScale;

        /// <summary>
        /// Releases canvas capture if held, then resets all rectangle-selection state and hides the
        /// marquee. When no canvas is passed it falls back to `MainCanvas`, which may still be
        /// null.
        /// </summary>
        private void CancelRectSelection(Canvas canvas = null)
        {
            var currentCanvas = canvas ?? MainCanvas;
            if (currentCanvas != null && currentCanvas.IsMouseCaptured)
                currentCanvas.ReleaseMouseCapture();

            _isRectSelecting = false;
            _isRectSelectAppend = false;
            _isRectSelectSubtract = false;
            _rectSelectionBase.Clear();

            if (ElementViewModel != null)
            {
                ElementViewModel.SelectionRectVisibility = Visibility.Collapsed;
                ElementViewModel.SelectionRectWidth = 0;
                ElementViewModel.SelectionRectHeight = 0;
            }
        }

        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Canvas canvas) return;

            // Starts a marquee only when the press lands on the bare canvas. Presses on segment
            // children have another `OriginalSource` and are left to the segment handlers.
            if (e.OriginalSource is Canvas)
            {
                CancelRectSelection(canvas);
                RemoveLockedSelectedSegments();

                _isRectSelecting = true;

                var ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                var alt = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);

                // Ctrl alone adds to the selection, Ctrl+Alt subtracts from it, and no modifier
                // replaces it. Alt alone counts as replace.
                _isRectSelectAppend = ctrl && !alt;
                _isRectSelectSubtract = ctrl && alt;

                _selectionStartPoint = e.GetPosition(canvas);

                _rectSelectionBase.Clear();
                // Append and subtract work from a snapshot of the unlocked selection taken here.
                // Each mouse move rebuilds the result from this snapshot, so shrinking the marquee
                // undoes what it added.
                if (_isRectSelectAppend || _isRectSelectSubtract)
                {
                    _rectSelectionBase.AddRange(
                        SelectedSegmentViewModels.Where(vm => !vm.IsLocked));
                }
                else
                {
                    SelectedSegmentViewModels.Clear();
                }

                if (ElementViewModel != null)
                {
                    ElementViewModel.SelectionRectLeft = _selectionStartPoint.X;
                    ElementViewModel.SelectionRectTop = _selectionStartPoint.Y;
                    ElementViewModel.SelectionRectWidth = 0;
                    ElementViewModel.SelectionRectHeight = 0;
                    ElementViewModel.SelectionRectVisibility = Visibility.Visible;
                }

                // Capturing the mouse keeps move and up events coming to the canvas when the
                // pointer leaves it. `Focus()` then lets the window take the arrow keys.
                canvas.CaptureMouse();
                SyncSelectionState();
                Focus();

                e.Handled = true;
            }
        }

        private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is Canvas canvas)
            {
                // Runs one last move with the release position so the final marquee is applied
                // before the selection state is cleared.
                Canvas_MouseMove(sender, e);
                CancelRectSelection(canvas);
            }

            e.Handled = true;
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isRectSelecting || sender is not Canvas canvas || ElementViewModel == null)
                return;

            var currentPoint = e.GetPosition(canvas);

            // Normalises the marquee so dragging up or left still gives a positive size. For
            // example, a start of (100, 80) and a current point of (60, 120) give x 60, y 80,
            // width 40 and height 40.
            double x = Math.Min(_selectionStartPoint.X, currentPoint.X);
            double y = Math.Min(_selectionStartPoint.Y, currentPoint.Y);
            double width = Math.Abs(currentPoint.X - _selectionStartPoint.X);
            double height = Math.Abs(currentPoint.Y - _selectionStartPoint.Y);

            ElementViewModel.SelectionRectLeft = x;
            ElementViewModel.SelectionRectTop = y;
            ElementViewModel.SelectionRectWidth = width;
            ElementViewModel.SelectionRectHeight = height;

            var rectangle = new Rect(x, y, width, height);

            // The selection is rebuilt from scratch on every move rather than changed step by
            // step.
            SelectedSegmentViewModels.Clear();

            if (_isRectSelectAppend)
            {
                foreach (var vm in _rectSelectionBase)
                {
                    if (!vm.IsLocked && !SelectedSegmentViewModels.Contains(vm))
                        SelectedSegmentViewModels.Add(vm);
                }
            }
            else if (_isRectSelectSubtract)
            {
                // Subtract mode keeps the snapshot segments the marquee does not touch, then
                // returns early without adding anything.
                foreach (var vm in _rectSelectionBase)
                {
                    if (vm.IsLocked)
                        continue;

                    var vmRect = new Rect(vm.OffsetX, vm.OffsetY, GetVisualWidth(vm), GetVisualHeight(vm));
                    if (!rectangle.IntersectsWith(vmRect))
                        SelectedSegmentViewModels.Add(vm);
                }

                SyncSelectionState();
                return;
            }

            // Replace and append modes add each visible, unlocked segment whose scaled bounds
            // intersect the marquee, skipping ones already present.
            foreach (var vm in ElementViewModel.Segments)
            {
                if (vm.IsLocked || !vm.IsVisible)
                    continue;

                var vmRect = new Rect(vm.OffsetX, vm.OffsetY, GetVisualWidth(vm), GetVisualHeight(vm));
                if (rectangle.IntersectsWith(vmRect) && !SelectedSegmentViewModels.Contains(vm))
                    SelectedSegmentViewModels.Add(vm);
            }

            SyncSelectionState();
        }

        /// <summary>
        /// Segment click rules. Ctrl+Alt removes the segment. Ctrl adds an unselected segment and
        /// leaves a selected one alone. A plain click selects only this segment, or deselects it if
        /// it was already selected. Locked segments swallow the click.
        /// </summary>
        private void ChangeSelect(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border b && b.DataContext is ElementSegmentViewModel vm)
            {
                RemoveLockedSelectedSegments();

                if (vm.IsLocked)
                {
                    e.Handled = true;
                    return;
                }

                var ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                var alt = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);

                if (SelectedSegmentViewModels.Count == 0)
                {
                    if (!(ctrl && alt))
                        SelectedSegmentViewModels.Add(vm);
                }
                else if (!SelectedSegmentViewModels.Contains(vm))
                {
                    if (!(ctrl && alt))
                    {
                        if (!ctrl)
                            SelectedSegmentViewModels.Clear();
                        SelectedSegmentViewModels.Add(vm);
                    }
                }
                else if (ctrl && alt)
                {
                    SelectedSegmentViewModels.Remove(vm);
                }
                else if (!ctrl)
                {
                    SelectedSegmentViewModels.Remove(vm);
                }

                SyncSelectionState();
                Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Updates the selection at once when the pressed segment was not yet selected. It then
        /// records a grab offset for every selected segment and captures the mouse. `isDragging`
        /// stays false until the threshold is crossed.
        /// </summary>
        private void Draggable_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (MainCanvas == null) return;

            if (sender is not FrameworkElement element || element.DataContext is not ElementSegmentViewModel vm)
                return;

            CancelRectSelection();
            RemoveLockedSelectedSegments();

            // A press on a locked segment cancels any drag in progress and releases its capture.
            if (vm.IsLocked)
            {
                _draggingElement?.ReleaseMouseCapture();
                _draggingElement = null;
                isDragging = false;
                _dragNew = false;
                e.Handled = true;
                return;
            }

            var ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            var alt = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);

            _dragNew = false;

            if (!(ctrl && alt) && !SelectedSegmentViewModels.Contains(vm))
            {
                if (!ctrl)
                    SelectedSegmentViewModels.Clear();
                SelectedSegmentViewModels.Add(vm);
                // Marks that this press already selected the segment, so the matching mouse-up
                // does not treat the same click as a toggle and deselect it.
                _dragNew = true;
                SyncSelectionState();
            }

            mouseDownPos = e.GetPosition(MainCanvas);

            _dragOffsetFromElementTopLefts.Clear();
            foreach (var selected in SelectedSegmentViewModels)
            {
                // Offset from the pointer to the segment's top-left corner. For example, a press
                // at x 100 on a segment at `OffsetX` 80 stores 20, and a later pointer at 130 puts
                // the segment at 110.
                var offset = new Point(mouseDownPos.X - selected.OffsetX, mouseDownPos.Y - selected.OffsetY);
                _dragOffsetFromElementTopLefts.Add(offset);
            }

            _draggingElement = element;
            _draggingElement.CaptureMouse();
            isDragging = false;

            Focus();
            e.Handled = true;
        }

        private void Draggable_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Capture is released before anything else, so an early return below cannot leave the
            // mouse captured.
            _draggingElement?.ReleaseMouseCapture();
            _draggingElement = null;

            if (sender is not FrameworkElement element || element.DataContext is not ElementSegmentViewModel vm)
                return;

            RemoveLockedSelectedSegments();

            if (vm.IsLocked)
            {
                isDragging = false;
                _dragNew = false;
                e.Handled = true;
                return;
            }

            // A press and release with no drag is a click. The toggle rules run only if the press
            // did not already select the segment.
            if (!isDragging)
            {
                var ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                var alt = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);

                if (!_dragNew)
                {
                    if (ctrl && alt)
                    {
                        SelectedSegmentViewModels.Remove(vm);
                    }
                    else if (!SelectedSegmentViewModels.Contains(vm))
                    {
                        if (!ctrl)
                            SelectedSegmentViewModels.Clear();
                        SelectedSegmentViewModels.Add(vm);
                    }
                    else if (SelectedSegmentViewModels.Contains(vm) && !ctrl)
                    {
                        SelectedSegmentViewModels.Remove(vm);
                    }

                    SyncSelectionState();
                }
            }

            isDragging = false;
            _dragNew = false;

            e.Handled = true;
        }

        private void Draggable_MouseMove(object sender, MouseEventArgs e)
        {
            if (MainCanvas == null || _draggingElement == null)
                return;

            var mousePos = e.GetPosition(MainCanvas);

            if (!isDragging)
            {
                // For example, after a press at (100, 50), a move to (103, 50) is still a click,
                // and a move to (104, 50) starts the drag.
                if (Math.Abs(mousePos.X - mouseDownPos.X) >= mouseMoveThreshold ||
                    Math.Abs(mousePos.Y - mouseDownPos.Y) >= mouseMoveThreshold)
                {
                    isDragging = true;
                }
                else
                {
                    return;
                }
            }

            // Taking the smaller count keeps indexing within both lists if the selection changed
            // size after the offsets were recorded.
            int count = Math.Min(SelectedSegmentViewModels.Count, _dragOffsetFromElementTopLefts.Count);

            for (int i = 0; i < count; i++)
            {
                var vm = SelectedSegmentViewModels[i];
                var offset = _dragOffsetFromElementTopLefts[i];

                if (!vm.IsLocked)
                {
                    vm.OffsetX = mousePos.X - offset.X;
                    vm.OffsetY = mousePos.Y - offset.Y;
                }
            }

            MarkUnsaved();
        }

        /// <summary>
        /// Arrow keys nudge every selected, unlocked segment by 1 unit, or by 10 with Shift held.
        /// Other keys pass through unhandled.
        /// </summary>
        private void MoveSelectedSegments(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.Left && e.Key != Key.Right)
                return;

            RemoveLockedSelectedSegments();

            if (SelectedSegmentViewModels.Count == 0)
                return;

            int delta = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ? 10 : 1;

            switch (e.Key)
            {
                case Key.Up:
                    foreach (var vm in SelectedSegmentViewModels)
                        vm.OffsetY -= delta;
                    break;
                case Key.Down:
                    foreach (var vm in SelectedSegmentViewModels)
                        vm.OffsetY += delta;
                    break;
                case Key.Left:
                    foreach (var vm in SelectedSegmentViewModels)
                        vm.OffsetX -= delta;
                    break;
                case Key.Right:
                    foreach (var vm in SelectedSegmentViewModels)
                        vm.OffsetX += delta;
                    break;
            }

            MarkUnsaved();
            e.Handled = true;
        }

        /// <summary>
        /// Enter pushes the text box value into its binding source at once, instead of waiting for
        /// focus loss, then clears keyboard focus.
        /// </summary>
        private void ConfirmTextInput(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (sender is TextBox textBox)
                {
                    var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                    bindingExpression?.UpdateSource();

                    Keyboard.ClearFocus();
                }
            }
        }

        /// <summary>
        /// Chooses the property from the text box's binding path. Scale is multiplied or divided by
        /// a factor; offsets and alpha are changed by a step. For example, a
        /// `LocalScaleWheelFactor` of 1.1 becomes 1.331 with Shift and about 1.049 with Ctrl.
        /// Offset steps are multiplied by 5 or 0.2, and alpha steps by 3 or 0.25.
        /// </summary>
        private void ChangeBindDouble(object sender, MouseWheelEventArgs e)
        {
            if (sender is not TextBox textBox)
                return;

            var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
            if (bindingExpression?.DataItem is not ElementSegmentViewModel vm)
                return;

            string propertyPath = bindingExpression.ParentBinding?.Path?.Path ?? "";
            if (string.IsNullOrWhiteSpace(propertyPath))
                return;

            bool shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            int direction = e.Delta > 0 ? 1 : -1;

            switch (propertyPath)
            {
                case nameof(ElementSegmentViewModel.LocalScale):
                    {
                        double factor = vm.LocalScaleWheelFactor;
                        if (shift) factor = Math.Pow(factor, 3);
                        else if (ctrl) factor = Math.Pow(factor, 0.5);

                        vm.LocalScale = direction > 0
                            ? vm.LocalScale * factor
                            : vm.LocalScale / factor;
                    }
                    break;
                case nameof(ElementSegmentViewModel.OffsetX):
                    {
                        double step = vm.OffsetXWheelStep;
                        if (shift) step *= 5;
                        else if (ctrl) step *= 0.2;

                        vm.OffsetX += direction * step;
                    }
                    break;
                case nameof(ElementSegmentViewModel.OffsetY):
                    {
                        double step = vm.OffsetYWheelStep;
                        if (shift) step *= 5;
                        else if (ctrl) step *= 0.2;

                        vm.OffsetY += direction * step;
                    }
                    break;
                case nameof(ElementSegmentViewModel.Alpha):
                    {
                        double step = vm.AlphaWheelStep;
                        if (shift) step *= 3;
                        else if (ctrl) step *= 0.25;

                        vm.Alpha += direction * step;
                    }
                    break;
            }

            // Refreshes the text box from the changed value. Unknown paths still reach this line
            // and mark the wheel event handled.
            bindingExpression.UpdateTarget();
            e.Handled = true;
        }

        private void ChangeVisibleState(object sender, MouseButtonEventArgs e)
        {
            if (sender is not IconButton button)
                return;

            if (button.DataContext is ElementSegmentViewModel vm)
                vm.IsVisible = !vm.IsVisible;

            e.Handled = true;
        }

        /// <summary>
        /// Locking also drops the segment from the selection. Unlocking does not reselect it.
        /// </summary>
        private void ChangeLockState(object sender, MouseButtonEventArgs e)
        {
            if (sender is not IconButton button)
                return;

            if (button.DataContext is ElementSegmentViewModel vm)
            {
                vm.IsLocked = !vm.IsLocked;
                if (vm.IsLocked)
                {
                    SelectedSegmentViewModels.Remove(vm);
                    SyncSelectionState();
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Both buttons record an explicit choice before closing, so `OnClosing` skips the
        /// unsaved-changes prompt.
        /// </summary>
        private void SaveConfig(object sender, RoutedEventArgs e)
        {
            _closeType = WindowCloseType.Save;
            _closeTypeSpecified = true;
            Close();
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            _closeType = WindowCloseType.Discard;
            _closeTypeSpecified = true;
            Close();
        }

        /// <summary>
        /// An explicit Save commits, and an explicit Close discards. A close from anywhere else
        /// prompts only when changes are unsaved: Yes commits, No discards, and Cancel keeps the
        /// window open. A failed commit shows the error and cancels the close, so the edits stay
        /// available.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (_closeTypeSpecified)
            {
                if (_closeType == WindowCloseType.Save)
                {
                    try
                    {
                        CommitChangesToSource();
                        _isSaved = true;
                        DialogResult = true;
                    }
                    catch (Exception ex)
                    {
                        AppMessageBox.Show($"保存失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                        e.Cancel = true;
                    }
                }
                else
                {
                    DialogResult = false;
                }

                base.OnClosing(e);
                return;
            }

            if (!_isSaved)
            {
                var result = AppMessageBox.Show(
                    "当前修改未保存，是否保存？",
                    "提示",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        CommitChangesToSource();
                        _isSaved = true;
                        DialogResult = true;
                    }
                    catch (Exception ex)
                    {
                        AppMessageBox.Show($"保存失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                        e.Cancel = true;
                    }
                }
                else if (result == MessageBoxResult.No)
                {
                    DialogResult = false;
                }
                else
                {
                    e.Cancel = true;
                }
            }
            else
            {
                DialogResult = false;
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Opens a modal colour dialog owned by this window and applies the chosen colour, marking
        /// the window unsaved, only when the dialog returns true.
        /// </summary>
        private void ChangeBackground(object sender, MouseButtonEventArgs e)
        {
            if (ElementViewModel == null) return;

            var inputDialog = new RgbInputDialog(ElementViewModel.ImageBackGroundColor);
            inputDialog.Owner = this;
            inputDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            inputDialog.ShowDialog();

            if (inputDialog.DialogResult == true)
            {
                ElementViewModel.ImageBackGroundColor = inputDialog.SelectedColor;
                MarkUnsaved();
            }
        }

        /// <summary>
        /// Erases only on the selected segment, which must be unlocked, have an image, and be
        /// accepted by `TryStartOrContinueErasePreview`. The pointer must fall within [0, width) by
        /// [0, height) of the segment. For example, at width 64, x 63.9 erases and x 64 does not.
        /// Returns whether the erase was applied, which decides whether a stroke starts.
        /// </summary>
        private bool ApplyEraseAtPointer(FrameworkElement surface, MouseEventArgs e)
        {
            if (ElementViewModel == null) return false;

            var vm = ElementViewModel.SelectedSegmentViewModel;
            if (vm == null || vm.IsLocked || vm.Image == null)
                return false;

            if (!ElementViewModel.TryStartOrContinueErasePreview(vm))
                return false;

            _eraseTargetSegment = vm;

            var pointerPosition = e.GetPosition(surface);
            if (pointerPosition.X < 0 || pointerPosition.Y < 0 ||
                pointerPosition.X >= ElementViewModel.SelectedSegmentWidth ||
                pointerPosition.Y >= ElementViewModel.SelectedSegmentHeight)
            {
                return false;
            }

            ElementViewModel.SetEraseBrushPreview(pointerPosition.X, pointerPosition.Y);
            return ElementViewModel.TryApplyEraseToPreview(pointerPosition.X, pointerPosition.Y, ElementViewModel.EraseBrushRadius);
        }

        /// <summary>
        /// Shows the brush outline at the pointer while it is over the segment area and hides it
        /// outside, using the same bounds as erasing.
        /// </summary>
        private void UpdateEraseBrushPreview(FrameworkElement surface, MouseEventArgs e)
        {
            if (ElementViewModel == null) return;

            var pointerPosition = e.GetPosition(surface);

            if (pointerPosition.X < 0 || pointerPosition.Y < 0 ||
                pointerPosition.X >= ElementViewModel.SelectedSegmentWidth ||
                pointerPosition.Y >= ElementViewModel.SelectedSegmentHeight)
            {
                ElementViewModel.HideEraseBrushPreview();
                return;
            }

            ElementViewModel.SetEraseBrushPreview(pointerPosition.X, pointerPosition.Y);
        }

        private static void ReleaseMouseCapture(FrameworkElement element)
        {
            if (element != null && element.IsMouseCaptured)
                element.ReleaseMouseCapture();
        }

        /// <summary>
        /// The stroke starts, and the surface captures the mouse, only if the first dab was
        /// applied.
        /// </summary>
        private void ErasePreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement surface)
                return;

            UpdateEraseBrushPreview(surface, e);

            if (ApplyEraseAtPointer(surface, e))
            {
                _isErasingPreview = true;
                surface.CaptureMouse();
                e.Handled = true;
            }
        }

        private void ErasePreview_MouseMove(object sender, MouseEventArgs e)
        {
            if (sender is not FrameworkElement surface)
                return;

            UpdateEraseBrushPreview(surface, e);

            // The brush preview follows the pointer even when no stroke is active. Erasing needs
            // an active stroke and the left button held.
            if (!_isErasingPreview || e.LeftButton != MouseButtonState.Pressed)
                return;

            // If the selection moved to another segment during a stroke, the stroke ends and
            // capture is released rather than erasing the new segment.
            if (!ReferenceEquals(ElementViewModel?.SelectedSegmentViewModel, _eraseTargetSegment))
            {
                _isErasingPreview = false;
                ReleaseMouseCapture(surface);
                return;
            }

            if (ApplyEraseAtPointer(surface, e))
                e.Handled = true;
        }

        private void ErasePreview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement surface)
            {
                UpdateEraseBrushPreview(surface, e);
                ReleaseMouseCapture(surface);
            }

            _isErasingPreview = false;
            e.Handled = true;
        }

        /// <summary>
        /// Only a successful `CommitErasePreview` refreshes the modified visual and marks the
        /// window unsaved. Either way the erase stroke state is cleared.
        /// </summary>
        private void SaveEraseResult(object sender, RoutedEventArgs e)
        {
            if (ElementViewModel == null) return;

            if (ElementViewModel.CommitErasePreview())
            {
                ElementViewModel.ChangeModifiedVisual();
                MarkUnsaved();
            }

            _eraseTargetSegment = null;
            _isErasingPreview = false;
        }

        private void DiscardEraseResult(object sender, RoutedEventArgs e)
        {
            ElementViewModel?.DiscardErasePreview();
            _eraseTargetSegment = null;
            _isErasingPreview = false;
        }

        private void ErasePreview_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement surface)
                UpdateEraseBrushPreview(surface, e);
        }

        /// <summary>
        /// Capture is released on leave only when no stroke is active, so a stroke in progress
        /// keeps receiving mouse events.
        /// </summary>
        private void ErasePreview_MouseLeave(object sender, MouseEventArgs e)
        {
            ElementViewModel?.HideEraseBrushPreview();

            if (sender is FrameworkElement surface && !_isErasingPreview)
                ReleaseMouseCapture(surface);
        }

        /// <summary>
        /// Ctrl+wheel resizes the brush by a factor of 1.1, or 1.2 with Shift, clamped to the view
        /// model's minimum and maximum. For example, a radius of 10 becomes 11 on wheel up and
        /// about 9.09 on wheel down. Without Ctrl the wheel is left for normal scrolling.
        /// </summary>
        private void ErasePreview_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (ElementViewModel == null)
                return;

            bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            if (!ctrl)
                return;

            bool shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

            double delta = e.Delta > 0 ? 1 : -1;
            double factor = shift ? 1.2 : 1.1;

            double newRadius = ElementViewModel.EraseBrushRadius * Math.Pow(factor, delta);
            newRadius = Math.Max(ElementViewModel.MinEraseBrushRadius,
                         Math.Min(ElementViewModel.MaxEraseBrushRadius, newRadius));

            ElementViewModel.EraseBrushRadius = newRadius;

            if (sender is FrameworkElement surface)
            {
                var pointerPosition = e.GetPosition(surface);

                // Redraws the outline at its new size if the pointer is over the segment, and
                // hides it otherwise.
                if (pointerPosition.X >= 0 && pointerPosition.Y >= 0 &&
                    pointerPosition.X < ElementViewModel.SelectedSegmentWidth &&
                    pointerPosition.Y < ElementViewModel.SelectedSegmentHeight)
                {
                    ElementViewModel.SetEraseBrushPreview(pointerPosition.X, pointerPosition.Y);
                }
                else
                {
                    ElementViewModel.HideEraseBrushPreview();
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Ctrl+wheel scales the segment by 1.08, or 1.2 with Shift. Working in logs is the same as
        /// `LocalScale * stepBase^direction`: for example, 1.0 becomes 1.08 and then 1.1664. This
        /// form needs a positive scale, because a zero scale stays zero. The event is not marked
        /// handled.
        /// </summary>
        private void Grid_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not Grid grid || grid.DataContext is not ElementSegmentViewModel vm)
                return;

            double logScale = Math.Log(vm.LocalScale);

            var ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

            if (!ctrl) return;

            var shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

            var stepBase = shift ? 1.2 : 1.08;

            var direction = e.Delta > 0 ? 1 : -1;

            vm.LocalScale = Math.Exp(logScale + direction * Math.Log(stepBase));
        }

        /// <summary>
        /// Calls `WindowHelper.TryAddRawInputHook` once the window has loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowHelper.TryAddRawInputHook(this);
        }
    }
}
