/*
 * Base view model for one macro step. It holds the name, icon layout, selection state and the
 * timing fields: pre-wait, duration, post-wait and repeat count. Each timing setter clamps its
 * value and re-announces the Visibility or brush properties that depend on it. ToDto uses
 * reflection to copy every public read-write property, except the names in DtoSkipProperties, into
 * a MacroActionDto. FromDto builds the subclass for the DTO's ActionType and replays the stored
 * values through the property setters with CopyFrom. Clone chains the two, so a copy goes through
 * the same clamps and takes the constructor's defaults for anything skipped.
 */
using FancyInput.Common;
using FancyInput.Models;
using FancyInput.Views;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace FancyInput.ViewModels
{
    /// <summary>
    /// Subclasses add fields as plain properties. Because ToDto and CopyFrom find properties by
    /// reflection, any new public read-write property is saved and copied unless its name is added
    /// to DtoSkipProperties.
    /// </summary>
    public class MacroAction : ViewModelBase
    {
        /// <summary>
        /// 不参与序列化的属性名称（运行时状态 / UI 辅助）
        /// </summary>
        private static readonly HashSet<string> DtoSkipProperties = [
            nameof(IsSelected),
            nameof(Icon),
            nameof(TotalDuration),
            nameof(EndTime),
            nameof(Background),
            nameof(IsSelectedVisibility),
            nameof(PreWaitVisibility),
            nameof(PostWaitVisibility),
            nameof(MacroActionKeyboardButton.ShortName),
            nameof(MacroActionKeyboardButton.DownLabelVisibility),
            nameof(MacroActionKeyboardButton.UpLabelVisibility),
            nameof(MacroActionKeyboardButton.AvailableKeys),
            nameof(MacroActionMouseButton.AvailableButtons),
            nameof(MacroActionMouseMove.AvailableMoveModes),
            nameof(MacroActionMouseWheel.AvailableWheelDirections),
            nameof(MacroActionMouseMove.CaptureFromCommand),
            nameof(MacroActionMouseMove.CaptureToCommand),
        ];

        /// <summary>
        /// Backing fields hold the values a fresh step shows: one repeat, zero waits and duration,
        /// and the default display name in _name.
        /// </summary>
        private Geometry _icon;
        private int _iconMargin = 1;
        private int _iconShiftX = 0;
        private int _iconShiftY = 0;
        private bool _isIconFilpped = false;
        private bool _isSelected;
        private MacroActionType _actionType;
        private string _name = "动作";
        private int _preWait;
        /// <summary>
        /// Protected so that subclasses overriding Duration can store into it directly and bypass
        /// the base setter's clamp.
        /// </summary>
        protected int _duration;
        private int _postWait;
        private int _repeatCount = 1;

        public string Name
        {
            get { return _name; }
            set
            {
                SetProperty(ref _name, value);
            }
        }

        public Geometry Icon
        {
            get { return _icon; }
            set
            {
                SetProperty(ref _icon, value);
            }
        }

        public int IconMargin
        {
            get { return _iconMargin; }
            set
            {
                SetProperty(ref _iconMargin, value);
            }
        }

        public int IconShiftX
        {
            get { return _iconShiftX; }
            set
            {
                SetProperty(ref _iconShiftX, value);
            }
        }

        public int IconShiftY
        {
            get { return _iconShiftY; }
            set
            {
                SetProperty(ref _iconShiftY, value);
            }
        }

        public bool IsIconFilpped
        {
            get { return _isIconFilpped; }
            set
            {
                SetProperty(ref _isIconFilpped, value);
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                SetProperty(ref _isSelected, value);
                // Background and IsSelectedVisibility are computed from IsSelected, so both are
                // announced after every set.
                OnPropertyChanged(nameof(Background));
                OnPropertyChanged(nameof(IsSelectedVisibility));
            }
        }

        public Visibility IsSelectedVisibility
        {
            get
            {
                return IsSelected ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public SolidColorBrush Background
        {
            get
            {
                // A new brush is built on every read: a faint translucent black when selected,
                // transparent otherwise.
                return  IsSelected ?  new SolidColorBrush(Color.FromArgb(17,0,0,0))
                    : new SolidColorBrush(Colors.Transparent);
            }
        }

        public MacroActionType ActionType
        {
            get { return _actionType; }
            set
            {
                SetProperty(ref _actionType, value);
            }
        }

        public int PreWait
        {
            get { return _preWait; }
            set
            {
                // Clamps to 0..60000 before storing, so -5 becomes 0 and 75000 becomes 60000.
                // PreWaitVisibility is then re-announced because it reads the stored field.
                value = Math.Min(Math.Max(0, value), 60 * 1000);
                SetProperty(ref _preWait, value);
                OnPropertyChanged(nameof(PreWaitVisibility));
            }
        }

        /// <summary>
        /// Virtual so that subclasses can change the clamp. The base keeps 0..60000 and announces
        /// DurationVisibility after each set.
        /// </summary>
        public virtual int Duration
        {
            get { return _duration; }
            set
            {
                value = Math.Min(Math.Max(0, value), 60 * 1000);
                SetProperty(ref _duration, value);
                OnPropertyChanged(nameof(DurationVisibility));
            }
        }

        public int PostWait
        {
            get { return _postWait; }
            set
            { 
                value = Math.Min(Math.Max(0, value), 60 * 1000);
                SetProperty(ref _postWait, value);
                OnPropertyChanged(nameof(PostWaitVisibility));
            }
        }

        public int RepeatCount
        {
            get { return _repeatCount; }
            set
            {
                // Held between 1 and 1000, so an entry of 0 or below still gives one repeat.
                // RepeatCountVisibility shows only above 1.
                value = Math.Min(Math.Max(1, value), 1000);
                SetProperty(ref _repeatCount, value);
                OnPropertyChanged(nameof(RepeatCountVisibility));
            }
        }

        public int TotalDuration
        {
            get
            {
                // Covers every repeat including both waits: pre-wait 100, duration 200, post-wait
                // 50 and 3 repeats give (100+200+50)*3 = 1050. Under the base clamps the largest
                // result is 180000*1000 = 180,000,000.
                return (PreWait + Duration + PostWait) * RepeatCount;
            }
        }

        /// <summary>
        /// Set from outside with no change notice. It is read-write and not skipped, so ToDto saves
        /// it.
        /// </summary>
        public int StartTime
        {
            get; set;
        }

        public int EndTime
        {
            get
            {
                // Counts only the duration, not the waits or repeats: StartTime 500 with Duration
                // 200 gives 700.
                return StartTime + Duration;
            }
        }

        public Visibility PreWaitVisibility
        {
            get
            {
                // These visibility getters read the backing fields and refresh only when the
                // matching setter raises its notice.
                return _preWait>0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public Visibility DurationVisibility
        {
            get
            {
                return _duration > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public Visibility PostWaitVisibility
        {
            get
            {
                return _postWait > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public Visibility RepeatCountVisibility
        {
            get
            {
                return _repeatCount > 1 ? Visibility.Visible : Visibility.Collapsed;
            }
        }


        /// <summary>
        /// 深拷贝当前 MacroAction
        /// </summary>
        public MacroAction Clone()
        {
            // The constructor first sets Name, ActionType and Icon, then CopyFrom overwrites every
            // saved property. Skipped ones such as Icon and IsSelected therefore come from the
            // constructor, not from this instance.
            return FromDto(ToDto());
        }

        /// <summary>
        /// 将当前 MacroAction 转换为可序列化的 DTO
        /// </summary>
        public MacroActionDto ToDto()
        {
            // ActionType is also a public read-write property, so the loop below stores it in
            // Properties as well.
            var dto = new MacroActionDto
            {
                ActionType = ActionType
            };

            // GetType() returns the runtime subclass, so its added properties are included.
            // Getter-only properties such as TotalDuration fail CanWrite and are dropped even
            // without the skip list.
            foreach (var prop in GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                if (!prop.CanRead || !prop.CanWrite || DtoSkipProperties.Contains(prop.Name))
                    continue;

                // Stored as the objects the getters return, keyed by property name, with no JSON
                // step.
                dto.Properties[prop.Name] = prop.GetValue(this);
            }

            return dto;
        }

        /// <summary>
        /// 从 DTO 还原 MacroAction 实例
        /// </summary>
        public static MacroAction FromDto(MacroActionDto dto)
        {
            // Throws ArgumentException for any type CreateInstance does not map.
            var instance = CreateInstance(dto.ActionType);
            instance.CopyFrom(dto);
            return instance;
        }

        /// <summary>
        /// 从 DTO 复制属性到当前实例
        /// </summary>
        public void CopyFrom(MacroActionDto dto)
        {
            // Each value goes through the public setter, so clamps apply on load. Keys with no
            // matching writable property are ignored.
            foreach (var kvp in dto.Properties)
            {
                var prop = GetType().GetProperty(kvp.Key, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (prop == null || !prop.CanWrite)
                    continue;

                var value = kvp.Value;
                // JSON 反序列化后的值为 JsonElement，需要按属性类型转换
                if (value is JsonElement jsonEl)
                {
                    // After a JSON load the dictionary holds JsonElement values with no target
                    // type. Re-deserializing the raw text as prop.PropertyType turns a number back
                    // into an int or enum value.
                    value = JsonSerializer.Deserialize(jsonEl.GetRawText(), prop.PropertyType);
                }
                // Values that are not JsonElement, as in Clone, are assigned as they are; if one
                // does not match the property type, SetValue throws.
                prop.SetValue(this, value);
            }
        }

        /// <summary>
        /// 根据 ActionType 创建具体子类实例
        /// </summary>
        private static MacroAction CreateInstance(MacroActionType actionType)
        {
            // Maps each listed ActionType to its subclass. Any other value throws
            // ArgumentException with the value in its message.
            return actionType switch
            {
                MacroActionType.Command => new MacroActionCommand(),
                MacroActionType.Keyboard => new MacroActionKeyboardButton(),
                MacroActionType.MouseButton => new MacroActionMouseButton(),
                MacroActionType.MouseMove => new MacroActionMouseMove(),
                MacroActionType.MouseWheel => new MacroActionMouseWheel(),
                MacroActionType.Delay => new MacroActionDelay(),
                _ => throw new ArgumentException($"未知的 MacroActionType: {actionType}")
            };
        }
    }
}
