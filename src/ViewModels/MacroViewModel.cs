/*
 * Holds one macro's editable state and runs it. The user picks a trigger device and button, either
 * directly or by live detection from the input parser, plus a timing and a mode, and the three
 * action tracks are joined into one sequence when played. Enabling listening first validates the
 * setup. It then creates a command channel and a long-running consumer, and subscribes a
 * translator that turns matching button events into Start or Stop commands according to the mode.
 * The consumer runs at most one playback at a time, each with its own cancellation source, and
 * settings round-trip through a DTO saved as indented JSON.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Threading.Channels;
using Microsoft.Win32;
using FancyInput.Models;
using FancyInput.Views.Controls;
using System.Text.Json;
using MouseButtons = System.Windows.Forms.MouseButtons;
using InputDevice = FancyInput.Models.InputDevice;

namespace FancyInput.ViewModels
{
    /// <summary>
    /// State is shared between the UI and background tasks. _isMacroRunning is written by the
    /// consumer loop, the playback task and StopListenTrigger, and is read by the Toggle
    /// translator. _isMacroListening changes only inside StartListenTrigger and StopListenTrigger,
    /// under _lock.
    /// </summary>
    public class MacroViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Written through the InputParser property so the three tracks always receive the same
        /// parser as the macro.
        /// </summary>
        private InputParser? _inputParser;
        private bool _isSelected;
        private string _name = "宏";
        /// <summary>
        /// Gates only messages sent through LogEventHandler; output and errors forwarded from
        /// actions bypass it.
        /// </summary>
        private bool _enableLog = true;
        public event Action<MacroViewModel, string, OutputLevel>? LogEvent;
        /// <summary>
        /// Devices offered as triggers. Wheel and movement are absent, and detection ignores them
        /// too. The constructor selects the first entry, Keyboard.
        /// </summary>
        public List<InputDevice> TriggerDevices { get; set; } = new List<InputDevice>
        {
            InputDevice.Keyboard,
            InputDevice.MouseButton,
            InputDevice.XInputButton,
            InputDevice.SDLButton,
        };
        private MacroTrackViewModel? _selectedTrack;
        private InputDevice _selectedTriggerDevice;
        private Array? _triggerBindingList;
        private Enum? _selectedTriggerBinding;
        /// <summary>
        /// One remembered button per device kind, so switching the device away and back restores
        /// the earlier choice; SelectedTriggerBinding shows whichever one belongs to the current
        /// device.
        /// </summary>
        private FipRawKeys _selectedTriggerKey;
        private MouseButtons _selectedMouseButton;
        private FIPGamepadButtonflags _selectedGamepadButton = FIPGamepadButtonflags.A;
        private TriggerTiming _selectedTriggerTiming;
        private TriggerMode _selectedTriggerMode;
        /// <summary>
        /// The three tracks always play and are checked in this order: pre, on, then post.
        /// </summary>
        public MacroTrackViewModel PreMacroTrack { get; set; } = new MacroTrackViewModel
        {
            Name = "轨道1",
            Idx = 1,
        };
        public MacroTrackViewModel OnMacroTrack { get; set; } = new MacroTrackViewModel
        {
            Name = "轨道2",
            Idx = 2,
        };
        public MacroTrackViewModel PostMacroTrack { get; set; } = new MacroTrackViewModel
        {
            Name = "轨道3",
            Idx = 3,
        };
        private string _description = string.Empty;
        private string _triggerConditionString = string.Empty;
        private bool _isDetectingInput;
        /// <summary>
        /// Never assigned by the IsMacroListening setter directly; that setter routes through
        /// StartListenTrigger and StopListenTrigger, which own this flag.
        /// </summary>
        private bool _isMacroListening;
        /// <summary>
        /// Recreated on each enable. The translator and the shot commands write to it,
        /// ProcessTriggerAsync is its only reader, and it is completed on disable.
        /// </summary>
        private Channel<TriggerCommand>? _triggerCommandChannel;
        /// <summary>
        /// Cancels the consumer loop; a new one is made on each enable.
        /// </summary>
        private CancellationTokenSource? _listenTriggerCts;
        /// <summary>
        /// Per-playback source: created for each accepted Start, cancelled by Stop or disable, and
        /// disposed by the playback task when it ends.
        /// </summary>
        private CancellationTokenSource? _macroCts;
        /// <summary>
        /// True from the moment the consumer accepts a Start until the playback task finishes;
        /// Toggle reads it to choose between Start and Stop.
        /// </summary>
        private bool _isMacroRunning = false;
        /// <summary>
        /// Minimum total sequence length in ms for Hold and Toggle. With 200, actions of 80 and 90
        /// ms (170 total) are refused.
        /// </summary>
        public int ShortTimeThreshold { get; set; } = 200;

        /// <summary>
        /// Serialises StartListenTrigger and StopListenTrigger so an enable and a disable cannot
        /// interleave.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Selecting the device here fills TriggerBindingList with the keyboard keys and shows the
        /// stored key.
        /// </summary>
        public MacroViewModel()
        {
            // 初始化触发器绑定
            SelectedTriggerDevice = TriggerDevices.First();
        }

        /// <summary>
        /// Forwards to LogEvent only while EnableLog is on.
        /// </summary>
        private void LogEventHandler(string msg, OutputLevel level)
        {
            if (_enableLog)
            {
                LogEvent?.Invoke(this, msg, level);
            }
        }

        /// <summary>
        /// Not gated by EnableLog, so action output and errors always reach LogEvent subscribers.
        /// </summary>
        private void StdOutEventHandler(string msg)
        {
            LogEvent?.Invoke(this, msg, OutputLevel.Info);
        }
        private void StdErrEventHandler(string msg)
        {
            LogEvent?.Invoke(this, msg, OutputLevel.Error);
        }

        /// <summary>
        /// Removes both input handlers before the parser is dropped, because the parser's event
        /// would otherwise still hold delegates to this instance. Stopping listening also cancels
        /// any running playback, and clearing LogEvent releases all subscribers.
        /// </summary>
        public void Dispose()
        {
            if (InputParser != null)
            {
                InputParser.GetInput -= this.InputParser_GetInput;
                InputParser.GetInput -= this.InputParser_MacroCommandTranslator;
            }
            StopListenTrigger();
            // Goes through the property setter, so all three tracks lose their parser as well.
            this.InputParser = null;
            this.PreMacroTrack.Dispose();
            this.OnMacroTrack.Dispose();
            this.PostMacroTrack.Dispose();
            this.LogEvent = null;
        }

        #region Basic
        public InputParser? InputParser
        {
            get => _inputParser;
            set
            {
                _inputParser = value;
                PreMacroTrack.InputParser = value;
                OnMacroTrack.InputParser = value;
                PostMacroTrack.InputParser = value;
            }
        }
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }
        public int Idx { get; set; }
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public bool EnableLog
        {
            get => _enableLog;
            set => SetProperty(ref _enableLog, value);
        }
        /// <summary>
        /// Keeps exactly one track flagged as selected and refreshes TrackVisibility on every
        /// assignment.
        /// </summary>
        public MacroTrackViewModel? SelectedTrack
        {
            get => _selectedTrack;
            set
            {
                if (_selectedTrack != null)
                {
                    _selectedTrack.IsSelected = false;
                }
                if (value != null)
                {
                    value.IsSelected = true;
                }
                // Reassigning the same track keeps its recording state; only a real switch stops
                // recording on the previous track.
                if (_selectedTrack != null && value != _selectedTrack)
                {
                    // 切换轨道时，停止之前轨道的录制状态
                    _selectedTrack.IsRecording = false;
                }
                SetProperty(ref _selectedTrack, value);
                // 这个属性和_selectedTrack完全绑定，_selectedTrack为空就隐藏
                OnPropertyChanged(nameof(TrackVisibility));
            }
        }
        public Visibility TrackVisibility => SelectedTrack == null ? Visibility.Collapsed : Visibility.Visible;
        #endregion

        #region Trigger
        // 触发器设置
        public InputDevice SelectedTriggerDevice
        {
            get => _selectedTriggerDevice;
            // The switch runs even when the value is unchanged, so re-setting the device refreshes
            // the list and the shown binding. XInput and SDL share the gamepad flags enum and the
            // same remembered button.
            set
            {
                SetProperty(ref _selectedTriggerDevice, value);
                switch (value)
                {
                    case InputDevice.Keyboard:
                        TriggerBindingList = Enum.GetValues(typeof(FipRawKeys));
                        SelectedTriggerBinding = SelectedTriggerKey;
                        break;
                    case InputDevice.MouseButton:
                        TriggerBindingList = Enum.GetValues(typeof(MouseButtons));
                        SelectedTriggerBinding = SelectedMouseButton;
                        break;
                    case InputDevice.XInputButton:
                    case InputDevice.SDLButton:
                        TriggerBindingList = Enum.GetValues(typeof(FIPGamepadButtonflags));
                        SelectedTriggerBinding = SelectedGamepadButton;
                        break;

                    // Any other device leaves no list and no selected binding.
                    default:
                        TriggerBindingList = null;
                        SelectedTriggerBinding = null;
                        break;
                }
            }
        }
        public Array? TriggerBindingList
        {
            get => _triggerBindingList;
            set => SetProperty(ref _triggerBindingList, value);
        }
        /// <summary>
        /// A button picked here is stored as the current device's remembered button, which is the
        /// one the trigger matches; null, as when the list is swapped, leaves them unchanged.
        /// </summary>
        public Enum? SelectedTriggerBinding
        {
            get => _selectedTriggerBinding;
            set
            {
                SetProperty(ref _selectedTriggerBinding, value);
                switch (value)
                {
                    case FipRawKeys key: SelectedTriggerKey = key; break;
                    case MouseButtons button: SelectedMouseButton = button; break;
                    case FIPGamepadButtonflags flag: SelectedGamepadButton = flag; break;
                }
            }
        }

        public static Array TriggerKeyList => Enum.GetValues(typeof(FipRawKeys));
        public FipRawKeys SelectedTriggerKey
        {
            get => _selectedTriggerKey;
            set => SetProperty(ref _selectedTriggerKey, value);
        }
        public static Array MouseButtonList => Enum.GetValues(typeof(MouseButtons));
        public MouseButtons SelectedMouseButton
        {
            get => _selectedMouseButton;
            set => SetProperty(ref _selectedMouseButton, value);
        }
        public static Array GamepadButtonList => Enum.GetValues(typeof(FIPGamepadButtonflags));
        public FIPGamepadButtonflags SelectedGamepadButton
        {
            get => _selectedGamepadButton;
            set => SetProperty(ref _selectedGamepadButton, value);
        }
        public static Array TriggerTimingList => Enum.GetValues(typeof(TriggerTiming));
        public TriggerTiming SelectedTriggerTiming
        {
            get => _selectedTriggerTiming;
            // Rejects only the move from Press to Release while the mode is Hold, because Hold
            // starts on press and stops on release. All other changes pass.
            set
            {
                if (_selectedTriggerMode == TriggerMode.Hold &&
                    _selectedTriggerTiming == TriggerTiming.Press &&
                    value == TriggerTiming.Release)
                {
                    LogEventHandler("触发模式为按住时，触发时机不能设置为释放", OutputLevel.Warn);
                    // The notification is posted to the dispatcher instead of raised inline. The
                    // bound control then re-reads the unchanged value after its current update
                    // finishes and snaps back to Press.
                    Application.Current.Dispatcher.BeginInvoke(() => OnPropertyChanged(nameof(SelectedTriggerTiming)));
                    return;
                }
                SetProperty(ref _selectedTriggerTiming, value);
            }
        }
        public static Array TriggerModeList => Enum.GetValues(typeof(TriggerMode));
        public TriggerMode SelectedTriggerMode
        {
            get => _selectedTriggerMode;
            set
            {
                // Switching into Hold forces the timing to Press first. The timing setter's guard
                // only blocks Release, so this correction is accepted; leaving Hold changes
                // nothing.
                if (value == TriggerMode.Hold && _selectedTriggerTiming == TriggerTiming.Release)
                {
                    SelectedTriggerTiming = TriggerTiming.Press;
                    LogEventHandler("触发模式为按住时，触发时机已自动设置为按下", OutputLevel.Warn);
                }
                SetProperty(ref _selectedTriggerMode, value);
            }
        }
        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }
        public string TriggerConditionString
        {
            get => _triggerConditionString;
            set => SetProperty(ref _triggerConditionString, value);
        }
        // 检测键入
        public bool IsDetectingInput
        {
            get => _isDetectingInput;
            set
            {
                // Also notifies the colour and caption that depend on this flag.
                SetProperty(ref _isDetectingInput, value);
                OnPropertyChanged(nameof(DetectBrush));
                OnPropertyChanged(nameof(DetectString));
            }
        }
        public SolidColorBrush DetectBrush
        {
            get
            {
                if (!IsDetectingInput)
                {
                    // Purple while idle and red while detecting; a new brush is built on every
                    // read.
                    return new SolidColorBrush(Color.FromArgb(255, 101, 31, 101));
                }
                else
                {
                    return new SolidColorBrush(Colors.Red);
                }

            }
        }
        public string DetectString
        {
            get
            {
                if (!_isDetectingInput)
                {
                    return "检测";
                }
                else
                {
                    return "检测中...";
                }
            }
        }
        public ICommand DetectCommand => new RelayCommand(Detect);
        /// <summary>
        /// Toggles live detection. Removing the handler before adding it keeps it subscribed at
        /// most once, so repeated clicks cannot make it run twice per event.
        /// </summary>
        public void Detect()
        {
            if (InputParser == null)
            {
                AppMessageBox.Show("输入解析器未初始化，无法检测输入");
                return;
            }
            if (_isDetectingInput)
            {
                IsDetectingInput = false;
                InputParser.GetInput -= this.InputParser_GetInput;
            }
            else
            {
                IsDetectingInput = true;
                InputParser.GetInput -= this.InputParser_GetInput;
                InputParser.GetInput += this.InputParser_GetInput;
            }
        }
        /// <summary>
        /// Takes the first button event from a supported device as the new trigger. Wheel and move
        /// events return early, which leaves detection on until a button arrives.
        /// </summary>
        private void InputParser_GetInput(object? sender, InputArgs e)
        {
            if (InputParser == null)
            {
                return;
            }
            // Each case stores only the button for its own device kind. The device is assigned
            // afterwards so the device setter copies the just-detected button into
            // SelectedTriggerBinding.
            switch (e.Device)
            {
                case InputDevice.Keyboard:
                    if (e.RawKey.HasValue)
                    {
                        SelectedTriggerKey = e.RawKey.Value;
                    }
                    break;
                case InputDevice.MouseButton:
                    if (e.MouseButton.HasValue)
                    {
                        SelectedMouseButton = e.MouseButton.Value;
                    }
                    break;
                case InputDevice.XInputButton:
                case InputDevice.SDLButton:
                    if (e.Flag.HasValue)
                    {
                        SelectedGamepadButton = e.Flag.Value;
                    }
                    break;
                case InputDevice.MouseWheel or InputDevice.MouseMove:
                default:
                    return;
            }
            // 检测到按键后停止检测
            SelectedTriggerDevice = e.Device;
            IsDetectingInput = false;
            InputParser.GetInput -= this.InputParser_GetInput;
        }
        #endregion

        #region Control
        // 开始 这个属性是给触发器的，一次性发送一个启动信号，而非持续
        public ICommand ShotStartCommand => new RelayCommand(() =>
        {
            // While not listening the channel is null and this does nothing; a Start during a
            // running playback only produces a warning in the consumer.
            _triggerCommandChannel?.Writer.TryWrite(TriggerCommand.Start);
        });
        // 停止 这个属性是给触发器的，一次性发送一个停止信号，而非持续
        public ICommand ShotStopCommand => new RelayCommand(() =>
        {
            // The consumer ignores Stop when no playback is running.
            _triggerCommandChannel?.Writer.TryWrite(TriggerCommand.Stop);
        });
        // 启动/关闭监听 启动时开始监听触发器，关闭时停止监听
        public bool IsMacroListening
        {
            get => _isMacroListening;
            // This setter never assigns the field itself. When validation refuses an enable, the
            // notifications below still fire with the old value, so a bound toggle switches back
            // off.
            set
            {
                if (_isMacroListening == value)
                {
                    return;
                }
                // 状态发生变化时，启动或停止监听
                if (value)
                {
                    // Refuses an action sequence that would reproduce the trigger itself. Hold and
                    // Toggle are also refused when they would loop a sequence shorter than
                    // ShortTimeThreshold; Once is exempt from that length check.
                    if (IsTriggerMatchMacro())
                    {
                        AppMessageBox.Show("宏的动作序列中包含触发器的动作，无法启用宏，请修改宏的动作序列或触发器设置");
                    }
                    else if (IsMacroTooShort() && (SelectedTriggerMode == TriggerMode.Hold || SelectedTriggerMode == TriggerMode.Toggle))
                    {
                        AppMessageBox.Show($"当前触发模式下，宏的总时长不可小于{ShortTimeThreshold}ms,请修改宏的动作序列或触发器设置");
                    }
                    else
                    {
                        // The consumer and channel are created before the translator is
                        // subscribed, so the channel already exists when the first command is
                        // written.
                        StartListenTrigger();
                        StartTriggerSource();
                    }
                }
                else
                {
                    // Unsubscribing first stops new commands before the channel is completed and
                    // the tokens are cancelled.
                    StopTriggerSource();
                    StopListenTrigger();
                }

                // Refreshes the lock-out properties that derive from the listening flag.
                OnPropertyChanged(nameof(IsMacroListening));
                OnPropertyChanged(nameof(IsEditable));
                OnPropertyChanged(nameof(Cursor));
                OnPropertyChanged(nameof(Tooltip));
            }
        }
        private void StartTriggerSource()
        {
            if (InputParser == null)
            {
                return;
            }
            InputParser.GetInput += InputParser_MacroCommandTranslator;
        }
        private void StopTriggerSource()
        {
            if (InputParser == null)
            {
                return;
            }
            InputParser.GetInput -= InputParser_MacroCommandTranslator;
        }
        /// <summary>
        /// Runs for every parser input event while listening and converts matching trigger events
        /// into channel commands.
        /// </summary>
        private void InputParser_MacroCommandTranslator(object? sender, InputArgs e)
        {
            if (InputParser == null)
            {
                return;
            }
            switch (SelectedTriggerMode)
            {
                // Sends Start only on the edge that matches the timing. With timing Release,
                // pressing the key does nothing and releasing it sends Start.
                case TriggerMode.Once:
                    if (IsTriggerMatchInputArgs(e, true))
                    {
                        _triggerCommandChannel?.Writer.TryWrite(TriggerCommand.Start);
                    }
                    break;
                // Matches without timing and maps press to Start and release to Stop, so playback
                // lasts as long as the button is held. Any timing other than Press is reported,
                // since the setters keep Hold paired with Press.
                case TriggerMode.Hold:
                    if (SelectedTriggerTiming != TriggerTiming.Press)
                    {
                        StdErrEventHandler("内部错误:按住模式只能设置触发时机为按下");
                        break;
                    }
                    if (!IsTriggerMatchInputArgs(e))
                    {
                        break;
                    }
                    if (e.State == ButtonState.Pressed)
                    {
                        _triggerCommandChannel?.Writer.TryWrite(TriggerCommand.Start);
                    }
                    else if (e.State == ButtonState.Released)
                    {
                        _triggerCommandChannel?.Writer.TryWrite(TriggerCommand.Stop);
                    }
                    break;
                // Each matching edge sends Stop if a playback is running at that moment, otherwise
                // Start.
                case TriggerMode.Toggle:
                    if (!IsTriggerMatchInputArgs(e, true))
                    {
                        break;
                    }
                    if (_isMacroRunning)
                    {
                        _triggerCommandChannel?.Writer.TryWrite(TriggerCommand.Stop);
                    }
                    else
                    {
                        _triggerCommandChannel?.Writer.TryWrite(TriggerCommand.Start);
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// The device must match first, then the button for that device kind is compared. With
        /// includeTiming the event state must also match the timing. For example, a trigger key
        /// with Press receiving a Released event gives false; without includeTiming the same event
        /// matches.
        /// </summary>
        private bool IsTriggerMatchInputArgs(InputArgs e, bool includeTiming = false)
        {
            if (SelectedTriggerDevice != e.Device)
            {
                return false;
            }
            bool isTimingMatch = (includeTiming && SelectedTriggerTiming == TriggerTiming.Press && e.State == ButtonState.Pressed) ||
                                 (includeTiming && SelectedTriggerTiming == TriggerTiming.Release && e.State == ButtonState.Released);
            switch (SelectedTriggerDevice)
            {
                case InputDevice.Keyboard:
                    return (e.RawKey == SelectedTriggerKey) && (!includeTiming || isTimingMatch);
                case InputDevice.MouseButton:
                    return (e.MouseButton == SelectedMouseButton) && (!includeTiming || isTimingMatch);
                // XInput and SDL compare the same gamepad flag, but the device check above still
                // keeps them apart.
                case InputDevice.XInputButton or InputDevice.SDLButton:
                    bool deviceMatch = e.Flag == SelectedGamepadButton;
                    return deviceMatch && (!includeTiming || isTimingMatch);
                default:
                    return false;
            }
        }
        /// <summary>
        /// Decides whether an action would fire the trigger itself. It needs the same device and
        /// the same key or button, and the action must perform the edge the timing listens for:
        /// Down for Press, Up for Release. Only keyboard and mouse-button actions are examined, so
        /// gamepad triggers never match.
        /// </summary>
        private bool IsTriggerMatchAction(MacroAction action)
        {
            // The switched string is not used. Each case is chosen by its exact-type guard, so
            // subclasses of these action types fall through to default and return false.
            switch (action.GetType().ToString())
            {
                case { } when action.GetType() == typeof(MacroActionKeyboardButton):
                    if (action is not MacroActionKeyboardButton buttonAction) { return false; }
                    bool isKeyboardMatch = SelectedTriggerDevice == InputDevice.Keyboard && SelectedTriggerKey == buttonAction.Key;
                    bool isKeyboardEventMatch = (SelectedTriggerTiming == TriggerTiming.Press && buttonAction.Down) || (SelectedTriggerTiming == TriggerTiming.Release && buttonAction.Up);
                    return isKeyboardMatch && isKeyboardEventMatch;
                case { } when action.GetType() == typeof(MacroActionMouseButton):
                    if (action is not MacroActionMouseButton mouseAction) { return false; }
                    bool isMouseMatch = SelectedTriggerDevice == InputDevice.MouseButton && SelectedMouseButton == mouseAction.Button;
                    bool isMouseEventMatch = (SelectedTriggerTiming == TriggerTiming.Press && mouseAction.Down)
                                          || (SelectedTriggerTiming == TriggerTiming.Release && mouseAction.Up);
                    return isMouseMatch && isMouseEventMatch;
                default:
                    break;
            }
            return false;
        }
        /// <summary>
        /// Returns at the first conflicting action found in any of the three tracks.
        /// </summary>
        private bool IsTriggerMatchMacro()
        {
            foreach (var action in PreMacroTrack.MacroActions)
            {
                if (IsTriggerMatchAction(action))
                {
                    return true;
                }
            }
            foreach (var action in OnMacroTrack.MacroActions)
            {
                if (IsTriggerMatchAction(action))
                {
                    return true;
                }
            }
            foreach (var action in PostMacroTrack.MacroActions)
            {
                if (IsTriggerMatchAction(action))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Sums TotalDuration across all tracks. For example, 60 + 70 + 50 = 180 is below 200, so
        /// the result is true; empty tracks sum to 0.
        /// </summary>
        private bool IsMacroTooShort()
        {
            int totalMS = 0;
            for (int i = 0; i < PreMacroTrack.MacroActions.Count; i++)
            {
                totalMS += PreMacroTrack.MacroActions[i].TotalDuration;
            }
            for (int i = 0; i < OnMacroTrack.MacroActions.Count; i++)
            {
                totalMS += OnMacroTrack.MacroActions[i].TotalDuration;
            }
            for (int i = 0; i < PostMacroTrack.MacroActions.Count; i++)
            {
                totalMS += PostMacroTrack.MacroActions[i].TotalDuration;
            }
            return totalMS < ShortTimeThreshold;
        }
        /// <summary>
        /// These three follow _isMacroListening and are re-notified by the IsMacroListening setter;
        /// editing is locked while listening.
        /// </summary>
        public bool IsEditable => !_isMacroListening;
        public Cursor Cursor => _isMacroListening ? Cursors.No : Cursors.Arrow;
        public string? Tooltip => IsMacroListening ? "宏正在运行中，无法编辑" : null;
        #endregion

        /// <summary>
        /// A second call while already listening returns at once under _lock. A fresh unbounded
        /// channel and token are made for every enable, so nothing queued in an earlier session
        /// carries over.
        /// </summary>
        private void StartListenTrigger()
        {
            try
            {
                lock (_lock)
                {
                    if (_isMacroListening)
                    {
                        return;
                    }
                    _triggerCommandChannel = Channel.CreateUnbounded<TriggerCommand>();
                    _listenTriggerCts = new CancellationTokenSource();
                    // StartNew with an async delegate yields a task of a task, and Unwrap gives
                    // the task for the whole loop. The token here only stops the start if it is
                    // already cancelled; the loop watches it through ReadAllAsync. Failures are
                    // caught inside ProcessTriggerAsync.
                    _ = Task.Factory.StartNew(
                        ProcessTriggerAsync,
                        _listenTriggerCts.Token,
                        TaskCreationOptions.LongRunning,
                        TaskScheduler.Default
                    ).Unwrap();
                    // Set only after the consumer has been launched.
                    _isMacroListening = true;
                    LogEventHandler($"已启用宏:({Name})",OutputLevel.Success);
                }
            }
            catch (Exception ex)
            {
                StdErrEventHandler("启用宏时发生异常: " + ex.Message);
            }
        }
        /// <summary>
        /// Cancelling the listen token ends the consumer loop, and completing the writer makes
        /// later TryWrite calls return false. Cancelling _macroCts asks a running playback to stop.
        /// _isMacroRunning is cleared here rather than waiting for the playback task's finally.
        /// </summary>
        private void StopListenTrigger()
        {
            try
            {
                lock (_lock)
                {
                    if (!_isMacroListening)
                    {
                        return;
                    }
                    _listenTriggerCts?.Cancel();
                    _triggerCommandChannel?.Writer.TryComplete();
                    _isMacroListening = false;
                    if (_macroCts != null && !_macroCts.IsCancellationRequested)
                    {
                        // The playback task disposes its own source when it ends, which can happen
                        // just before this cancel, so ObjectDisposedException is ignored.
                        try
                        {
                            _macroCts.Cancel();
                        }
                        catch (ObjectDisposedException) { }
                    }
                    _isMacroRunning = false;
                }
            }
            catch (Exception ex)
            {
                StdErrEventHandler("禁用宏时发生异常: " + ex.Message);
            }
        }
        /// <summary>
        /// The channel's single reader, so commands are handled one at a time in the order written.
        /// Start while idle launches a playback, Stop while running cancels it, and Start while
        /// running only warns. Stop while idle matches no branch and is dropped.
        /// </summary>
        private async Task ProcessTriggerAsync()
        {
            try
            {
                await foreach (var command in _triggerCommandChannel!.Reader.ReadAllAsync(_listenTriggerCts!.Token))
                {
                    if (!_isMacroRunning && command == TriggerCommand.Start)
                    {
                        _isMacroRunning = true;
                        // A new source for each playback. The mode is copied too, so changing
                        // SelectedTriggerMode later does not alter the running sequence.
                        _macroCts = new CancellationTokenSource();
                        // 捕获当前的_macroCts引用，避免在后续操作中被覆盖
                        var localCts = _macroCts;
                        var macroToken = _macroCts.Token;
                        var triggerMode = SelectedTriggerMode;
                        // Playback runs on the thread pool and is not awaited, so the loop keeps
                        // reading and a Stop can cancel the sequence mid-run. The finally clears
                        // the running flag and disposes the captured source even if Play throws.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await Play(triggerMode, macroToken);
                            }
                            finally
                            {
                                _isMacroRunning = false;
                                localCts?.Dispose();
                            }
                        });
                    }
                    else if (_isMacroRunning && command == TriggerCommand.Stop)
                    {
                        // The playback task may have just ended and disposed its source.
                        try
                        {
                            _macroCts?.Cancel();
                        }
                        catch (ObjectDisposedException) { }
                    }
                    else if (_isMacroRunning && command == TriggerCommand.Start)
                    {
                        LogEventHandler($"宏:({Name})的动作序列正在执行中，请等待执行完成或停止后再尝试启动", OutputLevel.Warn);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelling the listen token surfaces here and is logged as the macro being
                // disabled; any other exception ends the loop with an error log.
                LogEventHandler($"已禁用宏:({Name})", OutputLevel.Success);
            }
            catch
            {
                LogEventHandler($"宏:({Name})监听触发器时发生异常", OutputLevel.Error);
            }
        }
        /// <summary>
        /// Copies the three tracks into one list at the start, pre then on then post, so the order
        /// is fixed for this run. resultCode holds the last MacroActionPlayer.Run result and
        /// selects the final log message.
        /// </summary>
        private async Task Play(TriggerMode triggerMode, CancellationToken cancellationToken)
        {
            // 获取工作目录
            string workingDirectory = AppDomain.CurrentDomain.BaseDirectory;

            // 创建完整的动作列表
            var allMacroActions = new List<MacroAction>();
            for (int i = 0; i < PreMacroTrack.MacroActions.Count; i++)
            {
                allMacroActions.Add(PreMacroTrack.MacroActions[i]);
            }
            for (int i = 0; i < OnMacroTrack.MacroActions.Count; i++)
            {
                allMacroActions.Add(OnMacroTrack.MacroActions[i]);
            }
            for (int i = 0; i < PostMacroTrack.MacroActions.Count; i++)
            {
                allMacroActions.Add(PostMacroTrack.MacroActions[i]);
            }

            // 执行动作序列
            int resultCode = MacroActionPlayer.SUCCESS;
            switch (triggerMode)
            {
                // Runs each action once and stops at the first nonzero result. Only successful
                // actions are logged, with their wall-clock duration.
                case TriggerMode.Once:
                    // once模式：只执行一次完整序列
                    for (int i = 0; i < allMacroActions.Count; i++)
                    {
                        var macroAction = allMacroActions[i];
                        var startTime = DateTime.Now;
                        resultCode = await MacroActionPlayer.Run(macroAction, StdOutEventHandler, StdErrEventHandler, workingDirectory, cancellationToken);
                        var duration = DateTime.Now - startTime;
                        if (resultCode != MacroActionPlayer.SUCCESS)
                        {
                            break;
                        }
                        else
                        {
                            LogEventHandler($"({macroAction.Name})已执行,耗时 {duration.TotalMilliseconds} ms", OutputLevel.Success);
                        }
                    }
                    break;
                case TriggerMode.Hold:
                case TriggerMode.Toggle:
                    // hold/toggle模式：无限循环直到被取消
                    bool shouldStop = false;

                    // An empty sequence exits at once with EMPTY_ACTIONS_EXIT instead of spinning
                    // in the loop.
                    if (allMacroActions.Count == 0)
                    {
                        resultCode = MacroActionPlayer.EMPTY_ACTIONS_EXIT;
                        shouldStop = true;
                    }

                    int iterCount = 0;
                    // Repeats the whole sequence until an action returns nonzero or cancellation
                    // hits the pause. iterCount counts passes from 1 for the log, so the third
                    // pass logs 第3次循环.
                    while (!shouldStop)
                    {
                        iterCount++;
                        for (int i = 0; i < allMacroActions.Count; i++)
                        {
                            var macroAction = allMacroActions[i];
                            var startTime = DateTime.Now;
                            resultCode = await MacroActionPlayer.Run(macroAction, StdOutEventHandler, StdErrEventHandler, workingDirectory, cancellationToken);
                            var duration = DateTime.Now - startTime;
                            if (resultCode == MacroActionPlayer.SUCCESS)
                            {
                                LogEventHandler($"第{iterCount}次循环,({macroAction.Name})已执行,耗时 {duration.TotalMilliseconds} ms", OutputLevel.Success);
                            }
                            else
                            {
                                shouldStop = true;
                                break;
                            }
                        }
                        try
                        {
                            // 防止循环过于频繁的小延迟
                            if (!shouldStop && !cancellationToken.IsCancellationRequested)
                            {
                                // The 10 ms pause takes the token, so a cancellation between
                                // passes ends the loop in the catch below.
                                await Task.Delay(10, cancellationToken);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            shouldStop = true;
                            resultCode = MacroActionPlayer.CANCELLED;
                        }
                    }
                    break;
            }
            // 处理执行结果
            switch (resultCode)
            {
                // Only these four codes produce a final message; any other result ends silently.
                case MacroActionPlayer.SUCCESS:
                    LogEventHandler($"宏:({Name})的动作序列已执行完成", OutputLevel.Success);
                    break;
                case MacroActionPlayer.FAILED:
                    LogEventHandler($"宏:({Name})的动作序列执行失败", OutputLevel.Error);
                    break;
                case MacroActionPlayer.CANCELLED:
                    LogEventHandler($"宏:({Name})的动作序列已取消", OutputLevel.Warn);
                    break;
                case MacroActionPlayer.EMPTY_ACTIONS_EXIT:
                    LogEventHandler($"宏:({Name})的动作序列为空, 已退出", OutputLevel.Success);
                    break;
                default:
                    break;
            }
        }

        #region MacroConfig
        public ICommand SaveCommand => new RelayCommand(Save);
        public ICommand LoadCommand => new RelayCommand(Load);
        /// <summary>
        /// The dialog proposes Name plus .fipm as the file name; cancelling it returns without
        /// writing anything.
        /// </summary>
        private void Save()
        {
            try
            {
                var saveDialog = new SaveFileDialog
                {
                    Filter = "宏文件 (*.fipm)|*.fipm|所有文件 (*.*)|*.*",
                    DefaultExt = ".fipm",
                    FileName = Name + ".fipm"
                };

                if (saveDialog.ShowDialog() != true)
                    return;

                SaveToFile(saveDialog.FileName);
            }
            catch (Exception ex)
            {
                LogEventHandler("保存宏失败: " + ex.Message, OutputLevel.Error);
            }
        }
        /// <summary>
        /// Cancelling the dialog returns without touching the current macro.
        /// </summary>
        private void Load()
        {
            try
            {
                var openDialog = new OpenFileDialog
                {
                    Filter = "宏文件 (*.fipm)|*.fipm|所有文件 (*.*)|*.*",
                    DefaultExt = ".fipm"
                };

                if (openDialog.ShowDialog() != true)
                    return;

                LoadFromFile(openDialog.FileName);
            }
            catch (Exception ex)
            {
                LogEventHandler("加载宏失败: " + ex.Message, OutputLevel.Error);
            }
        }
        /// <summary>
        /// Reads the whole file and deserializes a DTO. A null result is logged as an error and
        /// leaves the macro unchanged. Read, parse and copy exceptions are logged rather than
        /// thrown. Returns whether the macro was loaded.
        /// </summary>
        public bool LoadFromFile(string filePath)
        {
            try
            {
                string json = System.IO.File.ReadAllText(filePath);
                var macro = JsonSerializer.Deserialize<MacroViewModelDto>(json);

                if (macro == null)
                {
                    LogEventHandler("加载失败: 文件内容为空或格式不正确", OutputLevel.Error);
                    return false;
                }
                CopyFrom(macro);

                LogEventHandler($"宏 \"{Name}\" 已从 {filePath} 加载", OutputLevel.Success);
                return true;
            }
            catch (Exception ex)
            {
                LogEventHandler("加载宏失败: " + ex.Message, OutputLevel.Error);
                return false;
            }
        }
        /// <summary>
        /// Writes ToDto as indented JSON and replaces any existing file at the path; errors are
        /// logged, not thrown.
        /// </summary>
        public void SaveToFile(string filePath)
        {
            try
            {
                var dto = ToDto();
                string json = JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true });

                System.IO.File.WriteAllText(filePath, json);

                LogEventHandler($"宏 \"{Name}\" 已保存到: {filePath}", OutputLevel.Success);
            }
            catch (Exception ex)
            {
                LogEventHandler("保存宏失败: " + ex.Message, OutputLevel.Error);
            }
        }
        /// <summary>
        /// Copies into this instance and keeps its existing tracks, parser and subscribers.
        /// Per-device buttons are assigned before SelectedTriggerDevice so the device setter shows
        /// the loaded button. The mode is set before the timing, so the Hold check on the timing
        /// applies against the loaded mode.
        /// </summary>
        public void CopyFrom(MacroViewModelDto dto)
        {
            this.Name = dto.Name;
            this.Idx = dto.Idx;
            this.Description = dto.Description;
            this.TriggerConditionString = dto.TriggerConditionString;
            this.SelectedTriggerKey = dto.SelectedTriggerKey;
            this.SelectedMouseButton = dto.SelectedMouseButton;
            this.SelectedGamepadButton = dto.SelectedGamepadButton;
            this.SelectedTriggerDevice = dto.SelectedTriggerDevice;
            this.SelectedTriggerMode = dto.SelectedTriggerMode;
            this.SelectedTriggerTiming = dto.SelectedTriggerTiming;
            this.ShortTimeThreshold = dto.ShortTimeThreshold;
            this.EnableLog = dto.EnableLog;

            // Each track replaces its own contents from its DTO.
            this.PreMacroTrack.CopyFrom(dto.PreMacroTrackDto);
            this.OnMacroTrack.CopyFrom(dto.OnMacroTrackDto);
            this.PostMacroTrack.CopyFrom(dto.PostMacroTrackDto);
        }

        /// <summary>
        /// Snapshot of the settings and tracks for JSON. Runtime state such as the parser, the
        /// listening and running flags, the selected track and log subscribers is not included.
        /// </summary>
        public MacroViewModelDto ToDto()
        {
            return new MacroViewModelDto
            {
                Name = this.Name,
                Idx = this.Idx,
                Description = this.Description,
                TriggerConditionString = this.TriggerConditionString,

                SelectedTriggerDevice = this.SelectedTriggerDevice,
                SelectedTriggerKey = this.SelectedTriggerKey,
                SelectedMouseButton = this.SelectedMouseButton,
                SelectedGamepadButton = this.SelectedGamepadButton,
                SelectedTriggerTiming = this.SelectedTriggerTiming,
                SelectedTriggerMode = this.SelectedTriggerMode,

                ShortTimeThreshold = this.ShortTimeThreshold,
                EnableLog = this.EnableLog,
                PreMacroTrackDto = this.PreMacroTrack.ToDto(),
                OnMacroTrackDto = this.OnMacroTrack.ToDto(),
                PostMacroTrackDto = this.PostMacroTrack.ToDto()
            };
        }

        // 静态工厂方法：从DTO创建ViewModel
        public static MacroViewModel FromDto(MacroViewModelDto dto)
        {
            // The constructor runs first and selects Keyboard. The initializer then assigns in the
            // listed order, with buttons before the device and the mode before the timing as in
            // CopyFrom. The default tracks are replaced by new ones built from the DTOs, and no
            // InputParser is attached.
            return new MacroViewModel
            {
                Name = dto.Name,
                Idx = dto.Idx,
                Description = dto.Description,
                TriggerConditionString = dto.TriggerConditionString,

                SelectedTriggerKey = dto.SelectedTriggerKey,
                SelectedMouseButton = dto.SelectedMouseButton,
                SelectedGamepadButton = dto.SelectedGamepadButton,
                SelectedTriggerDevice = dto.SelectedTriggerDevice,
                SelectedTriggerMode = dto.SelectedTriggerMode,
                SelectedTriggerTiming = dto.SelectedTriggerTiming,

                ShortTimeThreshold = dto.ShortTimeThreshold,
                EnableLog = dto.EnableLog,

                PreMacroTrack = MacroTrackViewModel.FromDto(dto.PreMacroTrackDto),
                OnMacroTrack = MacroTrackViewModel.FromDto(dto.OnMacroTrackDto),
                PostMacroTrack = MacroTrackViewModel.FromDto(dto.PostMacroTrackDto)
            };
        }
        #endregion
    }
}
