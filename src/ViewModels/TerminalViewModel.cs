/*
 * Keeps the terminal's list of command entries: finished entries end up read-only, and the last
 * one takes the next command. Each entry is wired here through three events. When an entry raises
 * CommandExecuted, AddNewCommand detaches it and appends a fresh entry that starts in the finished
 * entry's working directory with the current BackEnd. Every stdout or stderr line is re-raised as
 * StdOutErrUpdated. ClearCommand detaches and cancels the current entry, empties the list and
 * starts again in the user profile directory.
 */
using FancyInput.Common;
using FancyInput.Models;

using System.Collections.ObjectModel;
using System.Windows.Media;

namespace FancyInput.ViewModels
{
    public class TerminalViewModel : ViewModelBase
    {
        private int _fontSize = 15;
        public int FontSize
        {
            get => _fontSize;
            set
            {
                // Clamped to 10..30 before storing: setting 40 stores 30, setting 5 stores 10.
                int clamped = Math.Min(Math.Max(value, 10), 30); // 设置最小和最大字体大小
                SetProperty(ref _fontSize, clamped);
            }
        }

        private SolidColorBrush _backgroundColor = new(Colors.Black);
        public SolidColorBrush BackgroundColor
        {
            get => _backgroundColor;
            set => SetProperty(ref _backgroundColor, value);
        }

        private SolidColorBrush _foregroundColor = new(Colors.White);
        public SolidColorBrush ForegroundColor
        {
            get => _foregroundColor;
            set => SetProperty(ref _foregroundColor, value);
        }

        public CancellationTokenSource CancellationTokenSource { get; set; } = new();

        public ObservableCollection<TerminalCommandViewModel> Commands { get; set; } =
            new();

        private TerminalCommandViewModel? _currentCommandViewModel;
        public TerminalCommandViewModel? CurrentCommandViewModel
        {
            get => _currentCommandViewModel;
            set
            {
                SetProperty(ref _currentCommandViewModel, value);
            }
        }

        public TerminalViewModel()
        {
            InitializeNewCommand();

            ClearCommand = new RelayCommand(() =>
            {
                // 1. 取消当前命令
                if (_currentCommandViewModel != null)
                {
                    // Its handlers come off first, so its cancellation, when it completes, does not
                    // append a second entry after the fresh one.
                    _currentCommandViewModel.CommandExecuted -= AddNewCommand;
                    _currentCommandViewModel.StdoutUpdated -= StdOutErrUpdatedHandler;
                    _currentCommandViewModel.StdErrUpdated -= StdOutErrUpdatedHandler;
                    _currentCommandViewModel.CancelCommand();
                }
                // 2. 清空所有命令
                Commands.Clear();

                // 3. 初始化新的命令
                InitializeNewCommand();
            });
        }
        
        /// <summary>
        /// Used for the first entry and after ClearCommand, so such an entry always starts in the
        /// user profile directory, not in an earlier entry's directory.
        /// </summary>
        private void InitializeNewCommand()
        {
            TerminalCommandViewModel commandViewModel = new();
            commandViewModel.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            commandViewModel.BackEnd = BackEnd;
            commandViewModel.CommandExecuted += AddNewCommand;
            commandViewModel.StdoutUpdated += StdOutErrUpdatedHandler;
            commandViewModel.StdErrUpdated += StdOutErrUpdatedHandler;
            CurrentCommandViewModel = commandViewModel;
            Commands.Add(commandViewModel);
        }

        /// <summary>
        /// Handlers come off CurrentCommandViewModel, the entry that has just run, so it no longer
        /// drives the list. The new entry inherits the sender's directory, so a cd carries over,
        /// and falls back to the user profile only when that is null.
        /// </summary>
        private void AddNewCommand(TerminalCommandViewModel sender)
        {
            CurrentCommandViewModel!.CommandExecuted -= AddNewCommand;
            CurrentCommandViewModel!.StdoutUpdated -= StdOutErrUpdatedHandler;
            CurrentCommandViewModel!.StdErrUpdated -= StdOutErrUpdatedHandler;
            TerminalCommandViewModel newCommandViewModel = new();
            newCommandViewModel.WorkingDirectory = sender.WorkingDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            newCommandViewModel.BackEnd = BackEnd;
            newCommandViewModel.CommandExecuted += AddNewCommand;
            newCommandViewModel.StdoutUpdated += StdOutErrUpdatedHandler;
            newCommandViewModel.StdErrUpdated += StdOutErrUpdatedHandler;
            CurrentCommandViewModel = newCommandViewModel;
            Commands.Add(newCommandViewModel);
        }

        /// <summary>
        /// Gives listeners one event for every entry's output, so they need not subscribe to each
        /// entry.
        /// </summary>
        public event Action<TerminalCommandViewModel>? StdOutErrUpdated;
        private void StdOutErrUpdatedHandler(TerminalCommandViewModel sender)
        {
            StdOutErrUpdated?.Invoke(sender);
        }

        private System.Windows.Input.ICommand? _clearCommand;
        public System.Windows.Input.ICommand? ClearCommand
        {
            get => _clearCommand;
            set => SetProperty(ref _clearCommand, value);
        }

        public Array BackEndList => Enum.GetValues(typeof(CommandBackEnd));

        CommandBackEnd _backEnd;
        /// <summary>
        /// Pushes the value to the current entry before storing it, so the next command run uses
        /// it. Entries that already ran keep theirs, and later entries copy _backEnd when created.
        /// </summary>
        public CommandBackEnd BackEnd
        {
            get => _backEnd;
            set
            {
                if (CurrentCommandViewModel != null)
                {
                    CurrentCommandViewModel.BackEnd = value;
                }
                SetProperty(ref _backEnd, value);
            }
        }
    }
}
