/*
 * Turns input events from an InputParser into an ordered list of macro steps for one track, and
 * keeps the track's selection and display state for binding. Setting IsRecording to true restarts
 * the stopwatch, clears the recording state and subscribes GetInput; setting it to false
 * unsubscribes. GetInput makes each event's time relative to the first event, closes any open
 * wheel or move run, and passes the event to a per-device handler. Each handler opens a new step,
 * extends the open one, or records a standalone step, always inserting through AddActionToRecord
 * with SetWaitOrDelay filling the gap.
 */
using System;
using System.Linq;
using FancyInput.Models;
using System.Collections.ObjectModel;
using System.Diagnostics;
using FancyInput.ViewModels;
using System.Windows.Media;
using System.Windows.Forms;
using System.Windows;
using ButtonState = FancyInput.Models.ButtonState;

namespace FancyInput.ViewModels
{
    /// <summary>
    /// Recording inserts straight into MacroActions at RecordStartIdx plus a running count, so the
    /// insert positions assume nothing else changes the collection while IsRecording is true.
    /// </summary>
    public class MacroTrackViewModel : ViewModelBase, IDisposable
    {
        #region Properties
        private string _name = "轨道";
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }
        public ObservableCollection<MacroAction> MacroActions { get; set; } = new();

        // 记录开始时间
        private Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// A value of 0 also means that no event has arrived yet, and it is reset when recording
        /// starts so that the first event of every recording gets time 0.
        /// </summary>
        private int _startTime = 0;  // 第一个动作的开始时间，用于计算相对时间

