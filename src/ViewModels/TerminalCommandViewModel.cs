/*
 * One terminal entry: the typed command, the directory it runs in, the back end, and the
 * stdout/stderr text collected for it. Execute handles cd and chdir in process by changing
 * WorkingDirectory. Anything else goes to MacroActionPlayer.RunCommandAction with line callbacks
 * that append to Stdout or StdErr and raise StdoutUpdated/StdErrUpdated. Whatever the outcome, the
 * entry ends read-only and raises CommandExecuted, which the owning list uses to start the next
 * entry.
 */
using FancyInput.Common;
using FancyInput.Models;

using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FancyInput.ViewModels
{
    public class TerminalCommandViewModel : ViewModelBase
    {
        private string _name = string.Empty;
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        private string _workingDirectory = string.Empty;
        public string WorkingDirectory
        {
            get => _workingDirectory;
            set {
                SetProperty(ref _workingDirectory, value);
                OnPropertyChanged(nameof(WorkingDirectoryShort));
            }
        }

        /// <summary>
        /// Prompt text is "FIP &lt;dir&gt;&lt;prompt&gt; "; directories over 20 characters keep
        /// their first 5 and last 15. Example: "C:\Program Files\Common Files\Tools" (35
        /// characters) becomes "FIP C:\Pr...mon Files\Tools&gt; ".
        /// </summary>
        public string WorkingDirectoryShort
        {
            get
            {
                if (WorkingDirectory.Length > 20)
                {
                    string head = this.WorkingDirectory.Substring(0, 5);
                    // ReSharper disable once StringLiteralTypo
                    string tail = this.WorkingDirectory.Substring(WorkingDirectory.Length - 15);
                    return "FIP " + head + "..." + tail + _prompt + " ";
                }
                else
                {
                    return "FIP " + this.WorkingDirectory + _prompt + " ";
                }
            }
        }

        private string _prompt = ">";
        public string Prompt
        {
            get => _prompt;
            set => SetProperty(ref _prompt, value);
        }


        private string _command = string.Empty;
        public string Command
        {
            get => _command;
            set => SetProperty(ref _command, value);
        }

        private CommandBackEnd _backEnd;
        public CommandBackEnd BackEnd
        {
            get => _backEnd;
            set => SetProperty(ref _backEnd, value);
        }

        private bool _isReadOnly;
        public bool IsReadOnly
        {
            get => _isReadOnly;
            set => SetProperty(ref _isReadOnly, value);
        }

        private string _stdout = string.Empty;
        public string Stdout
        {
            get => _stdout;
            set
            {
                SetProperty(ref _stdout, value);
                OnPropertyChanged(nameof(StdoutVisibility));
            }
        }
        public Visibility StdoutVisibility => !string.IsNullOrEmpty(Stdout)?Visibility.Visible:Visibility.Hidden;
        private string _stderr = String.Empty;
        public string StdErr
        {
            get => _stderr;
            set 
            { 
                SetProperty(ref _stderr , value);
                OnPropertyChanged(nameof(StdErrVisibility));
            }
        }
        public Visibility StdErrVisibility => !string.IsNullOrEmpty(StdErr) ? Visibility.Visible : Visibility.Hidden;

        /// <summary>
        /// Adds a newline separator only when text already exists, then raises StdoutUpdated once
        /// per line; StdErrWriteLine follows the same pattern.
        /// </summary>
        private void StdoutWriteLine(string text)
        {
            
            if (string.IsNullOrEmpty(Stdout))
            {
                Stdout = text;
            }
            else
            {
                Stdout += Environment.NewLine + text;
            }
            StdoutUpdated?.Invoke(this);
        }
        private void StdErrWriteLine(string text)
        {
            if (string.IsNullOrEmpty(StdErr))
            {
                StdErr = text;
            }
            else
            {
                StdErr += Environment.NewLine + text;
            }
            StdErrUpdated?.Invoke(this);
        }

        public event Action<TerminalCommandViewModel>? CommandExecuted;
        public event Action<TerminalCommandViewModel>? StdoutUpdated;
        public event Action<TerminalCommandViewModel>? StdErrUpdated;

        private ICommand? _executeCommand;
        public ICommand? ExecuteCommand
        {
            get => _executeCommand;
            set => SetProperty(ref _executeCommand, value);
        }
        public TerminalCommandViewModel()
        {
            ExecuteCommand = new RelayCommand(Execute);
        }

        /// <summary>
        /// Token source of the latest run; null until the first Execute, then replaced at the start
        /// of each one.
        /// </summary>
        private CancellationTokenSource? _cts;

        public void CancelCommand()
        {
            _cts?.Cancel();
        }

        // ReSharper disable once AsyncVoidMethod
        private async void Execute()
        {
            // Nothing awaits this method, so every exception, before or after the await, has to be
            // caught here.
            try
            {
                // This return still passes through finally, so an empty command also locks the
                // entry and raises CommandExecuted.
                if (string.IsNullOrEmpty(Command)) return;

                // Cancels and disposes any earlier token source before creating the one for this
                // run, whose token CancelCommand cancels.
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = new CancellationTokenSource();
                var commandText = Command.TrimStart();

                // cd and chdir match case-insensitively as the whole text or followed by a space,
                // so "cdx" goes to the back end.
                if (commandText.StartsWith("cd ", StringComparison.OrdinalIgnoreCase) ||
                    commandText.Equals("cd", StringComparison.OrdinalIgnoreCase) ||
                    commandText.StartsWith("chdir ", StringComparison.OrdinalIgnoreCase) ||
                    commandText.Equals("chdir", StringComparison.OrdinalIgnoreCase))
                {
                    HandleCdCommand(commandText);
                }
                else
                {
                    // Cleared before the run, so only this command's lines remain.
                    Stdout = string.Empty;
                    StdErr = string.Empty;
                    var exitCode = (await MacroActionPlayer.RunCommandAction(
                        new()
                        {
                            PreWait = 0,
                            PostWait = 0,
                            WaitUntilExit = true,
                            Command = Command
                        },
                        StdoutWriteLine,
                        StdErrWriteLine,
                        WorkingDirectory,
                        _cts.Token,
                        BackEnd
                    )).ExitCode;
                    // COMMAND_CANCELLED is reported as a user cancellation and any other non-zero
                    // code is printed as-is; 0 adds nothing.
                    if (exitCode == MacroActionPlayer.COMMAND_CANCELLED)
                    {
                        StdErrWriteLine("命令已被用户取消。");
                    }
                    else if (exitCode != 0)
                    {
                        StdErrWriteLine($"命令退出代码: {exitCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures, including ones thrown from the back-end call, are written to StdErr
                // instead of propagating.
                StdErrWriteLine("命令执行失败: " + ex.Message);
            }
            finally
            {
                IsReadOnly = true;
                CommandExecuted?.Invoke(this);
            }
        }

        /// <summary>
        /// Strips the cd/chdir word, an optional "/D " switch and surrounding quotes, expands
        /// environment variables, and resolves the result against WorkingDirectory when that is
        /// fully qualified, otherwise against the process's current directory. Example:
        /// WorkingDirectory "C:\a" with "cd /d ..\b" gives "..\b" and then "C:\b". The directory
        /// changes only when the target exists; otherwise, or on an invalid path, a message goes to
        /// StdErr and WorkingDirectory is kept.
        /// </summary>
        private void HandleCdCommand(string rawCommand)
        {
            string arg = rawCommand;

            if (rawCommand.StartsWith("chdir ", StringComparison.OrdinalIgnoreCase))
            {
                arg = rawCommand.Substring("chdir ".Length).TrimStart();
            }
            else if (rawCommand.Equals("chdir", StringComparison.OrdinalIgnoreCase))
            {
                arg = "";
            }
            else if (rawCommand.StartsWith("cd ", StringComparison.OrdinalIgnoreCase))
            {
                arg = rawCommand.Substring("cd ".Length).TrimStart();
            }
            else if (rawCommand.Equals("cd", StringComparison.OrdinalIgnoreCase))
            {
                arg = "";
            }

            string targetPath = arg.Trim();

            // Only "/D" followed by a space is removed, case-insensitively; 3 is that prefix's
            // length.
            if (targetPath.StartsWith("/D ", StringComparison.OrdinalIgnoreCase))
            {
                targetPath = targetPath.Substring(3).TrimStart();
            }
            // As with cmd's cd, the quotes around a path such as "C:\Program Files" are dropped.
            targetPath = targetPath.Trim('"');

            // A bare cd or chdir prints the current directory instead of changing it.
            if (string.IsNullOrEmpty(targetPath))
            {
                StdoutWriteLine(this.WorkingDirectory);
                return;
            }

            string expandedPath = Environment.ExpandEnvironmentVariables(targetPath);

            try
            {
                string fullPath = !string.IsNullOrEmpty(WorkingDirectory) && Path.IsPathFullyQualified(WorkingDirectory)
                    ? Path.GetFullPath(expandedPath, WorkingDirectory)
                    : Path.GetFullPath(expandedPath);

                if (Directory.Exists(fullPath))
                {
                    WorkingDirectory = fullPath;
                }
                else
                {
                    this.StdErrWriteLine($"找不到路径 '{targetPath}'，因为该目录不存在。");
                }
            }
            catch (Exception ex)
            {
                this.StdErrWriteLine($"cd 命令出错: {ex.Message}");
            }
        }

    }
}
