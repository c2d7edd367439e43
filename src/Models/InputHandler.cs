/*
 * Routes each input event to the overlay elements that should react to it and sets their frame
 * index, offset or rotation. ResetRespondersAndDictionaries first indexes the element list: for
 * each device it records which element positions respond, and for button elements it maps each
 * key, raw key, mouse button or gamepad flag to the positions bound to it. Handle then works in
 * two passes: non-button elements are updated straight from the event, then the event's button is
 * looked up in the matching dictionary and SetButtonState is applied. Elements that hold short
 * presses join a shared set, which a 25 ms dispatcher timer drains, returning each one to frame 0
 * once its hold time has passed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using FancyInput;
using FancyInput.ViewModels;

#nullable enable
namespace FancyInput.Models
{
    /// <summary>
    /// Every constructor ends the same way: it builds or adopts the element list, indexes it, and
    /// then starts the hold timer. Dispose is what stops that timer.
    /// </summary>
    public class InputHandler : IDisposable
    {
        #region Configure
        /// <summary>
        /// This value is static, so every instance shares it. When true, mouse-move elements follow
        /// the cursor's position relative to the screen center. When false, they follow smoothed
        /// raw movement deltas. It also decides whether a stop event resets ball offsets.
        /// </summary>
        public static bool USE_CENTER_MOUSEMOVE = true;
        /// <summary>
        /// This is the sensitivity divisor for mouse movement. In center mode the normalized
        /// position is divided by MOUSE_SENSE / 20.0, so the default of 20 leaves it unchanged and
        /// 10 doubles it. In delta mode the smoothed delta is divided by MOUSE_SENSE directly, so a
        /// delta of 20 already reaches the full radius.
        /// </summary>
        public static int MOUSE_SENSE = 20;
        #endregion

        /// <summary>
        /// This is the highest frame offset within one trigger direction, so each direction owns
        /// TRIGGER_CACHE_RANGE + 1 = 10 consecutive frames. The same value is passed to MakeCache
        /// when trigger elements are indexed.
        /// </summary>
        public const int TRIGGER_CACHE_RANGE = 9;
        /// <summary>
        /// This is the hold timer period in milliseconds. It bounds how late a held press is
        /// cleared. Handle also reuses it as the pull threshold for trigger mode.
        /// </summary>
        public const int BUTTON_TIMER_INTERVAL = 25;
        /// <summary>
        /// This is null only when the handler was built around a single element.
        /// </summary>
        private ElementTreeViewModel? _elementTreeViewModel;
        private ObservableCollection<ElementViewModel> _elementViewModels;
        /// <summary>
        /// For each device, this holds the positions in _elementViewModels of the elements that
        /// react to it. Positions are recorded at indexing time, so ResetRespondersAndDictionaries
        /// must run again whenever the collection is reordered, added to or shrunk.
        /// </summary>
        private Dictionary<InputDevice, List<int>> _respondersIdx;

        /// <summary>
        /// The timer is created at Send priority on the dispatcher of the constructing thread. Its
        /// Tick is where held presses are released.
        /// </summary>
        private DispatcherTimer _buttonTimer;
        public ElementTreeViewModel? ElementTreeViewModel => _elementTreeViewModel;
        public ObservableCollection<ElementViewModel> ElementViewModels => _elementViewModels;
        
        /// <summary>
        /// This sets the size of the smoothing window: the history keeps at most MOUSEMOVE_DEADZONE
        /// + 2 = 12 samples.
        /// </summary>
        public const int MOUSEMOVE_DEADZONE = 10;
        /// <summary>
        /// Holds recent raw (deltaX, deltaY) pairs from mouse-move events, oldest first. The
        /// smoothed values are only used when center mode is off, but the queue is filled on every
        /// movement event.
        /// </summary>
        private Queue<(double,double)> _mouseMoveHistory = new Queue<(double,double)>();
        /// <summary>
        /// Holds the elements shown in their pressed frame whose hold time is still running. It is
        /// a set, so a repeated press only restarts the stopwatch instead of adding a second entry.
        /// </summary>
        private HashSet<ElementViewModel> _buttonRunning = new HashSet<ElementViewModel>();

        /// <summary>
        /// These button lookup tables map a key, raw key, gamepad flag or mouse button to the
        /// positions of all elements bound to it. Several elements can share one input, so each
        /// value is a list.
        /// </summary>
        private Dictionary<FipKeys, List<int>> _keyboardDictionary = new Dictionary<FipKeys, List<int>>();
        private Dictionary<FipRawKeys, List<int>> _rawKeyboardDictionary = new Dictionary<FipRawKeys, List<int>>();
        private Dictionary<FIPGamepadButtonflags, List<int>> _gamepadButtonDictionary = new Dictionary<FIPGamepadButtonflags, List<int>>();
        private Dictionary<System.Windows.Forms.MouseButtons, List<int>> _mouseDictionary = new Dictionary<System.Windows.Forms.MouseButtons, List<int>>();

        /// <summary>
        /// Uses the given tree's ElementViewModels collection as the element list.
        /// </summary>
        public InputHandler(ElementTreeViewModel elementTreeViewModel)
        {
            _elementTreeViewModel = elementTreeViewModel;
            _elementViewModels = _elementTreeViewModel.ElementViewModels;

            _respondersIdx = new Dictionary<InputDevice, List<int>>();
            // This must come after _respondersIdx is created, because the reset clears it before
            // refilling it.
            ResetRespondersAndDictionaries();

            // Checks held presses every BUTTON_TIMER_INTERVAL ms. An element with
            // StopwatchMilliseconds of 100 is cleared on the first tick at or after 100 ms, so it
            // stays visible for between 100 and about 125 ms.
            _buttonTimer = new DispatcherTimer(DispatcherPriority.Send)
            {
                Interval = TimeSpan.FromMilliseconds(BUTTON_TIMER_INTERVAL)
            };
            _buttonTimer.Tick += ButtonTimer_Tick;
            _buttonTimer.Start();
        }

        /// <summary>
        /// Releases held presses whose stopwatch has reached the element's StopwatchMilliseconds.
        /// The frame goes back to 0, and the stopwatch is stopped and zeroed before the element
        /// leaves the set. Elements still within their hold time stay in the set until a later
        /// tick.
        /// </summary>
        private void ButtonTimer_Tick(object? sender, EventArgs e)
        {
            foreach (var elementViewModel in _buttonRunning.ToList()) // _buttonRunning items will be removed, so we make a copy.
            {
                if (elementViewModel.Stopwatch.ElapsedMilliseconds >= elementViewModel.StopwatchMilliseconds)
                {
                    elementViewModel.CurrentSourceIdx = 0;
                    elementViewModel.Stopwatch.Stop();
                    elementViewModel.Stopwatch.Reset();
                    _buttonRunning.Remove(elementViewModel);
                }
            }
        }
        /// <summary>
        /// Wraps one element in a new one-item collection, so indexing, responders and positions
        /// all refer to that single element at position 0.
        /// </summary>
        public InputHandler(ElementViewModel elementViewModel) // This is for the ElementViewPage
        {
            _elementTreeViewModel = null; //Each InputHandler will be used by one element only.
            _elementViewModels = new ObservableCollection<ElementViewModel>() { elementViewModel };

            _respondersIdx = new Dictionary<InputDevice, List<int>>();
            ResetRespondersAndDictionaries();

            _buttonTimer = new DispatcherTimer(DispatcherPriority.Send)
            {
                Interval = TimeSpan.FromMilliseconds(BUTTON_TIMER_INTERVAL)
            };
            _buttonTimer.Tick += ButtonTimer_Tick;
            _buttonTimer.Start();
        }

        /// <summary>
        /// Builds a new tree from the overlay root and image, then uses its element collection.
        /// </summary>
        public InputHandler(OverlayRoot overlayRoot, XImage image )   // This is for the ElementTreePage
        {
            _elementTreeViewModel = new ElementTreeViewModel(overlayRoot, image);
            _elementViewModels = _elementTreeViewModel.ElementViewModels;
            
            _respondersIdx = new Dictionary<InputDevice, List<int>>();
            ResetRespondersAndDictionaries();

            _buttonTimer = new DispatcherTimer(DispatcherPriority.Send)
            {
                Interval = TimeSpan.FromMilliseconds(BUTTON_TIMER_INTERVAL)
            };
            _buttonTimer.Tick += ButtonTimer_Tick;
            _buttonTimer.Start();
        }
        /// <summary>
        /// Builds a tree from an image path and a JSON path, then uses its element collection.
        /// </summary>
        public InputHandler(string pngPath, string jsonPath)  // This is for the InputTest
        {
            _elementTreeViewModel = new ElementTreeViewModel(pngPath, jsonPath);
            _elementViewModels = _elementTreeViewModel.ElementViewModels;

            _respondersIdx = new Dictionary<InputDevice, List<int>>();
            ResetRespondersAndDictionaries();

            _buttonTimer = new DispatcherTimer(DispatcherPriority.Send)
            {
                Interval = TimeSpan.FromMilliseconds(BUTTON_TIMER_INTERVAL)
            };
            _buttonTimer.Tick += ButtonTimer_Tick;
            _buttonTimer.Start();
        }
        /// <summary>
        /// Stops the hold timer so no further ticks run. The tick handler stays attached and the
        /// lookup tables are kept, so Handle still runs afterwards, but held presses are no longer
        /// returned to frame 0.
        /// </summary>
        public void Dispose()
        {
            _buttonTimer.Stop();
        }

        /// <summary>
        /// Rebuilds every lookup from the current element order. Each element's position i goes
        /// into the responder list of every device that can drive it, and button elements also go
        /// into the dictionary for their bound input. Texture elements are skipped. An unknown
        /// element type throws, leaving the tables partly filled.
        /// </summary>
        public void ResetRespondersAndDictionaries()
        {
            _respondersIdx.Clear();
            _keyboardDictionary.Clear();
            _rawKeyboardDictionary.Clear();
            _mouseDictionary.Clear();
            _gamepadButtonDictionary.Clear();

            // Every device gets a list, even an empty one, so Handle can read
            // _respondersIdx[e.Device] without a missing-key check.
            foreach (InputDevice ed in Enum.GetValues(typeof(InputDevice)))
                _respondersIdx[ed] = new List<int>();

            for (int i = 0; i < _elementViewModels.Count; i++)
            {
                ElementViewModel elementViewModel = _elementViewModels[i];
                switch (elementViewModel.ElementType)
                {
                    case ElementType.Texture:
                        break;

                    case ElementType.GamepadPlayerId:
                        _respondersIdx[InputDevice.SDLGuide].Add(i);
                        break;

                    case ElementType.MouseMovement:
                        _respondersIdx[InputDevice.MouseMove].Add(i);
                        break;

                    case ElementType.KeyboardButton:
                        _respondersIdx[InputDevice.Keyboard].Add(i);
                        KeyBoardCodeType keyBoardCodeType = elementViewModel.SelectedKeyBoardButton;

                        // The keyboard choice is matched to FipKeys by enum name, so both enums
                        // must share member names. A name missing from FipKeys throws. A name
                        // missing from FipRawKeys only leaves that element out of the raw table.
                        if (Enum.TryParse(keyBoardCodeType.ToString(), out FipKeys fipKeys))
                        {
                            if (!_keyboardDictionary.ContainsKey(fipKeys))
                            {
                                _keyboardDictionary[fipKeys] = new List<int> { i };
                            }
                            else
                            {
                                _keyboardDictionary[fipKeys].Add(i);
                            }
                        }
                        else
                        {
                            throw new Exception($"{keyBoardCodeType} is not a valid enum name for Type: FipKeys");
                        }
                        if (Enum.TryParse(keyBoardCodeType.ToString(), out FipRawKeys fipRawKeys))
                        {
                            if (!_rawKeyboardDictionary.ContainsKey(fipRawKeys))
                            {
                                _rawKeyboardDictionary[fipRawKeys] = new List<int> { i };
                            }
                            else
                            {
                                _rawKeyboardDictionary[fipRawKeys].Add(i);
                            }
                        }
                        break;

                    case ElementType.MouseButton:
                        _respondersIdx[InputDevice.MouseButton].Add(i);
                        MouseCodeType mouseCodeType = elementViewModel.SelectedMouseButton;
                        // A mouse choice whose name matches no MouseButtons member is left out of
                        // _mouseDictionary without an error.
                        if (Enum.TryParse(mouseCodeType.ToString(), out System.Windows.Forms.MouseButtons mouseButton))
                        {
                            if (!_mouseDictionary.ContainsKey(mouseButton))
                            {
                                _mouseDictionary[mouseButton] = new List<int> { i };
                            }
                            else
                            {
                                _mouseDictionary[mouseButton].Add(i);
                            }
                        }
                        break;

                    // Wheel elements also listen to mouse buttons, because a middle click sets
                    // their frame in Handle.
                    case ElementType.MouseWheel:
                        _respondersIdx[InputDevice.MouseButton].Add(i);
                        _respondersIdx[InputDevice.MouseWheel].Add(i);
                        break;

                    case ElementType.GamepadButton:
                        _respondersIdx[InputDevice.XInputButton].Add(i);
                        _respondersIdx[InputDevice.SDLButton].Add(i);
                        GamepadCodeType gamepadCodeType = elementViewModel.SelectedGamepadButton;
                        string enumString = gamepadCodeType.ToString();
                        // A name with this prefix maps to the same flag as the name without it, so
                        // a hit-box variant and a plain button light up on the same press. A name
                        // that still doesn't parse throws.
                        const string HitBox = "HitBox_";
                        if (enumString.StartsWith(HitBox))
                            enumString = enumString.Substring(HitBox.Length);
                        if (Enum.TryParse(enumString, out FIPGamepadButtonflags gamepadButtonFlag))
                        {
                            if (!_gamepadButtonDictionary.ContainsKey(gamepadButtonFlag))
                            {
                                _gamepadButtonDictionary[gamepadButtonFlag] = new List<int> { i };
                            }
                            else
                            {
                                _gamepadButtonDictionary[gamepadButtonFlag].Add(i);
                            }
                        }
                        else
                        {
                            throw new Exception($"{gamepadCodeType} is not a valid enum name for Type: GamepadButtonFlags");
                        }
                        break;

                    // The D-pad frame comes from the combined flags carried by each button event,
                    // not from the dictionary, so the D-pad only registers for the button devices.
                    case ElementType.DPad:
                        _respondersIdx[InputDevice.XInputButton].Add(i);
                        _respondersIdx[InputDevice.SDLButton].Add(i);
                        break;

                    // Sticks need both kinds of device: button events drive the stick-click frame
                    // and stick events drive the offset.
                    case ElementType.AnalogStick:
                        _respondersIdx[InputDevice.XInputButton].Add(i);
                        _respondersIdx[InputDevice.XInputStick].Add(i);
                        _respondersIdx[InputDevice.SDLButton].Add(i);
                        _respondersIdx[InputDevice.SDLStick].Add(i);
                        break;

                    case ElementType.GamepadTrigger:
                        _respondersIdx[InputDevice.XInputTrigger].Add(i);
                        _respondersIdx[InputDevice.SDLTrigger].Add(i);
                        // Builds the element's frame cache of TRIGGER_CACHE_RANGE size. Handle
                        // later picks frames in blocks of TRIGGER_CACHE_RANGE + 1 per direction.
                        elementViewModel.MakeCache(TRIGGER_CACHE_RANGE);
                        break;
                    default:
                        throw new Exception("Unknown Element Type");
                }
            }
        }
        /// <summary>
        /// Maps the held D-pad directions to a frame index: none 0, left 1, right 2, up 3, down 4,
        /// up-left 5, up-right 6, down-left 7, down-right 8. Left wins over right and up wins over
        /// down, so left+right+up gives 5. Example: flags Down|Right skip the left branch, then the
        /// right branch with down set returns 8.
        /// </summary>
        public int DPadShift(FIPGamepadButtonflags flags)
        {
            bool up = (flags & FIPGamepadButtonflags.Up) == FIPGamepadButtonflags.Up;
            bool down = (flags & FIPGamepadButtonflags.Down) == FIPGamepadButtonflags.Down;
            bool left = (flags & FIPGamepadButtonflags.Left) == FIPGamepadButtonflags.Left;
            bool right = (flags & FIPGamepadButtonflags.Right) == FIPGamepadButtonflags.Right;
            if (left)
            {
                if (!up && !down)
                    return 1;
                else if (up)
                    return 5;
                else if (down)
                    return 7;
                else
                    return 0;
            }
            else if (right)
            {
                if (!up && !down)
                    return 2;
                else if (up)
                    return 6;
                else if (down)
                    return 8;
                else
                    return 0;
            }
            else if (up)
            {
                return 3;
            }
            else if (down)
            {
                return 4;
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// Applies one input event in two passes. Pass one walks the device's responders, skipping
        /// button element types, and sets frames, offsets or angles from the event. Pass two looks
        /// the event's button up in the matching dictionary and calls SetButtonState on every bound
        /// element. If a field the device needs is missing, the method throws. If no element
        /// responds to the device, it returns before either pass.
        /// </summary>
        public void Handle (InputArgs e)
        {
            // This lookup cannot miss, because the reset gives every InputDevice a list. The
            // positions index ElementViewModels as it was at that reset.
            List<int> responders = _respondersIdx[e.Device];
            if (responders.Count == 0)
                return;
            // STEP 1: UPDATE STATE
            // One mouse movement sample per event, however many elements respond to it.
            bool mouseMoveSampled = false;
            // STEP 1.1: UPDATE CURRENT SOURCE INDEX FOR ALL RESPONDING ELEMENTS (responders);
            for (int i = 0; i < responders.Count; i++)
            {
                int idx = responders[i];
                ElementViewModel elementViewModel = ElementViewModels[idx];
                ElementType elementType = elementViewModel.ElementType;

                // STEP 1.1.A: MouseButton, GamepadButton, KeyboardButton are handled in Step 1.2
                if (elementType == ElementType.GamepadButton || elementType == ElementType.KeyboardButton || elementType == ElementType.MouseButton )
                    continue;

                // STEP 1.1.B: Handle the other element types
                switch (e.Device)
                {
                    case InputDevice.Keyboard:
                        break;
                    case InputDevice.MouseWheel:
                        // Any positive value selects frame 2, and zero or a negative value selects
                        // frame 3; for example, 120 gives 2 and -120 gives 3. A StopMove with no
                        // value returns the element to frame 0.
                        if (e.Value != null)
                        {
                            int value = (int)e.Value;
                            elementViewModel.CurrentSourceIdx = value > 0 ? 2 : 3;
                        }
                        else if (e.MoveState != null)
                        {
                            if (e.MoveState == MoveState.StopMove)
                            {
                                elementViewModel.CurrentSourceIdx = 0;
                            }
                        }
                        break;

                    case InputDevice.MouseButton:
                        if (e.MouseButton == null)
                            throw new Exception("e.button should not be null for MouseButton events");
                        if (e.State == null)
                            throw new Exception("e.State should not be null for button events");
                        // Only a middle click changes a wheel element here, using the button
                        // state's numeric value as the frame. Other mouse buttons leave wheel
                        // elements alone.
                        if (e.MouseButton == System.Windows.Forms.MouseButtons.Middle && elementType == ElementType.MouseWheel)
                        {
                            elementViewModel.CurrentSourceIdx = (int)e.State;
                        }
                        break;
                    // Ball elements move through OffsetX and OffsetY, and arrow elements through
                    // RotateAngle. USE_CENTER_MOUSEMOVE decides whether cursor position or
                    // smoothed deltas drive them.
                    case InputDevice.MouseMove:
                        // The controller state should be centered at the start. This function modifies the element's angle.
                        if (e.MoveState == MoveState.StopMove)
                        {
                            // When stopped, go back to the center
                            if (!USE_CENTER_MOUSEMOVE || e.PreventMouseCentering)
                            {
                                // In center mode, a stop keeps the current offsets unless
                                // PreventMouseCentering is set. In delta mode, offsets always go
                                // back to 0, 0. RotateAngle is never reset here, so an arrow keeps
                                // its last direction.
                                elementViewModel.OffsetX = 0;
                                elementViewModel.OffsetY = 0;
                            }
                        }
                        else
                        {
                            // The vector holds raw delta X, raw delta Y, then absolute cursor X
                            // and Y. Any other length throws.
                            if (e.ValueVector == null || e.ValueVector.Length != 4)
                                throw new Exception("e.ValueVector should not be null and have length of 4 for MouseMove events");

                            double rawDeltaX = e.ValueVector[0];
                            double rawDeltaY = e.ValueVector[1];
                            double mouseX = e.ValueVector[2];
                            double mouseY = e.ValueVector[3];

                            // Calculate the smoothed Mouse Displacement
                            double smoothedDeltaX = 0;
                            double smoothedDeltaY = 0;
                            // Calculate the Direction from Mouse Position to Window Center
                            var centerOffsetX = mouseX / RawInputParser.ScreenCenterX - 1;
                            var centerOffsetY = mouseY / RawInputParser.ScreenCenterY - 1;
                            
                            // Every movement sample is recorded once, even in center mode, and
                            // the queue is trimmed to MOUSEMOVE_DEADZONE + 2 entries right after.
                            if (!mouseMoveSampled)
                            {
                                _mouseMoveHistory.Enqueue((rawDeltaX, rawDeltaY));
                                mouseMoveSampled = true;
                            }

                            while (_mouseMoveHistory.Count > MOUSEMOVE_DEADZONE + 2)
                            {
                                _mouseMoveHistory.Dequeue();
                            }
                            var items = _mouseMoveHistory.ToList();
                            // This is a trimmed mean. With more than two samples, the smallest and
                            // largest value of each axis are dropped separately; for example, X
                            // deltas 1, 2, 3, 100 become 2, 3, which average 2.5. With one or two
                            // samples a plain average is used. The queue is never empty here
                            // because a sample was just added.
                            if (items.Count > 2)
                            {
                                var xList = items.Select(item => item.Item1).OrderBy(x => x).ToList();
                                var yList = items.Select(item => item.Item2).OrderBy(y => y).ToList();

                                // Drop the smallest and the largest value
                                xList.RemoveAt(0);
                                xList.RemoveAt(xList.Count - 1);

                                yList.RemoveAt(0);
                                yList.RemoveAt(yList.Count - 1);

                                smoothedDeltaX = xList.Average();
                                smoothedDeltaY = yList.Average();
                            }
                            else
                            {
                                smoothedDeltaX = items.Average(item => item.Item1);
                                smoothedDeltaY = items.Average(item => item.Item2);
                            }

                            switch (elementViewModel.SelectedMouseMoveType)
                            {
                                case MouseMoveType.Arrow:
                                    // In center mode the angle is atan2(vertical, horizontal) of
                                    // the cursor's offset from center, in degrees, plus 90. A
                                    // cursor straight right of center gives 0 + 90 = 90, and one
                                    // straight above gives -90 + 90 = 0. In delta mode the same
                                    // formula uses the smoothed deltas.
                                    var mouseAngle = ((USE_CENTER_MOUSEMOVE ? Math.Atan2(centerOffsetY, centerOffsetX) : Math.Atan2(smoothedDeltaY, smoothedDeltaX)) * 180 / Math.PI) + 90;
                                    elementViewModel.RotateAngle = mouseAngle;
                                    break;
                                case MouseMoveType.Ball:
                                    var radius = elementViewModel.MouseRadius;
                                    // Each axis is clamped to -1..1 before scaling by MouseRadius,
                                    // so the ball never leaves its circle. Example in center mode
                                    // with MOUSE_SENSE 20: a horizontal value of 0.5 and a radius
                                    // of 40 give offsetX 20, which is then multiplied by Scale and
                                    // truncated to an int.
                                    var offsetX = USE_CENTER_MOUSEMOVE ? Math.Clamp(centerOffsetX / (MOUSE_SENSE / 20.0), -1, 1) * radius : Math.Clamp(smoothedDeltaX / MOUSE_SENSE, -1, 1) * radius;
                                    var offsetY = USE_CENTER_MOUSEMOVE ? Math.Clamp(centerOffsetY / (MOUSE_SENSE / 20.0), -1, 1) * radius : Math.Clamp(smoothedDeltaY / MOUSE_SENSE, -1, 1) * radius;
                                    elementViewModel.OffsetX = (int)(offsetX * elementViewModel.Scale);
                                    elementViewModel.OffsetY = (int)(offsetY * elementViewModel.Scale);
                                    break;
                            }
                        }
                        break;
                    case InputDevice.XInputButton:
                    case InputDevice.SDLButton:
                        // Both button devices share this path. The event's user index must equal
                        // the element's GamepadUserIndex, so one pad's presses don't change
                        // another pad's elements.
                        if (e.State == null)
                            throw new Exception("e.State should not be null for button events");
                        if (e.GamepadUserIdx == null)
                            throw new Exception("e.GamepadUserIdx should not be null for GamepadButton events");
                        // Set the "CurrentSourceIdx" based on the element type
                        if (e.GamepadUserIdx == elementViewModel.GamepadUserIndex)
                        {
                            switch (elementType)
                            {
                                case ElementType.AnalogStick:
                                    if (e.Flag == null)
                                        throw new Exception("e.flag should not be null for AnalogStick events");
                                    if (e.State == null)
                                        throw new Exception("e.State should not be null for AnalogStick events");
                                    // A stick-click flag only changes the stick on its own side.
                                    // The frame is the button state's numeric value.
                                    if ((e.Flag == FIPGamepadButtonflags.LeftThumb && elementViewModel.SelectedSide == Side.Left) ||
                                        (e.Flag == FIPGamepadButtonflags.RightThumb && elementViewModel.SelectedSide == Side.Right))
                                        elementViewModel.CurrentSourceIdx = ((int)e.State);
                                    break;
                                case ElementType.DPad:
                                    // DPadShift reads the whole set of held flags from e.Flags, so
                                    // a diagonal shows as soon as the second direction is held.
                                    // Without Flags, the frame is left as it was.
                                    if (e.Flags != null)
                                    {
                                        elementViewModel.CurrentSourceIdx = DPadShift((FIPGamepadButtonflags)e.Flags);
                                    }
                                    break;
                            }
                        }
                        break;
                    case InputDevice.XInputStick:
                    case InputDevice.SDLStick:
                        if (e.GamepadUserIdx == null)
                            throw new Exception("e.GamepadUserIdx should not be null for GamepadButton events");
                        if (e.GamepadUserIdx == elementViewModel.GamepadUserIndex)
                        {
                            if (e.ValueVector == null || e.ValueVector.Length != 2)
                                throw new Exception("e.ValueVector should not be null and have length of 2 for AnalogStick events");
                            var xInput = e.ValueVector[0];
                            var yInput = e.ValueVector[1];
                            if (elementType == ElementType.AnalogStick)
                            {
                                if ((e.Side == Side.Left && elementViewModel.SelectedSide == Side.Left) ||
                                    (e.Side == Side.Right && elementViewModel.SelectedSide == Side.Right))
                                {
                                    // Each axis is scaled into the element's Radius, and the cast
                                    // truncates toward zero; for example, radius 50 and xInput
                                    // 16384 give (int)25.0004 = 25. Y is negated because WPF's Y
                                    // axis grows downward, so pushing the stick up moves the image
                                    // up.
                                    var radius = elementViewModel.Radius;
                                    int offsetX = (int)(xInput / 32767.5 * radius);
                                    int offsetY = -(int)(yInput / 32767.5 * radius);
                                    elementViewModel.OffsetX = offsetX;
                                    elementViewModel.OffsetY = offsetY;
                                }
                            }
                        }
                        break;

                    case InputDevice.XInputTrigger:
                    case InputDevice.SDLTrigger:
                        if (e.GamepadUserIdx == null)
                            throw new Exception("e.GamepadUserIdx should not be null for GamepadButton events");
                        if (e.GamepadUserIdx == elementViewModel.GamepadUserIndex)
                        {
                            if (e.Value == null)
                                throw new Exception("e.Value should not be null for GamepadTrigger events");
                            int value = (int)e.Value;
                            if (elementType == ElementType.GamepadTrigger)
                            {
                                if ((e.Side == Side.Left && elementViewModel.SelectedSide == Side.Left) ||
                                    (e.Side == Side.Right && elementViewModel.SelectedSide == Side.Right))
                                {
                                    // Chooses one of the TRIGGER_CACHE_RANGE + 1 frames for the
                                    // pull, inside the block for the element's direction. Analog
                                    // mode scales 0..255 to 0..9, so a value of 200 gives
                                    // (int)7.06 = 7. Trigger mode is binary: a value of
                                    // BUTTON_TIMER_INTERVAL (25) or more gives 9, and anything
                                    // lower gives 0. With direction Down (2) and value 200 in
                                    // analog mode, the frame is 10 * 1 + 7 = 17.
                                    int cacheRange = TRIGGER_CACHE_RANGE;
                                    int delta = BUTTON_TIMER_INTERVAL;
                                    var isTriggerMode = elementViewModel.IsTriggerMode;
                                    var minIdx = value >= delta ? cacheRange : 0;
                                    var selectedDirection = (int)elementViewModel.SelectedDirection; // Up,Down,Left,Right = 1,2,3,4
                                    var index = isTriggerMode ? minIdx : Math.Min((int)(value / 255.0 * cacheRange), cacheRange);
                                    var shift = (cacheRange+1) * (selectedDirection - 1) + index; // No shift for Up // shift of 10 for Down // shift of 20 for Left // Shift of 30 for Right
                                    elementViewModel.CurrentSourceIdx = shift;
                                }
                            }
                        }
                        break;
                    case InputDevice.SDLGuide:
                        if (e.GamepadUserIdx == null)
                            throw new Exception("e.GamepadUserIdx should not be null for GamepadButton events");
                        if (e.GamepadUserIdx == elementViewModel.GamepadUserIndex)
                        {
                            if (e.State == null)
                                throw new Exception("e.State should not be null for GamepadGuide events");
                            // A pressed guide button shows frame 4. On release, the frame returns
                            // to the one numbered by the element's GamepadUserIndex.
                            if (e.State == ButtonState.Pressed)
                            {
                                elementViewModel.CurrentSourceIdx = 4;
                            }
                            else
                            {
                                elementViewModel.CurrentSourceIdx = (int)elementViewModel.GamepadUserIndex;
                            }
                        }
                        break;
                    default:
                        throw new Exception("Unknown Input Device");
                }
            }

            // Step 1.2: UPDATE CURRENT SOURCE INDEX FOR BUTTON ELEMENTS MAPPED TO THE INPUT

            switch (e.Device)
            {
                // In pass two, only the elements bound to this exact mouse button are updated,
                // through SetButtonState, so several elements can show the same button.
                case InputDevice.MouseButton:
                    if (e.MouseButton == null)
                        throw new Exception("e.button should not be null for MouseButton events");
                    if (e.State == null)
                        throw new Exception("e.State should not be null for MouseButton events");
                    if (_mouseDictionary.ContainsKey((System.Windows.Forms.MouseButtons)e.MouseButton))
                    { 
                        for (int i = 0; i < _mouseDictionary[(System.Windows.Forms.MouseButtons)e.MouseButton].Count; i++)
                        {
                            int idx = _mouseDictionary[(System.Windows.Forms.MouseButtons)e.MouseButton][i];
                            ElementViewModel elementViewModel = ElementViewModels[idx];
                            SetButtonState(elementViewModel, (ButtonState) e.State);
                        }
                    }
                    break;
                // Unlike the keyboard and mouse lookups, gamepad entries are also filtered by user
                // index, because the same flag exists on every pad.
                case InputDevice.XInputButton:
                case InputDevice.SDLButton:
                    if (e.GamepadUserIdx == null)
                        throw new Exception("e.GamepadUserIdx should not be null for GamepadButton events");
                    if (e.Flag == null)
                        throw new Exception("e.flag should not be null for GamepadButton events");
                    if (e.State == null)
                        throw new Exception("e.State should not be null for GamepadButton events");
                    // Update the select images for the controller.
                    if (_gamepadButtonDictionary.ContainsKey((FIPGamepadButtonflags)e.Flag))
                    {
                        for (int i = 0; i < _gamepadButtonDictionary[(FIPGamepadButtonflags)e.Flag].Count; i++)
                        {
                            int idx = _gamepadButtonDictionary[(FIPGamepadButtonflags)e.Flag][i];
                            ElementViewModel elementViewModel = ElementViewModels[idx];
                            if (e.GamepadUserIdx != elementViewModel.GamepadUserIndex)
                                continue;
                            SetButtonState(elementViewModel, (ButtonState)e.State);
                        }
                    }
                    break;
                case InputDevice.Keyboard:
                    if (e.State == null)
                        throw new Exception("e.State should not be null for Keyboard events");
                    if (e.KeyBoardMappingType == null)
                        throw new Exception("e.KeyBoardMappingType should not be null for Keyboard events");
                    // Windows mapping looks up Key in the FipKeys table, and BIOS mapping looks up
                    // RawKey in the FipRawKeys table. An element whose key name has no raw
                    // counterpart only lights up under Windows mapping.
                    switch (e.KeyBoardMappingType)
                    {
                        case KeyBoardMappingType.Windows:
                            if (e.Key == null)
                                throw new Exception("e.Key should not be null for Keyboard events");
                            if (_keyboardDictionary.ContainsKey((FipKeys)e.Key))
                            {
                                for (int i = 0; i < _keyboardDictionary[(FipKeys)e.Key].Count; i++)
                                {
                                    int idx = _keyboardDictionary[(FipKeys)e.Key][i];
                                    ElementViewModel elementViewModel = ElementViewModels[idx];
                                    SetButtonState(elementViewModel, (ButtonState)e.State);
                                }
                            }
                            break;
                        case KeyBoardMappingType.BIOS:
                            if (e.RawKey == null)
                                throw new Exception("e.RawKey should not be null for Keyboard events");
                            if (_rawKeyboardDictionary.ContainsKey((FipRawKeys)e.RawKey))
                            {
                                for (int i = 0; i < _rawKeyboardDictionary[(FipRawKeys)e.RawKey].Count; i++)
                                {
                                    int idx = _rawKeyboardDictionary[(FipRawKeys)e.RawKey][i];
                                    ElementViewModel elementViewModel = ElementViewModels[idx];
                                    SetButtonState(elementViewModel, (ButtonState)e.State);
                                }
                            }
                            break;
                        default:
                            throw new Exception("Unknown KeyBoardMappingType");
                    }
                    break;
                // These devices have no button lookups, so pass one has already done all their
                // work.
                case InputDevice.MouseWheel:  //Mouse
                case InputDevice.MouseMove: //Mouse
                case InputDevice.XInputTrigger: //Xinput
                case InputDevice.XInputStick: //Xinput
                case InputDevice.SDLTrigger: //SDL
                case InputDevice.SDLStick: //SDL
                case InputDevice.SDLGuide: //SDL
                    break;
                default:
                    throw new Exception("Unknown Input Device");
            }
        }

        /// <summary>
        /// Elements without a hold take the state's numeric value as their frame, so both press and
        /// release show. Elements with a hold show frame 1 on press, join the timer set and restart
        /// their stopwatch. Their releases are ignored, and the timer sets frame 0 once
        /// StopwatchMilliseconds has passed since the latest press.
        /// </summary>
        private void SetButtonState(ElementViewModel elementViewModel, ButtonState state)
        {
            if (elementViewModel.UseStopwatch)  // A short press stays visible for a while; the button timer resets it afterwards.
            {
                if (state == ButtonState.Pressed)
                {
                    elementViewModel.CurrentSourceIdx = 1;
                    _buttonRunning.Add(elementViewModel);
                    // Restart rather than Start, so a new press during an active hold measures
                    // from this press.
                    elementViewModel.Stopwatch.Restart();
                    
                }
            }
            else
            {
                elementViewModel.CurrentSourceIdx = (int)state;
            }
        }
    }
}
