/*
 * Finds the virtual-controller client library at runtime by reflection, creates an Xbox 360 target
 * from it, connects it and relays button, trigger and stick input to it. Initialize resolves the
 * client type and caches the controller's methods and enum types in fields. The instance counts as
 * usable only when the button, axis, slider and submit methods are all found. Every input method
 * first calls EnsureInitialized, which retries Initialize when needed, then sets one or more
 * values and ends with a single SubmitReport call. Disconnect and Dispose clear the initialized
 * flag and reset Index to -1, and one shared instance serves the whole program.
 */
using System;
using System.Linq;
using System.Reflection;

namespace FancyInput.Models
{
    /// <summary>
    /// Manages the ViGEm Virtual Controller for joypad mode (Nefarius.ViGEm reflection).
    /// </summary>
    public sealed class VirtualControllerManager : IDisposable
    {
        /// <summary>
        /// Lazy in its default mode builds the single instance on the first read of Instance, even
        /// when several threads reach it together. The private constructor keeps other code from
        /// creating more instances.
        /// </summary>
        private static readonly Lazy<VirtualControllerManager> _instance =
            new Lazy<VirtualControllerManager>(() => new VirtualControllerManager());

        public static VirtualControllerManager Instance => _instance.Value;

        /// <summary>
        /// Typed as object because the library's types are known only through reflection; both stay
        /// null until Initialize gets that far.
        /// </summary>
        private object? _client;
        private object? _controller;
        /// <summary>
        /// Handles cached by Initialize so that input calls invoke them without looking them up
        /// again; they stay null when the library or a member is missing.
        /// </summary>
        private MethodInfo? _connectMethod;
        private MethodInfo? _disconnectMethod;
        private MethodInfo? _setButtonStateMethod;
        private MethodInfo? _setAxisValueMethod;
        private MethodInfo? _setSliderValueMethod;
        private MethodInfo? _submitReportMethod;
        private PropertyInfo? _userIndexProperty;
        private Type? _xboxButtonEnumType;
        private Type? _xboxAxisEnumType;
        private Type? _xboxSliderEnumType;
        /// <summary>
        /// Set only at the end of a fully successful Initialize and cleared by Disconnect;
        /// IsAvailable simply exposes it.
        /// </summary>
        private bool _initialized;

        public bool IsAvailable => _initialized;

        // Virtual controller slot index (0-based). -1 until we know.
        public int Index { get; private set; } = -1;

        private VirtualControllerManager() { }

        /// <summary>
        /// PlugIn returns true at once if already connected, and Unplug does nothing when not
        /// connected.
        /// </summary>
        public bool PlugIn() => Initialize();
        public void Unplug() => Disconnect();

        /// <summary>
        /// Initializes ViGEm and plugs in an Xbox 360 virtual controller.
        /// </summary>
        public bool Initialize()
        {
            // Once connected, repeated calls return here and run no reflection again.
            if (_initialized) return true;
            try
            {
                Type? clientType = ResolveViGEmClientType();
                if (clientType == null) return false;

                // A client left by Unplug or a failed attempt is disposed before it is replaced.
                (_client as IDisposable)?.Dispose();
                // Uses the client's public parameterless constructor; an exception thrown inside
                // it reaches the catch below as a TargetInvocationException, and Initialize
                // returns false.
                _client = Activator.CreateInstance(clientType);

                MethodInfo? createXbox = FindMethod(clientType, "CreateXbox360Controller", 0);
                if (createXbox == null) return false;

                _controller = createXbox.Invoke(_client, null);
                if (_controller == null) return false;

                Type controllerType = _controller.GetType();
                // Connect and Disconnect are optional: if absent they stay null, and the ?. calls
                // skip them.
                _connectMethod = controllerType.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(m => m.Name == "Connect" && m.GetParameters().Length == 0);
                _disconnectMethod = controllerType.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(m => m.Name == "Disconnect" && m.GetParameters().Length == 0);
                // The enum types are read from the controller's own assembly by full name, so the
                // parameter-type checks below compare against exactly the types that assembly
                // declares.
                _xboxButtonEnumType = controllerType.Assembly.GetType("Nefarius.ViGEm.Client.Targets.Xbox360.Xbox360Button");
                _xboxAxisEnumType = controllerType.Assembly.GetType("Nefarius.ViGEm.Client.Targets.Xbox360.Xbox360Axis");
                _xboxSliderEnumType = controllerType.Assembly.GetType("Nefarius.ViGEm.Client.Targets.Xbox360.Xbox360Slider");
                // Matching on parameter types as well as name picks only the (button, bool)
                // overload; if no such overload exists, the field stays null and Initialize fails
                // at the check below.
                _setButtonStateMethod = controllerType.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(m => m.Name == "SetButtonState" && m.GetParameters().Length == 2 &&
                                        _xboxButtonEnumType != null &&
                                        m.GetParameters()[0].ParameterType == _xboxButtonEnumType &&
                                        m.GetParameters()[1].ParameterType == typeof(bool));
                _setAxisValueMethod = controllerType.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(m => m.Name == "SetAxisValue" && m.GetParameters().Length == 2 &&
                                        _xboxAxisEnumType != null &&
                                        m.GetParameters()[0].ParameterType == _xboxAxisEnumType &&
                                        m.GetParameters()[1].ParameterType == typeof(short));
                _setSliderValueMethod = controllerType.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(m => m.Name == "SetSliderValue" && m.GetParameters().Length == 2 &&
                                        _xboxSliderEnumType != null &&
                                        m.GetParameters()[0].ParameterType == _xboxSliderEnumType &&
                                        m.GetParameters()[1].ParameterType == typeof(byte));
                _submitReportMethod = FindMethod(controllerType, "SubmitReport", 0);
                _userIndexProperty = controllerType.GetProperty("UserIndex", BindingFlags.Instance | BindingFlags.Public);

                // Every input method needs these four and invokes them with the null-forgiving
                // operator; Connect, Disconnect and UserIndex are not required.
                if (_setButtonStateMethod == null || _setAxisValueMethod == null || _setSliderValueMethod == null || _submitReportMethod == null)
                    return false;

                // Connect (plug in) the controller so it appears as a real device.
                _connectMethod?.Invoke(_controller, null);

                // Try to populate Index from UserIndex if available.
                UpdateControllerIndex();

                _initialized = true;
                return true;
            }
            catch (Exception)
            {
                // Any exception above, including one from Connect, leaves the manager unavailable,
                // so callers get false rather than an exception.
                _initialized = false;
                return false;
            }
        }

