/*
 * Holds an editable, ordered list of overlay elements together with a separate selection list, and
 * derives canvas bounds, selection flags and lock/hide state from them. Every constructor fills
 * the element collection and then runs Initialize, which numbers the elements, links each to the
 * shared collection, resolves saved anchor indexes and sizes the canvas. Reordering, adding and
 * removing all end in ReIndexing, which keeps each Idx equal to its position, refreshes bindings
 * and rebuilds the input handler's responders. In test mode, input events from the parser are
 * passed on to the handler. Export either writes the DTO as a project file, or builds a packed
 * atlas and writes overlay JSON beside a PNG.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using FancyInput.Models;

namespace FancyInput.ViewModels;

public class ElementTreeViewModel : INotifyPropertyChanged, IDisposable
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Compares with object.Equals, so an equal value assigns nothing, raises nothing and returns
    /// false; otherwise it stores the value, notifies under the caller's property name and returns
    /// true.
    /// </summary>
    protected virtual bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
    {
        if (Equals(field, value))
        {
            return false;
        }
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    public LoadMode LoadMode { get; set; }

    #region 界面属性

    #region 界面上所有的元素组成的树
    private Color _imageBackGroundColor = Colors.Black;

    public Color ImageBackGroundColor
    {
        get => _imageBackGroundColor;
        set
        {
            SetProperty(ref _imageBackGroundColor, value);
            // ImageBackground is derived from the color, so it is notified here, even when
            // SetProperty found the color unchanged.
            OnPropertyChanged(nameof(ImageBackground));
        }
    }

    /// <summary>
    /// Each read builds a new brush from the current color.
    /// </summary>
    public SolidColorBrush ImageBackground => new(_imageBackGroundColor);

    private ObservableCollection<ElementViewModel> _elementViewModels = [];
    public ObservableCollection<ElementViewModel> ElementViewModels
    {
        get => _elementViewModels;
        set => SetProperty(ref _elementViewModels, value);
    }

    private ObservableCollection<ElementViewModel> _selectedElementViewModels = [];
    public ObservableCollection<ElementViewModel> SelectedElementViewModels
    {
        get => _selectedElementViewModels;
        set => SetProperty(ref _selectedElementViewModels, value);
    }

    private GamepadUserIdx _gamepadUserIndex;
    public GamepadUserIdx GamepadUserIndex
    {
        get => _gamepadUserIndex;
        // No change notification is raised. The value is pushed only to the five gamepad element
        // kinds that exist right now; AddElement does not apply it to elements added later.
        set
        {
            _gamepadUserIndex = value;
            foreach (var element in ElementViewModels)
            {
                switch (element.ElementType)
                {
                    case ElementType.GamepadButton:
                    case ElementType.AnalogStick:
                    case ElementType.GamepadTrigger:
                    case ElementType.GamepadPlayerId:
                    case ElementType.DPad:
                        element.GamepadUserIndex = value;
                        break;
                    default:
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Returns true at the first gamepad-kind element and false for an empty collection; it is
    /// recomputed on every read and never notified.
    /// </summary>
    public bool IsGamepad
    {
        get
        {
            foreach (var element in ElementViewModels)
            {
                switch (element.ElementType)
                {
                    case ElementType.GamepadButton:
                    case ElementType.AnalogStick:
                    case ElementType.GamepadTrigger:
                    case ElementType.GamepadPlayerId:
                    case ElementType.DPad:
                        return true;
                    default:
                        break;
                }
            }
            return false;
        }
    }
    #endregion

    #region 输入解析和处理
    private InputHandler? _inputHandler = null;
    public InputParser? InputParser { get; set; } = null;

    /// <summary>
    /// Created lazily on first read. ReIndexing reads this property, so every constructor that runs
    /// Initialize creates the handler.
    /// </summary>
    public InputHandler InputHandler => _inputHandler ??= new InputHandler(this);
    #endregion

    #region 测试模式

    private bool _isTestEnabled = false;

    public bool IsTestEnabled
    {
        get => _isTestEnabled;
        set
        {
            SetProperty(ref _isTestEnabled, value);
            if(InputParser is not null)
            {
                // Removing before adding keeps at most one subscription when true is set
                // repeatedly. If InputParser is assigned only after the flag is set, nothing
                // subscribes until the flag is set again.
                if (value)
                {
                    InputParser.GetInput -= InputParser_GetInput;
                    InputParser.GetInput += InputParser_GetInput;
                }
                else
                {
                    InputParser.GetInput -= InputParser_GetInput;
                }
            }
        }
    }
    public void InputParser_GetInput(object? sender, InputArgs e)
    {
        // Every parser event is forwarded unchanged while test mode holds the subscription.
        this.InputHandler.Handle(e);
    }
    #endregion

    #region 显示属性

    /// <summary>
    /// Fallback canvas size used when there are no elements; MIN_TIGHT_CANVAS is the floor for a
    /// computed tight size.
    /// </summary>
    public const double MIN_CANVAS_WIDTH = 800;
    public const double MIN_CANVAS_HEIGHT = 600;
    public const int MIN_TIGHT_CANVAS = 100;
    #region 元素选中项显示绑定属性
    #region 框选一组元素属性
    private bool _isSelectedLocked = false;
    public bool IsSelectedLocked
    {
        get => _isSelectedLocked;
        set
        {
            SetProperty(ref _isSelectedLocked, value);
            // Iterates over a copy so the selection may change while element lock flags are
            // written.
            foreach (var element in SelectedElementViewModels.ToList())
                element.IsLocked = value;
            // Locking drops the newly locked elements from the selection, so locking the selection
            // leaves it empty. Unlocking keeps the selection as it is.
            if (value)
                RemoveLockedSelectedElements();
        }
    }

    private bool _isAllLocked = false;
    public bool IsAllLocked
    {
        get => _isAllLocked;
        set
        {
            SetProperty(ref _isAllLocked, value);
            // Applies to every element, so turning this off also unlocks elements that were locked
            // one by one.
            foreach (var element in ElementViewModels)
                element.IsLocked = value;
            if (value)
                RemoveLockedSelectedElements();
        }
    }
    public void RemoveLockedSelectedElements()
    {
        // Walks backwards so that RemoveAt never shifts an index not yet visited. Each removal
        // raises CollectionChanged, which refreshes the elements' IsSelected flags.
        for (int i = _selectedElementViewModels.Count - 1; i >= 0; i--)
        {
            if (_selectedElementViewModels[i].IsLocked)
            {
                _selectedElementViewModels.RemoveAt(i);
            }
        }
    }
    private bool _isSelectedHidden = false;
    public bool IsSelectedHidden
    {
        get => _isSelectedHidden;
        set
        {
            SetProperty(ref _isSelectedHidden, value);
            // Only elements selected at this moment are hidden or shown; elements selected later
            // keep their own visibility.
            foreach (var element in SelectedElementViewModels)
                element.IsVisible = !value;
        }
    }
    #endregion
    /// <summary>
    /// The first selected element is treated as the primary one; null when nothing is selected.
    /// </summary>
    public ElementViewModel? SelectedElementViewModel
    {
        get => _selectedElementViewModels.Count == 0 ? null : _selectedElementViewModels[0];
    }
    public int? SelectedIdx => this.SelectedElementViewModel is ElementViewModel vm ? vm.Idx : null;

    public bool HasSelectedElement => SelectedElementViewModel != null;
    public Visibility HasSelectedVisibility =>
        HasSelectedElement
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Visible only for two or more selected elements; a single selection stays collapsed.
    /// </summary>
    public Visibility HasManySelectedVisibility =>
        _selectedElementViewModels.Count > 1
            ? Visibility.Visible
            : Visibility.Collapsed;
    /// <summary>
    /// The selection rectangle values are only stored and notified here; this class never computes
    /// them.
    /// </summary>
    private Visibility _selectionRectVisibility = Visibility.Collapsed;
    public Visibility SelectionRectVisibility
    {
        get => _selectionRectVisibility;
        set => SetProperty(ref _selectionRectVisibility, value);
    }
    private double _selectionRectLeft;
    public double SelectionRectLeft
    {
        get => _selectionRectLeft;
        set => SetProperty(ref _selectionRectLeft, value);
    }
    private double _selectionRectTop;
    public double SelectionRectTop
    {
        get => _selectionRectTop;
        set => SetProperty(ref _selectionRectTop, value);
    }
    private double _selectionRectWidth;
    public double SelectionRectWidth
    {
        get => _selectionRectWidth;
        set => SetProperty(ref _selectionRectWidth, value);
    }
    private double _selectionRectHeight;
    public double SelectionRectHeight
    {
        get => _selectionRectHeight;
        set => SetProperty(ref _selectionRectHeight, value);
    }
    #endregion
    #region 画布相关属性
    private double _canvasScale = 1.0;
    public double CanvasScale
    {
        get => _canvasScale;
        set => SetProperty(ref _canvasScale, value);
    }

    /// <summary>
    /// The user range runs from the tight size up to four times it; for example, a tight width of
    /// 500 allows 500 to 2000.
    /// </summary>
    public double MinCanvasWidth => TightCanvasWidth;      // 用户可设置的最小画布宽度
    public double MinCanvasHeight => TightCanvasHeight;
    public double MaxCanvasWidth => TightCanvasWidth * 4;   // 最大画布宽
    public double MaxCanvasHeight => TightCanvasHeight * 4;
    private const double _defaultCanvasSizeScale = 1.5;
    private double _canvasWidth;
    public double CanvasWidth
    {
        get => _canvasWidth;
        set
        {
            // Clamps against the tight bounds, which are recomputed over all elements on each
            // read. A value stored earlier is not re-clamped when elements move; ReIndexing only
            // raises notifications.
            if (value < MinCanvasWidth)
                value = MinCanvasWidth;
            if (value > MaxCanvasWidth)
                value = MaxCanvasWidth;
            SetProperty(ref _canvasWidth, value);
        }
    }
    private double _canvasHeight;
    public double CanvasHeight
    {
        get => _canvasHeight;
        set
        {
            if (value < MinCanvasHeight)
                value = MinCanvasHeight;
            if (value > MaxCanvasHeight)
                value = MaxCanvasHeight;
            // 更新高度
            SetProperty(ref _canvasHeight, value);
        }
    }
    /// <summary>
    /// Takes the furthest right edge, PosX plus scaled MaxWidth, and adds twice the largest scaled
    /// mouse radius and twice the largest scaled Radius. Each maximum may come from a different
    /// element. Example: PosX 100, MaxWidth 50 and Scale 2 give 200; with rCursor 10 and rRes 5 the
    /// result is 200+20+10=230, never less than 100. With no elements it returns 800.
    /// </summary>
    public double TightCanvasWidth
    {
        get
        {
            if (ElementViewModels.Count == 0)
                return MIN_CANVAS_WIDTH;
            // 当前实际宽：右下角 X + Width
            var xMax = ElementViewModels.Max(ev => ev.PosX + ev.MaxWidth * ev.Scale);
            // 光标半径（UserRadius * Scale）全局取一次
            var rCursor = ElementViewModels.Max(ev => ev.MouseRadius * ev.Scale);

            var rRes = ElementViewModels.Max(ev => ev.Radius * ev.Scale);

            // 把光标完全放进画布必须再加一遍两侧 margin
            var newWidth = xMax + rCursor * 2 + rRes * 2;   // +头部/尾部各一次

            return Math.Max(MIN_TIGHT_CANVAS, newWidth);
        }
    }
    /// <summary>
    /// Same calculation on the vertical axis using PosY and MaxHeight; with no elements it returns
    /// 600.
    /// </summary>
    public double TightCanvasHeight
    {
        get
        {
            if (_elementViewModels.Count == 0)
                return MIN_CANVAS_HEIGHT;
            // 当前实际高：右下角 Y + Height
            var yMax = ElementViewModels.Max(ev => ev.PosY + ev.MaxHeight * ev.Scale);
            // 光标半径（UserRadius * Scale）全局取一次
            var rCursor = ElementViewModels.Max(ev => ev.MouseRadius * ev.Scale);

            var rRes = ElementViewModels.Max(ev => ev.Radius * ev.Scale);
            // 把光标完全放进画布必须再加一遍两侧 margin
            var newHeight = yMax + rCursor * 2 + rRes * 2;   // +头部/尾部各一次
            return Math.Max(MIN_TIGHT_CANVAS, newHeight);
        }
    }
    #endregion

    #region 图集和项目名字路径
    private XImage? _atlas;
    /// <summary>
    /// Export clears it and calls GenerateAtlas, so the atlas and the mappings follow the current
    /// elements.
    /// </summary>
    public XImage? Atlas
    {
        get => _atlas;
        set => SetProperty(ref _atlas, value);
    }
    /// <summary>
    /// These paths are stored and round-tripped through the DTO; nothing in this class loads from
    /// them.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string PngFilePath { get; set; } = string.Empty;
    public string JsonFilePath { get; set; } = string.Empty;
    public string? ProjectFilePath { get; set; } = string.Empty;

    #endregion

    #endregion

    #endregion

    #region 构造函数
    /// <summary>
    /// 从项目文件创建ElementTreeViewModel
    /// </summary>
    /// <param name="fipPath"></param>
    /// <exception cref="Exception"></exception>
    public ElementTreeViewModel(string fipPath)
    {
        var json = File.ReadAllBytes(fipPath);
        // JsonSerializer throws on malformed input and returns null only for a JSON null literal,
        // which this line turns into an exception that names the file.
        var dto = JsonSerializer.Deserialize<ElementTreeViewModelDto>(json) ?? throw new Exception($"项目文件:{fipPath}解析失败！");
        // FromDto builds a separate instance. Only its name, background color and elements are
        // taken over here, so LoadMode and the path properties keep their defaults.
        var vm = FromDto(dto);
        Name = vm.Name;
        ImageBackGroundColor = vm.ImageBackGroundColor;
        ElementViewModels.Clear();
        // 将vm中的元素添加到此ViewModel中
        foreach (var element in vm.ElementViewModels)
        {
            ElementViewModels.Add(element);
        }
        // Runs again on this instance so that parent links, anchors and canvas size reflect the
        // copied elements.
        Initialize();

    }

    public ElementTreeViewModel()
    {
        Initialize();
    }

    public ElementTreeViewModel(string pngPath, string jsonPath)
    {
        // Elements are cropped from this image, but Atlas is left null; a JSON export regenerates
        // the atlas.
        var atlas = new XImage(pngPath);
        var root = OverlayParser.Parse(jsonPath);
        for (int i = 0; i < root.elements.Count; i++)
        {
            var e = ElementViewModel.FromOverlayElement(root.elements[i], atlas);
            _elementViewModels.Add(e);
        }
        Initialize();
    }
    /// <summary>
    /// 从覆盖层根结构和图集构造元素树视图模型
    /// </summary>
    /// <param name="overlayRoot"></param>
    /// <param name="image"></param>
    public ElementTreeViewModel(OverlayRoot overlayRoot, XImage image)
    {
        // Unlike the png/json constructor, this one keeps the given image as the current atlas
        // until an export regenerates it.
        Atlas = image;
        // 将每个元素添加到ELementViewModels中，获取相关图片并进行子图裁剪

        for (int i = 0; i < overlayRoot.elements.Count; i++)
        {
            var element = ElementViewModel.FromOverlayElement(overlayRoot.elements[i], image);
            _elementViewModels.Add(element);
        }
        Initialize();
    }

    private void Initialize()
    {
        // Idx must match position before anchors are resolved, because saved anchor values are
        // positions in this collection.
        ReIndexing();
        for (int i = 0; i < _elementViewModels.Count; i++)
        {
            _elementViewModels[i].ParentCollection = _elementViewModels;
        }
        // 设置偏移锚点
        foreach (var element in _elementViewModels)
        {
            // A saved index that is null, negative or past the end is ignored, and the element
            // keeps whatever anchor it already has.
            if (element.OffsetAnchorSavedIdx is int savedIdx && savedIdx >= 0 && savedIdx < _elementViewModels.Count)
            {
                element.OffsetAnchorViewModel = _elementViewModels[savedIdx];
            }
        }
        // Removing first prevents a second subscription when Initialize runs more than once on an
        // instance.
        _selectedElementViewModels.CollectionChanged -= SelectedElementViewModels_CollectionChanged;
        _selectedElementViewModels.CollectionChanged += SelectedElementViewModels_CollectionChanged;
        // Starts at 1.5 times the tight size; for example, tight 230 gives 345, inside the allowed
        // range of 230 to 920. An empty tree gives 1200 by 900.
        CanvasWidth = TightCanvasWidth * _defaultCanvasSizeScale;
        CanvasHeight = TightCanvasHeight * _defaultCanvasSizeScale;
    }
    #endregion



    #region 公共方法

    /// <summary>
    /// 删除指定索引的元素
    /// </summary>
    /// <param name="idx"></param>
    public void RemoveAt(int idx)
    {
        // Out-of-range indexes are ignored. The element leaves the selection and is disposed
        // before removal, and the remaining elements are renumbered.
        if (idx < 0 || idx >= _elementViewModels.Count)
            return;
        _selectedElementViewModels.Remove(_elementViewModels[idx]);
        _elementViewModels[idx].Dispose();
        _elementViewModels.RemoveAt(idx);
        ReIndexing();

    }
    /// <summary>
    /// 上移指定索引的元素
    /// </summary>
    /// <param name="idx"></param>
    public void UpMoveAt(int idx)
    {
        // Index 0 is already on top and is ignored. Move raises one Move notification, which
        // keeps the anchor boxes' selections; for example, idx 2 swaps the items at 1 and 2.
        if (idx <= 0 || idx >= _elementViewModels.Count)
            return;
        _elementViewModels.Move(idx, idx - 1);
        ReIndexing();
    }
    /// <summary>
    /// 下移指定索引的元素
    /// </summary>
    /// <param name="idx"></param>
    public void DownMoveAt(int idx)
    {
        // The last index cannot move down and is ignored.
        if (idx < 0 || idx >= _elementViewModels.Count - 1)
            return;
        _elementViewModels.Move(idx, idx + 1);
        ReIndexing();
    }
    /// <summary>
    /// 移动到顶部
    /// </summary>
    /// <param name="idx"></param>
    public void TopMoveAt(int idx)
    {
        // Moves the item to the front, shifting the others back by one; for example, [A,B,C]
        // with idx 2 becomes [C,A,B].
        if (idx <= 0 || idx >= _elementViewModels.Count)
            return;
        _elementViewModels.Move(idx, 0);
        ReIndexing();
    }
    /// <summary>
    /// 移动到底部
    /// </summary>
    /// <param name="idx"></param>
    public void BottomMoveAt(int idx)
    {
        // Moves the item to the end; the items after it shift forward by one, and the last index
        // is ignored.
        if (idx < 0 || idx >= _elementViewModels.Count - 1)
            return;
        _elementViewModels.Move(idx, _elementViewModels.Count - 1);
        ReIndexing();
    }
    #endregion

    public void AddElement(ElementViewModel elementViewModel)
    {
        // The Idx preset is overwritten by ReIndexing anyway. Anchors are not resolved and the
        // canvas size is not re-clamped here.
        elementViewModel.Idx = _elementViewModels.Count;
        _elementViewModels.Add(elementViewModel);
        elementViewModel.ParentCollection = _elementViewModels;
        ReIndexing();
    }

    /// <summary>
    /// 重新编号
    /// </summary>
    public void ReIndexing()
    {
        // Afterwards Idx always equals the position in the collection, which anchor resolution,
        // atlas placement and the input handler rely on.
        for(int i = 0; i< ElementViewModels.Count; i++)
            _elementViewModels[i].Idx = i;
        // 要求自动刷新新编号
        OnPropertyChanged(nameof(ElementViewModels));
        OnPropertyChanged(nameof(CanvasWidth));
        OnPropertyChanged(nameof(CanvasHeight));
        // 大小发生改变
        OnPropertyChanged(nameof(TightCanvasWidth));
        OnPropertyChanged(nameof(TightCanvasHeight));
        // The handler always exists after this read, so its responders are rebuilt for the new
        // order on every renumbering.
        if (InputHandler != null)
            InputHandler.ResetRespondersAndDictionaries();
    }

    private void SelectedElementViewModels_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Refreshes the derived selection properties, then recomputes IsSelected for every element
        // with a Contains scan of the selection on each change.
        OnPropertyChanged(nameof(SelectedElementViewModel));
        OnPropertyChanged(nameof(HasSelectedVisibility));
        OnPropertyChanged(nameof(HasManySelectedVisibility));
        foreach (ElementViewModel element in this.ElementViewModels)
        {
            element.IsSelected = SelectedElementViewModels.Contains(element);
        }
    }
    /// <summary>
    /// 做出绑定检测是否会出现成环
    /// </summary>
    /// <returns></returns>
    public bool HasCircleChainIfSelectedBind(ElementViewModel vm)
    {
        //  备份当前偏移锚点
        var selected = SelectedElementViewModels.ToList();
        var backup = selected.Select(s => s.OffsetAnchorViewModel).ToList();

        // 临时改偏移锚点
        try
        {
            foreach (var s in selected)
                s.SetPrivateOffsetAnchor(vm);
            // 检测是否有闭链
            foreach (var start in ElementViewModels)
            {
                // Each start element gets its own visited set, and the start is not added to it,
                // so a cycle shows up one step later. Example: with A anchored to B and B tested
                // against A, starting at A visits B, then A, then B again, and returns true.
                var seen = new HashSet<ElementViewModel>();
                var node = start.OffsetAnchorViewModel;
                while (node != null)
                {
                    if (!seen.Add(node))        // 重复访问 ⇒ 成环
                        return true;            // 形成环
                    node = node.OffsetAnchorViewModel;
                }
            }
            return false;
        }
        finally
        {
            // 还原锚点关系（无论检测结果如何）
            for (int i = 0; i < selected.Count; i++)
                selected[i].SetPrivateOffsetAnchor(backup[i]);
        }
    }
    public void Export(ExportType exportType)
    {
        // The dialog filter depends on the export type; cancelling the dialog writes nothing.
        var sfd = new System.Windows.Forms.SaveFileDialog
        {
            Filter = exportType == ExportType.JsonAndPng ? "JSON 文件 (*.json)|*.json" : "FancyInput 项目文件 (*.fip)|*.fip"
        };
        if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            var path = sfd.FileName;
            if (exportType == ExportType.ProjectFile)
            {
                // 保存为项目文件
                var json = JsonSerializer.SerializeToUtf8Bytes(ToDto(this));
                File.WriteAllBytes(path, json);
                AppMessageBox.Show($"项目文件已成功保存到:{path}", "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 先按当前元素重新生成图集
            Atlas = null;
            this.GenerateAtlas();

            // Checked again because GenerateAtlas returns early, leaving Atlas null, when an
            // element lacks its default image.
            if (Atlas is null)
            {
                AppMessageBox.Show("图集生成失败，无法导出JSON文件！");
                return;
            }

            // 将当前vm转为OverlayRoot结构
            var root = new OverlayRoot();
            root.elements = new List<OverlayElement>();
            foreach (var element in _elementViewModels)
            {
                root.elements.Add(element.ToOverlayElement());
            }
            // The tight size is truncated by the int cast; for example, 230.7 is written as 230.
            root.overlay_height = (int)TightCanvasHeight;
            root.overlay_width = (int)TightCanvasWidth;

            // Null members are omitted and the JSON is written indented.
            var opt = new JsonSerializerOptions
            {
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                WriteIndented = true,               // 可读 JSON
            };

            string json2 = JsonSerializer.Serialize(root, opt);
            File.WriteAllText(sfd.FileName, json2);
            // The PNG sits beside the JSON with only the extension changed, so layout.json pairs
            // with layout.png.
            var pngpath = System.IO.Path.ChangeExtension(sfd.FileName, ".png");
            Atlas.Save(pngpath);
            AppMessageBox.Show($"PNG纹理图集和JSON文件已成功保存到:\n{pngpath}\n{sfd.FileName}", "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }

    }
    /// <summary>
    /// 将当前vm中每个元素需要的图片合并成为一个图集，并获取每个子图的uv映射位置
    /// 将此结果转换为一个完整的XImage并赋值到Atlas属性中
    /// </summary>
    public void GenerateAtlas()
    {
        // 先将当前视图栏中的图片按照元素逻辑合并在一起
        List<XImage> images = [];
        for (int i = 0; i < _elementViewModels.Count; i++)
        {
            // Idx is reset here because PackImages reports placements by index, which is later
            // used to find the element.
            _elementViewModels[i].Idx = i;// 先重设idx
            var t = _elementViewModels[i].ElementType;
            XImage? image = null;
            var stateImages = new List<XImage>();
            // 必须的量
            var img0 = _elementViewModels[i][0];
            XImage? stateImage = null;
            if (img0 != null)
                stateImages.Add(img0);
            else
            {
                AppMessageBox.Show($"元素{i},Id:{_elementViewModels[i].Id}缺少图片，无法生成图集！");
                return;
            }
            switch (t)
            {
                // 包括默认状态
                case ElementType.Texture:
                    image = img0.Copy();
                    break;
                // Button-like kinds combine two states, default and state 1. A missing state 1 is
                // replaced by a copy of the default image and reported through
                // ElementWarningEvent.
                case ElementType.KeyboardButton:
                case ElementType.GamepadButton:
                case ElementType.MouseButton:
                case ElementType.AnalogStick:
                case ElementType.GamepadTrigger:
                    stateImage = _elementViewModels[i][1];
                    if (stateImage != null)
                        stateImages.Add(stateImage);
                    else
                    {
                        stateImages.Add(img0.Copy());
                        ElementWarningEvent?.Invoke(_elementViewModels[i], "缺少按下状态图片，已使用默认图片代替！");
                    }
                    image = XImage.ConcatImages(stateImages, ElementViewModel.SPACE_BETWEEN_IMAGES, 0);// 横纵2种分别拼接为列向量

                    break;
                // MouseWheel uses states 1 to 3, giving four images with the default. DPad below
                // uses 1 to 8, giving nine, and GamepadPlayerId uses 1 to 4, giving five. Each
                // missing state is filled with the default image and reported.
                case ElementType.MouseWheel:
                    for (int j = 1; j < 4; j++)
                    {
                        stateImage = _elementViewModels[i][j];
                        if (stateImage != null)
                            stateImages.Add(stateImage);
                        else
                        {
                            stateImages.Add(img0.Copy());
                            ElementWarningEvent?.Invoke(_elementViewModels[i], $"缺少状态{j}图片，已使用默认图片代替！");
                        }
                    }
                    image = XImage.ConcatImages(stateImages, ElementViewModel.SPACE_BETWEEN_IMAGES, 1);// 横纵分别拼接为列向量
                    break;
                case ElementType.DPad:
                    for (int j = 1; j < 9; j++)
                    {
                        stateImage = _elementViewModels[i][j];
                        if (stateImage != null)
                            stateImages.Add(stateImage);
                        else
                        {
                            stateImages.Add(img0.Copy());
                            ElementWarningEvent?.Invoke(_elementViewModels[i], $"缺少状态{j}图片，已使用默认图片代替！");
                        }
                    }
                    image = XImage.ConcatImages(stateImages, ElementViewModel.SPACE_BETWEEN_IMAGES, 1);// 横纵分别拼接为列向量
                    break;
                case ElementType.GamepadPlayerId:
                    for (int j = 1; j < 5; j++)
                    {
                        stateImage = _elementViewModels[i][j];
                        if (stateImage != null)
                            stateImages.Add(stateImage);
                        else
                        {
                            stateImages.Add(img0.Copy());
                            ElementWarningEvent?.Invoke(_elementViewModels[i], $"缺少状态{j}图片，已使用默认图片代替！");
                        }
                    }
                    image = XImage.ConcatImages(stateImages, ElementViewModel.SPACE_BETWEEN_IMAGES, 1);// 横纵分别拼接为列向量
                    break;
                // MouseMovement contributes only a copy of its default image, and a warning is
                // raised for it.
                case ElementType.MouseMovement:
                    // 鼠标移动类型不支持图集
                    image = img0.Copy();
                    ElementWarningEvent?.Invoke(_elementViewModels[i], "该元素类型不支持生成图集！");
                    break;
                default:
                    // An unrecognised kind throws and aborts the whole generation, leaving Atlas
                    // unchanged.
                    throw new ArgumentOutOfRangeException($"不支持的元素类型:{t}");
            }
            if (image == null)
            {
                AppMessageBox.Show($"元素{i},Id:{_elementViewModels[i].Id}图集生成失败！");
                return;
            }
            // Each element adds exactly one image, so position in images equals element Idx.
            images.Add(image);
        }
        // 此时图片列表中的每个图片均为已经合成的元素纹理，需要将其全部合并成为一个大图集
        var (atlas, inputList) = XImage.PackImages(images);
        this.Atlas = atlas;
        for (int i = 0; i < inputList.Count; i++)
        {
            var placedImage = inputList[i];
            // A null placement is reported against the element at that position, and its mapping
            // stays as it was.
            if (placedImage==null)
            {
                ElementWarningEvent?.Invoke(_elementViewModels[i], "图集打包失败，元素位置未更新！");
                continue;
            }
            var index = placedImage.Index;
            var x = placedImage.X;
            var y = placedImage.Y;
            // Placements whose index falls outside the element range are skipped silently.
            if (index < 0 || index >= _elementViewModels.Count)
                continue;
            // MappingU and MappingV receive the pixel offset of the element's combined image
            // within the atlas.
            _elementViewModels[index].MappingU = x;
            _elementViewModels[index].MappingV = y;
        }

    }
    /// <summary>
    /// Raised with the element and a message for problems that do not stop generation; having no
    /// handler is allowed.
    /// </summary>
    public event Action<ElementViewModel, string>? ElementWarningEvent;
    /// <summary>
    /// The background color is stored as four bytes in A, R, G, B order, and the elements keep
    /// their collection order.
    /// </summary>
    public static ElementTreeViewModelDto ToDto(ElementTreeViewModel vm) => 
        new ElementTreeViewModelDto
        {
            Name = vm.Name,
            LoadMode = vm.LoadMode,
            PngFilePath = vm.PngFilePath,
            JsonFilePath = vm.JsonFilePath,
            ProjectFilePath = vm.ProjectFilePath,
            ImageBackGroundColor = [vm.ImageBackGroundColor.A, vm.ImageBackGroundColor.R, vm.ImageBackGroundColor.G, vm.ImageBackGroundColor.B],
            Elements = vm.ElementViewModels.Select(ElementViewModel.ToDto).ToList()
        };
    public static ElementTreeViewModel FromDto(ElementTreeViewModelDto dto)
    {
        // The parameterless constructor runs Initialize on an empty tree first, so its canvas
        // starts at 1200 by 900.
        var vm = new ElementTreeViewModel()
        {
            Name = dto.Name,
            LoadMode = dto.LoadMode,
            PngFilePath = dto.PngFilePath,
            JsonFilePath = dto.JsonFilePath,
            ProjectFilePath = dto.ProjectFilePath,
            ImageBackGroundColor = dto.ImageBackGroundColor.Length == 4
            ? Color.FromArgb(dto.ImageBackGroundColor[0], dto.ImageBackGroundColor[1], dto.ImageBackGroundColor[2], dto.ImageBackGroundColor[3])
            : Colors.Black,

        };

        foreach (var item in dto.Elements)
            vm.ElementViewModels.Add(ElementViewModel.FromDto(item));
        // Renumbers only. Parent links and anchor indexes are not resolved on the instance
        // returned here.
        vm.ReIndexing();
        
        return vm;
    }

    public void Dispose()
    {
        // 先取消输入解析的事件订阅
        if (InputParser is not null)
        {
            InputParser.GetInput -= InputParser_GetInput;
            InputParser = null;
        }
        // 取消对响应器的引用
        if (_inputHandler is not null)
        {
            // The handler is disposed but the field keeps it, so InputHandler still returns that
            // instance afterwards.
            _inputHandler.Dispose();
        }
        // Elements are unlinked from the collection but not disposed; only RemoveAt disposes an
        // element.
        foreach (var element in _elementViewModels)
        {
            element.ParentCollection = null;
        }
    }
}
/// <summary>
/// Serializable shape of a project file. An ImageBackGroundColor that is empty or of any length
/// other than four loads as black.
/// </summary>
public class ElementTreeViewModelDto
{
    public LoadMode LoadMode { get; set; }
    public string Name { get; set; } = string.Empty;
    public string PngFilePath { get; set; } = string.Empty;
    public string JsonFilePath { get; set; } = string.Empty;
    public string? ProjectFilePath { get; set; } = string.Empty;
    public byte[] ImageBackGroundColor { get; set; } = [];
    public List<ElementViewModelDto> Elements { get; set; } = [];
}
