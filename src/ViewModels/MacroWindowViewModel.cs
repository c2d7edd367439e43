/*
 * Holds the list of macros shown in the window and tracks which one is selected. Macros come from
 * AddMacro or from the .fipm files in a folder. Each one gets the shared InputParser, and its
 * LogEvent is wired to StdOutHandler, so listeners on this class's LogEvent receive both macro
 * messages and list-level messages. SaveAll writes every macro to its own file, and Dispose
 * disposes and clears the whole list.
 */
using FancyInput.Models;
using FancyInput.Views.Controls;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Forms;
using System.Linq;
namespace FancyInput.ViewModels;
public class MacroWindowViewModel : ViewModelBase, IDisposable
{
    public event Action<MacroViewModel, string, OutputLevel> LogEvent;
    /// <summary>
    /// Forwards to LogEvent; when nothing is subscribed, the null-conditional call drops the
    /// message.
    /// </summary>
    private void StdOutHandler(MacroViewModel macro, string msg, OutputLevel level) => LogEvent?.Invoke(macro, msg, level);
    public ObservableCollection<MacroViewModel> Macros { get; set; } = new ObservableCollection<MacroViewModel>();
    public MacroWindowViewModel()
    {

    }

    /// <summary>
    /// Macros copy this reference when they are created, so assigning a new parser later does not
    /// change macros already in the list.
    /// </summary>
    public InputParser InputParser { get; set; }

    private MacroViewModel _selectedMacro;

    public MacroViewModel SelectedMacro
    {
        get => _selectedMacro;
        // Clears IsSelected on the old macro before marking the new one, so at most one macro
        // carries the flag. MacroVisibility is computed from the selection, so its change is
        // raised by hand.
        set
        {
            if (_selectedMacro != null)
            {
                _selectedMacro.IsSelected = false;
            }
            if (value != null)
            {
                value.IsSelected = true;
            }
            SetProperty(ref _selectedMacro, value);
            OnPropertyChanged(nameof(MacroVisibility));
        }
    }

    public Visibility MacroVisibility
    {
        get
        {
            return SelectedMacro == null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private double _actionsWidth = 600;
    public double ActionsWidth
    {
        get => _actionsWidth;
        set => SetProperty(ref _actionsWidth, value);
    }

    /// <summary>
    /// Each read of these command properties builds a new RelayCommand.
    /// </summary>
    public ICommand AddMacroCommand => new RelayCommand(AddMacro);

    private void AddMacro()
    {
        var m = new MacroViewModel();
        // Name and Idx come from the current count. With two macros listed, the new one gets a
        // name ending in 3 and Idx 2. Loaded macros add to the count but get no Idx here.
        m.Name = $"宏{Macros.Count + 1}";
        m.Idx = Macros.Count;
        m.InputParser = InputParser;
        m.LogEvent += StdOutHandler;
        Macros.Add(m);
        SelectedMacro = m;
    }

    public ICommand LoadMacroFromFolderCommand => new RelayCommand(LoadMacroFromFolder);
    private void LoadMacroFromFolder()
    {
        try
        {
            using FolderBrowserDialog dialog = new FolderBrowserDialog();
            dialog.Description = "选择宏文件夹";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                LoadMacroFromFolder(dialog.SelectedPath);
            }
        }
        catch (Exception ex)
        {
            StdOutHandler(null, $"加载宏文件夹时发生错误: {ex.Message}", OutputLevel.Error);
        }
    }

    /// <summary>
    /// Files are taken in the order Directory.GetFiles returns them. A macro is added to the list
    /// before LoadFromFile runs; a file that does not load takes its macro out of the list again,
    /// and the remaining files are still loaded.
    /// </summary>
    public void LoadMacroFromFolder(string folderPath)
    {
        try
        {
            var files = Directory.GetFiles(folderPath, "*.fipm");
            foreach (var file in files)
            {
                var m = new MacroViewModel();
                Macros.Add(m);
                m.LogEvent += StdOutHandler;
                m.InputParser = InputParser;
                if (!m.LoadFromFile(file))
                {
                    Macros.Remove(m);
                    m.Dispose();
                    continue;
                }
                StdOutHandler(m, $"已加载宏 {m.Name} 从 {file}", OutputLevel.Info);
            }
            if (files.Length == 0)
            {
                StdOutHandler(null, $"没有找到宏文件", OutputLevel.Warn);
            }
            // Selects the last macro in the whole list, which is a pre-existing one when the
            // folder held no files.
            SelectedMacro = Macros.LastOrDefault();
        }
        catch (Exception ex)
        {
            StdOutHandler(null, $"加载宏文件夹时发生错误: {ex.Message}", OutputLevel.Error);
        }
    }

    public ICommand SaveAllCommand => new RelayCommand(SaveAll);

    /// <summary>
    /// This method has no try/catch, so an exception from SaveToFile leaves the command handler and
    /// the macros after it go unsaved.
    /// </summary>
    private void SaveAll()
    {
        using FolderBrowserDialog dialog = new FolderBrowserDialog();
        dialog.Description = "选择保存宏的文件夹";
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            string folderPath = dialog.SelectedPath;
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var macro in Macros)
            {
                // A Name already saved in this pass gets a number, e.g. 宏1(2), so no macro
                // overwrites another one's file.
                var fileName = macro.Name;
                for (int n = 2; !usedNames.Add(fileName); n++)
                    fileName = $"{macro.Name}({n})";
                string filePath = Path.Combine(folderPath, $"{fileName}.fipm");
                macro.SaveToFile(filePath);
                StdOutHandler(macro, $"已保存宏 {macro.Name} 到 {filePath}", OutputLevel.Info);
            }
            if (Macros.Count == 0)
            {
                StdOutHandler(null, $"没有宏可保存", OutputLevel.Warn);
            }
        }
    }

    /// <summary>
    /// Each macro is disposed before the list is cleared. Setting SelectedMacro to null goes
    /// through the setter, which clears IsSelected on the already disposed macro.
    /// </summary>
    public void Dispose()
    {
        foreach (var macro in Macros)
        {
            macro.Dispose();
        }
        Macros.Clear();
        SelectedMacro = null;
        InputParser = null;
    }
}