        public void Disconnect()
        {
            if (!_initialized) return;
            // Errors from the library's Disconnect are swallowed so the local state is still
            // reset.
            try { _disconnectMethod?.Invoke(_controller, null); } catch { }
            _initialized = false;
            Index = -1;
        }

        /// <summary>
        /// Press or release a virtual Xbox button.
        /// </summary>
        public void SetButton(FIPGamepadButtonflags flag, bool pressed)
        {
            // If not connected, one connect attempt is made; if it fails, the call throws instead
            // of invoking null handles.
            EnsureInitialized();
            if (!IsAvailable) throw new NotSupportedException("Virtual controller not available.");
            // Pairs each flag with the library member name, which ParseEnum resolves on every
            // call.
            var map = new[] {
                (FIPGamepadButtonflags.Up,            "Up"),
                (FIPGamepadButtonflags.Down,          "Down"),
                (FIPGamepadButtonflags.Left,          "Left"),
                (FIPGamepadButtonflags.Right,         "Right"),
                (FIPGamepadButtonflags.Start,         "Start"),
                (FIPGamepadButtonflags.Back,          "Back"),
                (FIPGamepadButtonflags.LeftThumb,     "LeftThumb"),
                (FIPGamepadButtonflags.RightThumb,    "RightThumb"),
                (FIPGamepadButtonflags.LeftShoulder,  "LeftShoulder"),
                (FIPGamepadButtonflags.RightShoulder, "RightShoulder"),
                (FIPGamepadButtonflags.A,             "A"),
                (FIPGamepadButtonflags.B,             "B"),
                (FIPGamepadButtonflags.X,             "X"),
                (FIPGamepadButtonflags.Y,             "Y"),
            };
            // Apply each mapped button individually. Only set for flags present in `flag`.
            foreach (var (f, name) in map)
            {
                // HasFlag lets one call press or release several buttons: flag = A | B with
                // pressed = true sets both A and B and then sends one report, while buttons not in
                // flag are not touched by this call.
                if (flag.HasFlag(f))
                {
                    var buttonEnum = ParseEnum(_xboxButtonEnumType, name);
                    _setButtonStateMethod!.Invoke(_controller, new object[] { buttonEnum, pressed });
                }
            }
            // One report is submitted after all matched buttons are set, even when no flag
            // matched.
            _submitReportMethod!.Invoke(_controller, null);
        }

        /// <summary>
        /// Set an analog trigger value on the virtual controller.
        /// </summary>
        public void SetTrigger(int triggerValue, Side side)
        {
            EnsureInitialized();
            if (!IsAvailable) throw new NotSupportedException("Virtual controller not available.");
            // Out-of-range input is clamped, not rejected: 300 becomes 255 and -5 becomes 0, so
            // the byte cast never wraps.
            byte value = (byte)Math.Clamp(triggerValue, 0, 255);
            // Any side other than Left selects the right trigger.
            string name = side == Side.Left ? "LeftTrigger" : "RightTrigger";
            var sliderEnum = ParseEnum(_xboxSliderEnumType, name);
            _setSliderValueMethod!.Invoke(_controller, new object[] { sliderEnum, value });
            _submitReportMethod!.Invoke(_controller, null);
        }