        // 基本属性
        private int _idx;
        public int Idx
        {
            get => _idx;
            set => SetProperty(ref _idx, value);
        }
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                SetProperty(ref _isSelected, value);
                OnPropertyChanged(nameof(BorderBrush));
            }
        }
        private MacroAction? _selectedAction;
        public MacroAction? SelectedAction
        {
            get => _selectedAction;
            set
            {
                if (_selectedAction != null)
                    _selectedAction.IsSelected = false;
                if (value != null)
                    value.IsSelected = true;
                // The old step is deselected and the new one selected before the field changes, so
                // only one step at a time shows as selected through this property.
                SetProperty(ref _selectedAction, value);
                OnPropertyChanged(nameof(ActionVisibility));
            }
        }
        /// <summary>
        /// Hides the step editor whenever no step is selected.
        /// </summary>
        public Visibility ActionVisibility => SelectedAction == null ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Supplies every MacroAddDirection value as a binding source.
        /// </summary>
        public Array MacroAddDirectionList => Enum.GetValues(typeof(MacroAddDirection));
        private MacroAddDirection _addDirection;
        public MacroAddDirection AddDirection
        {
            get => _addDirection;
            set => SetProperty(ref _addDirection, value);
        }
        /// <summary>
        /// A new brush is built on each read, and the IsSelected setter raises the change for this
        /// property because it has no setter of its own.
        /// </summary>
        public SolidColorBrush BorderBrush => IsSelected ? new SolidColorBrush(Colors.MediumPurple) : new SolidColorBrush(Colors.Gray);
        public InputParser? InputParser { get; set; } = null;

        // 设置属性
        private bool _recordMouseMove;
        public bool RecordMouseMove
        {
            get => _recordMouseMove;
            set => SetProperty(ref _recordMouseMove, value);
        }
        private int _recordStartIdx;
        /// <summary>
        /// Position in MacroActions where the first recorded step goes; it must be between 0 and
        /// the step count when recording begins, or Insert throws ArgumentOutOfRangeException.
        /// </summary>
        public int RecordStartIdx
        {
            get => _recordStartIdx;
            set => SetProperty(ref _recordStartIdx, value);
        }

        // 录制输入状态
        private bool _isRecording;
        public bool IsRecording
        {
            get => _isRecording;
            set
            {
                // Without a parser the value is left unchanged and only a message is shown, so
                // bindings keep reading the old state.
                if (IsDetectable())
                {
                    // The transition checks make repeated true or false assignments do nothing, so
                    // this setter never subscribes GetInput twice.
                    if (!_isRecording && value) // 开始录制
                    {
                        // Restart zeros the clock, and together with _startTime = 0 this makes the
                        // next event the time origin.
                        _stopwatch.Restart();
                        _startTime = 0;  // 重置起始时间
                        ResetRecordingState();
                        StartDetecting();
                    }
                    else if (_isRecording && !value) // 停止录制
                    {
                        _stopwatch.Stop();
                        StopDetecting();
                    }
                    SetProperty(ref _isRecording, value);
                }
                else
                {
                    AppMessageBox.Show("输入解析器未初始化，无法录制输入");
                }
            }
        }

        // 状态跟踪变量
        private int _recordingIdx = 0;  // 当前状态机正在调用的Action下标

        /// <summary>
        /// Key currently held down; a release completes the open key step only when it is this same
        /// key.
        /// </summary>
        private FipRawKeys? _recordingDownKey = null;
        private MacroActionKeyboardButton? _recordingCurrentKeyAction = null;
        
        /// <summary>
        /// Mouse button currently held down, paired with its open step in the same way as the
        /// keyboard fields.
        /// </summary>
        private MouseButtons? _recordingDownMouseButton = null;
        private MacroActionMouseButton? _recordingCurrentMouseAction = null;

        /// <summary>
        /// True between a move start and its stop, while the move step's end point and duration are
        /// still pending.
        /// </summary>
        private bool _recordingIsMoving = false;
        private MacroActionMouseMove? _recordingCurrentMouseMoveAction = null;

        /// <summary>
        /// At most one wheel flag is true at a time; when both are false no wheel run is open and
        /// the next tick starts a new step.
        /// </summary>
        private bool _recordingIsWheelingUp = false;
        private bool _recordingIsWheelingDown = false;
        private MacroActionMouseWheel? _recordingCurrentWheelAction = null;

        /// <summary>
        /// Most recently inserted step; a delay step is always followed at once by its real step,
        /// so this ends up holding the real step that the next gap is measured from.
        /// </summary>
        private MacroAction? _recordingLastAction = null;

        /// <summary>
        /// Called when recording starts so that insertion restarts at RecordStartIdx and no open
        /// step from an earlier recording gets extended.
        /// </summary>
        private void ResetRecordingState()
        {
            _recordingIdx = 0;
            _recordingDownKey = null;
            _recordingCurrentKeyAction = null;
            _recordingDownMouseButton = null;
            _recordingCurrentMouseAction = null;
            _recordingIsMoving = false;
            _recordingCurrentMouseMoveAction = null;
            _recordingIsWheelingUp = false;
            _recordingIsWheelingDown = false;
            _recordingCurrentWheelAction = null;
            _recordingLastAction = null;
        }

        #endregion

        public bool IsDetectable()
        {
            if (InputParser == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The IsRecording setter checks IsDetectable first, so that path never reaches this throw.
        /// </summary>
        public void StartDetecting()
        {
            if (InputParser == null)
            {
                throw new InvalidOperationException("InputParser is not set, cannot start detecting.");
            }
            InputParser.GetInput += GetInput;
        }

        public void StopDetecting()
        {
            if (InputParser == null)
            {
                throw new InvalidOperationException("InputParser is not set, cannot stop detecting.");
            }
            InputParser.GetInput -= GetInput;
        }

        /// <summary>
        /// Handler for InputParser.GetInput; for example, stopwatch readings of 1200 ms on the
        /// first event and 1450 ms on the next give times of 0 and 250.
        /// </summary>
        public void GetInput(object? sender, InputArgs e)
        {
            var timestamp = (int)_stopwatch.ElapsedMilliseconds;
            
            // 如果是第一个事件，记录起始时间
            if (_startTime == 0)
            {
                _startTime = timestamp;
            }
            
            // 计算相对时间（从第一个动作开始）
            timestamp = timestamp - _startTime;

            // Any event of another kind ends the open wheel and move runs, so a later tick or
            // movement starts a fresh step instead of extending an old one; the step already
            // inserted keeps its values.
            switch (e.Device)
            {
                case InputDevice.Keyboard:
                    FinalizeCurrentWheel();
                    FinalizeCurrentMove();
                    HandleKeyboardInput(timestamp, e);
                    break;

                case InputDevice.MouseButton:
                    FinalizeCurrentWheel();
                    FinalizeCurrentMove();
                    HandleMouseButtonInput(timestamp, e);
                    break;

                case InputDevice.MouseMove:
                    FinalizeCurrentWheel();
                    // With RecordMouseMove off, movement is dropped but it has still ended the
                    // wheel run above.
                    if (_recordMouseMove)
                    {
                        HandleMouseMoveInput(timestamp, e);
                    }
                    break;

                case InputDevice.MouseWheel:
                    FinalizeCurrentMove();
                    HandleMouseWheelInput(timestamp, e);
                    break;
            }
        }

        private void HandleKeyboardInput(int timestamp, InputArgs e)
        {
            // Events that lack a key or a button state are ignored.
            if (e.RawKey is not FipRawKeys rawKey || e.State is not ButtonState state)
            {
                return;
            }

            // A press opens a step with Down set and zero duration; it is inserted at once, and Up
            // and Duration are filled in later when the matching release arrives.
            if (state == ButtonState.Pressed)
            {
                _recordingDownKey = rawKey;
                _recordingCurrentKeyAction = new MacroActionKeyboardButton 
                { 
                    Key = rawKey, 
                    Down = true, 
                    Up = false, 
                    StartTime = timestamp,
                    Duration = 0
                };

                if (_recordingLastAction != null)
                {
                    var action = SetWaitOrDelay(_recordingLastAction, _recordingCurrentKeyAction);
                    if (action != null)
                    {
                        AddActionToRecord(action);
                    }
                }
                AddActionToRecord(_recordingCurrentKeyAction);
            }
            else if (state == ButtonState.Released && _recordingDownKey == rawKey)
            {
                // A matching release closes the open step; for example, a press at 100 and a
                // release at 180 give Duration 80.
                _recordingDownKey = null;
                
                if (_recordingCurrentKeyAction != null)
                {
                    _recordingCurrentKeyAction.Up = true;
                    _recordingCurrentKeyAction.Duration = timestamp - _recordingCurrentKeyAction.StartTime;
                }
                _recordingCurrentKeyAction = null;
            }
            else
            {
                // Any other event, such as a release of a key that is not being tracked, becomes a
                // standalone up-only step, and the open key step is abandoned with Up still false.
                _recordingDownKey = null;
                _recordingCurrentKeyAction = null;
                var singleKeyAction = new MacroActionKeyboardButton 
                { 
                    Key = rawKey, 
                    Down = false, 
                    Up = true, 
                    StartTime = timestamp,
                    Duration = 0
                };

                if (_recordingLastAction != null)
                {
                    var action = SetWaitOrDelay(_recordingLastAction, singleKeyAction);
                    if (action != null)
                    {
                        AddActionToRecord(action);
                    }
                }
                AddActionToRecord(singleKeyAction);
            }
        }

        private void HandleMouseButtonInput(int timestamp, InputArgs e)
        {
            if (e.MouseButton is not MouseButtons mouseButton || e.State is not ButtonState state)
            {
                return;
            }

            if (state == ButtonState.Pressed)
            {
                // Uses the same press and release pairing as the keyboard handler, tracked per
                // mouse button.
                _recordingDownMouseButton = mouseButton;
                _recordingCurrentMouseAction = new MacroActionMouseButton 
                { 
                    Button = mouseButton, 
                    Down = true, 
                    Up = false, 
                    StartTime = timestamp,
                    Duration = 0
                };

                if (_recordingLastAction != null)
                {
                    var action = SetWaitOrDelay(_recordingLastAction, _recordingCurrentMouseAction);
                    if (action != null)
                    {
                        AddActionToRecord(action);
                    }
                }
                AddActionToRecord(_recordingCurrentMouseAction);
            }
            else if (state == ButtonState.Released && _recordingDownMouseButton == mouseButton)
            {
                _recordingDownMouseButton = null;
                
                if (_recordingCurrentMouseAction != null)
                {
                    _recordingCurrentMouseAction.Up = true;
                    _recordingCurrentMouseAction.Duration = timestamp - _recordingCurrentMouseAction.StartTime;
                }
                _recordingCurrentMouseAction = null;
            }
            else
            {
                // An unmatched release is kept as a standalone up-only click step.
                _recordingDownMouseButton = null;
                _recordingCurrentMouseAction = null;
                var singleMouseAction = new MacroActionMouseButton 
                { 
                    Button = mouseButton, 
                    Down = false, 
                    Up = true, 
                    StartTime = timestamp,
                    Duration = 0
                };

                if (_recordingLastAction != null)
                {
                    var action = SetWaitOrDelay(_recordingLastAction, singleMouseAction);
                    if (action != null)
                    {
                        AddActionToRecord(action);
                    }
                }
                AddActionToRecord(singleMouseAction);
            }
        }

        private void HandleMouseMoveInput(int timestamp, InputArgs e)
        {
            // At least four values are needed, and elements 2 and 3 are used as the pointer
            // coordinates.
            if (e.MoveState is not MoveState moveState || e.ValueVector == null || e.ValueVector.Length < 4)
            {
                return;
            }

            if (moveState == MoveState.StartMove)
            {
                // A start opens a step whose start and end points are both the start position
                // until the stop arrives.
                _recordingIsMoving = true;
                _recordingCurrentMouseMoveAction = new MacroActionMouseMove 
                { 
                    FromX = e.ValueVector[2], 
                    FromY = e.ValueVector[3],
                    ToX = e.ValueVector[2],
                    ToY = e.ValueVector[3],
                    Steps = 1,
                    StartTime = timestamp,
                    Duration = 0
                };

                if (_recordingLastAction != null)
                {
                    var action = SetWaitOrDelay(_recordingLastAction, _recordingCurrentMouseMoveAction);
                    if (action != null)
                    {
                        AddActionToRecord(action);
                    }
                }
                AddActionToRecord(_recordingCurrentMouseMoveAction);
            }
            else if (moveState == MoveState.StopMove && _recordingIsMoving)
            {
                _recordingIsMoving = false;
                
                if (_recordingCurrentMouseMoveAction != null)
                {
                    _recordingCurrentMouseMoveAction.ToX = e.ValueVector[2];
                    _recordingCurrentMouseMoveAction.ToY = e.ValueVector[3];
                    _recordingCurrentMouseMoveAction.Duration = timestamp - _recordingCurrentMouseMoveAction.StartTime;
                    
                    // 计算合适的步数（根据距离）
                    double distance = Math.Sqrt(
                        Math.Pow(_recordingCurrentMouseMoveAction.ToX - _recordingCurrentMouseMoveAction.FromX, 2) + 
                        Math.Pow(_recordingCurrentMouseMoveAction.ToY - _recordingCurrentMouseMoveAction.FromY, 2)
                    );
                    // One step per 10 units of distance, clamped to 1 through 100; a move from
                    // (0,0) to (300,400) is 500 units and gives 50 steps, a 5-unit move gives 1,
                    // and a 2000-unit move gives 100.
                    _recordingCurrentMouseMoveAction.Steps = Math.Min(Math.Max((int)(distance / 10), 1), 100);
                }
                _recordingCurrentMouseMoveAction = null;
            }
            else if (moveState == MoveState.StopMove)
            {
                // A stop with no open move, for example after a key event ended it, is recorded as
                // a zero-length move at the stop position.
                _recordingIsMoving = false;
                _recordingCurrentMouseMoveAction = null;
                var singleMoveAction = new MacroActionMouseMove 
                { 
                    FromX = e.ValueVector[2], 
                    FromY = e.ValueVector[3],
                    ToX = e.ValueVector[2],
                    ToY = e.ValueVector[3],
                    Steps = 1,
                    StartTime = timestamp,
                    Duration = 0
                };

                if (_recordingLastAction != null)
                {
                    var action = SetWaitOrDelay(_recordingLastAction, singleMoveAction);
                    if (action != null)
                    {
                        AddActionToRecord(action);
                    }
                }
                AddActionToRecord(singleMoveAction);
            }
        }

        private void HandleMouseWheelInput(int timestamp, InputArgs e)
        {
            if (!e.Value.HasValue)
            {
                return;
            }

            // Both zero and negative values count as Down.
            MouseWheelDirection wheelDirection = e.Value.Value > 0 ? 
                MouseWheelDirection.Up : MouseWheelDirection.Down;

            // 检查是否需要开始新的滚轮事件
            if (!_recordingIsWheelingUp && !_recordingIsWheelingDown)
            {
                // 开始新的滚轮序列
                _recordingCurrentWheelAction = new MacroActionMouseWheel 
                { 
                    WheelDirection = wheelDirection, 
                    Steps = 1, 
                    StartTime = timestamp,
                    Duration = 0
                };
                _recordingIsWheelingUp = wheelDirection == MouseWheelDirection.Up;
                _recordingIsWheelingDown = wheelDirection == MouseWheelDirection.Down;

                if (_recordingLastAction != null)
                {
                    var action = SetWaitOrDelay(_recordingLastAction, _recordingCurrentWheelAction);
                    if (action != null)
                    {
                        AddActionToRecord(action);
                    }
                }
                AddActionToRecord(_recordingCurrentWheelAction);
            }
            else if ((_recordingIsWheelingUp && wheelDirection == MouseWheelDirection.Up) ||
                    (_recordingIsWheelingDown && wheelDirection == MouseWheelDirection.Down))
            {
                // 继续相同方向的滚轮序列
                if (_recordingCurrentWheelAction != null)
                {
                    // Ticks in the same direction extend one step; up ticks at 0, 20 and 40 ms
                    // give one step with Steps 3 and Duration 40.
                    _recordingCurrentWheelAction.Steps++;
                    _recordingCurrentWheelAction.Duration = timestamp - _recordingCurrentWheelAction.StartTime;
                }
            }
            else
            {
                // 方向改变，结束旧序列并开始新序列
                FinalizeCurrentWheel();
                // A reversal starts a new step, and SetWaitOrDelay fills the gap before it as it
                // does for any new step.
                _recordingCurrentWheelAction = new MacroActionMouseWheel 
                { 
                    WheelDirection = wheelDirection, 
                    Steps = 1, 
                    StartTime = timestamp,
                    Duration = 0
                };
                _recordingIsWheelingUp = wheelDirection == MouseWheelDirection.Up;
                _recordingIsWheelingDown = wheelDirection == MouseWheelDirection.Down;

                if (_recordingLastAction != null)
                {
                    var action = SetWaitOrDelay(_recordingLastAction, _recordingCurrentWheelAction);
                    if (action != null)
                    {
                        AddActionToRecord(action);
                    }
                }
                AddActionToRecord(_recordingCurrentWheelAction);
            }
        }

        /// <summary>
        /// 结束当前的滚轮事件序列
        /// </summary>
        private void FinalizeCurrentWheel()
        {
            // Only drops the references; the step already in MacroActions keeps its Steps and
            // Duration.
            _recordingIsWheelingUp = false;
            _recordingIsWheelingDown = false;
            _recordingCurrentWheelAction = null;
        }

        /// <summary>
        /// 结束当前的移动事件序列
        /// </summary>
        private void FinalizeCurrentMove()
        {
            // Only drops the reference, so a later StopMove is recorded as a standalone move.
            _recordingIsMoving = false;
            _recordingCurrentMouseMoveAction = null;
        }

        /// <summary>
        /// 将操作添加到录制序列中
        /// </summary>
        private void AddActionToRecord(MacroAction action)
        {
            _recordingLastAction = action;
            // Each call inserts right after the previous recorded step, so recorded steps keep
            // their order from RecordStartIdx onward and existing steps at or after that index are
            // pushed back.
            MacroActions.Insert(RecordStartIdx + _recordingIdx, action);
            _recordingIdx++;
        }

        /// <summary>
        /// 计算两个操作间的时间间隔，超过5秒自动插入延时动作，否则平分为前后等待
        /// </summary>
        private MacroAction? SetWaitOrDelay(MacroAction lastAction, MacroAction newAction)
        {
            // The gap runs from the previous step's EndTime to the new step's start.
            var interval = newAction.StartTime - lastAction.EndTime;
            // Gaps of 5000 ms or more become a separate delay step; for example, a 6000 ms gap
            // gives a delay with Duration 6000 and zero waits on both neighbours.
            if (interval >= 5000)
            {
                var macroActionDelay = new MacroActionDelay() 
                { 
                    Name = "延时",
                    ActionType = MacroActionType.Delay, 
                    PreWait = 0, 
                    Duration = interval, 
                    PostWait = 0
                };
                lastAction.PostWait = 0;
                newAction.PreWait = 0;
                return macroActionDelay;
            }
            else
            {
                // Shorter gaps are split by integer division; for example, 301 ms gives 150 to
                // each side.
                lastAction.PostWait = interval / 2;
                newAction.PreWait = interval / 2;
                return null;
            }
        }

        #region Disposable
        /// <summary>
        /// Recording is stopped while InputParser is still set, because once the parser is null the
        /// IsRecording setter only shows a message; the later unsubscribe has no effect if the
        /// handler is already detached.
        /// </summary>
        public void Dispose()
        {
            // 停止录制
            if (IsRecording)
            {
                IsRecording = false;
            }
            
            // 清理输入解析器引用
            if (InputParser != null)
            {
                InputParser.GetInput -= GetInput;
                InputParser = null;
            }
            
            // 停止计时器
            _stopwatch.Stop();
        }
        #endregion

        #region Dto Methods

        /// <summary>
        /// Saves the name, index, add direction, mouse-move option and steps; RecordStartIdx,
        /// selection and InputParser are not included.
        /// </summary>
        public MacroTrackViewModelDto ToDto()
        {
            return new MacroTrackViewModelDto
            {
                Name = Name,
                Idx = Idx,
                AddDirection = AddDirection,
                RecordMouseMove = RecordMouseMove,
                MacroActionDtos = MacroActions.Select(a => a.ToDto()).ToList()
            };
        }

        /// <summary>
        /// The returned track has no InputParser, so it cannot record until one is assigned.
        /// </summary>
        public static MacroTrackViewModel FromDto(MacroTrackViewModelDto dto)
        {
            var viewModel = new MacroTrackViewModel();
            viewModel.CopyFrom(dto);
            return viewModel;
        }

        public void CopyFrom(MacroTrackViewModelDto dto)
        {
            Name = dto.Name;
            Idx = dto.Idx;
            AddDirection = dto.AddDirection;
            RecordMouseMove = dto.RecordMouseMove;

            // Existing steps are replaced rather than merged, and they are rebuilt in their saved
            // order. The selection is cleared first, as none of the old steps stays.
            SelectedAction = null;
            MacroActions.Clear();
            foreach (var actionDto in dto.MacroActionDtos)
            {
                MacroActions.Add(MacroAction.FromDto(actionDto));
            }
        }

        #endregion
    }
}