        /// <summary>
        /// Set analog stick position on the virtual controller.
        /// </summary>
        public void SetStick(int x, int y, Side side)
        {
            EnsureInitialized();
            if (!IsAvailable) throw new NotSupportedException("Virtual controller not available.");
            // Clamping before the cast keeps the sign: x = 40000 becomes 32767, whereas an
            // unchecked cast would give -25536.
            short sx = (short)Math.Clamp(x, -32768, 32767);
            short sy = (short)Math.Clamp(y, -32768, 32767);
            // As with triggers, any side other than Left drives the right stick; both axes are set
            // before one report is submitted.
            if (side == Side.Left)
            {
                var axisX = ParseEnum(_xboxAxisEnumType, "LeftThumbX");
                var axisY = ParseEnum(_xboxAxisEnumType, "LeftThumbY");
                _setAxisValueMethod!.Invoke(_controller, new object[] { axisX, sx });
                _setAxisValueMethod!.Invoke(_controller, new object[] { axisY, sy });
            }
            else
            {
                var axisX = ParseEnum(_xboxAxisEnumType, "RightThumbX");
                var axisY = ParseEnum(_xboxAxisEnumType, "RightThumbY");
                _setAxisValueMethod!.Invoke(_controller, new object[] { axisX, sx });
                _setAxisValueMethod!.Invoke(_controller, new object[] { axisY, sy });
            }
            _submitReportMethod!.Invoke(_controller, null);
        }

        private void EnsureInitialized()
        {
            if (_initialized) return;
            Initialize();
        }

        /// <summary>
        /// Index becomes -1 when the property is missing, returns a non-int such as null, or
        /// throws. A nullable int with a value boxes to int and matches, so a value of 0 gives slot
        /// 0.
        /// </summary>
        private void UpdateControllerIndex()
        {
            try
            {
                if (_controller == null || _userIndexProperty == null)
                {
                    Index = -1;
                    return;
                }

                var val = _userIndexProperty.GetValue(_controller);
                if (val is int i)
                {
                    Index = i;
                }
                else
                {
                    Index = -1;
                }
            }
            catch
            {
                Index = -1;
            }
        }

        private static Type? ResolveViGEmClientType()
        {
            // Tries three lookups in order: types already loaded in the AppDomain, then loading
            // the assembly by name, then loading the DLL from the application folder. The first
            // lookup that yields the type wins.
            const string clientTypeName = "Nefarius.ViGEm.Client.ViGEmClient";
            var t = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetTypesSafe())
                .FirstOrDefault(x => x.FullName == clientTypeName);
            if (t != null) return t;

            try
            {
                // Load failures, such as the assembly not being found, are ignored so the next
                // lookup is tried.
                var asm = Assembly.Load("Nefarius.ViGEm.Client");
                var t2 = asm.GetType(clientTypeName);
                if (t2 != null)
                    return t2;
            }
            catch (Exception)
            {
                // Ignore.
            }

            try
            {
                // AppContext.BaseDirectory is the application's folder, and the file is loaded
                // only if it exists there.
                var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Nefarius.ViGEm.Client.dll");
                if (System.IO.File.Exists(path))
                {
                    var asm = Assembly.LoadFrom(path);
                    var t3 = asm.GetType(clientTypeName);
                    if (t3 != null)
                        return t3;
                }
            }
            catch (Exception)
            {
                // Ignore.
            }

            // A null result makes Initialize return false, leaving the manager unavailable.
            return null;
        }

        /// <summary>
        /// First looks for a public static field by case-insensitive name. Real enum members are
        /// such fields, and so are static members on a class, so both kinds of type work, and "a"
        /// would still match a member named A. Enum.Parse, also case-insensitive, is the fallback
        /// only when the type is a real enum.
        /// </summary>
        private static object ParseEnum(Type? enumType, string name)
        {
            if (enumType == null) throw new NotSupportedException("Virtual controller enum type is unavailable.");

            var fieldMatch = enumType.GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (fieldMatch != null)
            {
                var value = fieldMatch.GetValue(null);
                if (value != null)
                    return value;
            }

            if (enumType.IsEnum)
                return Enum.Parse(enumType, name, true);

            throw new NotSupportedException($"Type '{enumType.FullName}' does not expose a usable member named '{name}'.");
        }

        public void Dispose()
        {
            // Disconnects first, while the controller reference is still held. The client is then
            // disposed, which closes its driver handle, and the references are dropped; the flag
            // is cleared, so a later Initialize creates a new client and controller.
            Disconnect();
            (_client as IDisposable)?.Dispose();
            _client = null;
            _controller = null;
        }

        /// <summary>
        /// Matches by name and parameter count only and returns the first public instance method
        /// found, or null.
        /// </summary>
        private static MethodInfo? FindMethod(Type? type, string name, int parameterCount)
        {
            if (type == null) return null;
            return type.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                       .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameterCount);
        }
    }

    internal static class ReflectionHelpers
    {
        public static System.Collections.Generic.IEnumerable<Type> GetTypesSafe(this Assembly a)
        {
            // GetTypes throws ReflectionTypeLoadException when some of an assembly's types cannot
            // be loaded. Returning an empty list lets the AppDomain scan move on to the next
            // assembly.
            try { return a.GetTypes(); }
            catch { return Array.Empty<Type>(); } // ignore problematic assemblies
        }
    }
}
