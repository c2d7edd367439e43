/*
 * Keeps one running instance with a named mutex, and gives later launches a named pipe for passing
 * their command line to that instance. A later launch sends its arguments as one '|'-joined line
 * and exits before any window is created. The first instance claims the mutex, then starts a
 * background listener that reads one line per connection and acts on it on the UI thread. It can
 * open a project file, bring the main window forward, or hand over to an elevated copy of the
 * program. For the elevated copy, it frees the pipe and releases the mutex, so the new process can
 * become the first instance, and closes the window once the copy has started; if the launch fails,
 * it takes the mutex back and keeps listening.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace FancyInput
{
    public partial class App : Application
    {
        /// <summary>
        /// Static so it lives for the whole process; it is set to null only after the restart path
        /// has released it.
        /// </summary>
        private static Mutex? _mutex;
        private const string MutexName = "FancyInput_SingleInstance_Mutex";
        private const string PipeName = "FancyInputPipe";
        /// <summary>
        /// Volatile because StartPipeServer and the listener thread both write it while the
        /// listener's loop reads it; clearing it ends the loop after the current connection.
        /// </summary>
        private volatile bool _pipeServerRunning = true;
        private Thread? _pipeThread;

        protected override void OnStartup(StartupEventArgs e)
        {
            // 重启命令：通知旧实例退出 → 退出自己 → 新实例会以管理员权限启动
            if (e.Args.Length > 0 && e.Args[0] == "--restart-as-admin")
            {
                // 通知旧实例允许退出
                if (Current.MainWindow is FancyInputMainWindow mw) mw.AllowExit();
                try
                {
                    // The whole argument list is sent, flag included; the receiver checks that
                    // args[0] is the flag and relaunches with everything after it.
                    using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                    // Throws if no listener accepts within one second; the empty catch swallows
                    // that, and the process still shuts down below.
                    client.Connect(1000);
                    using var writer = new StreamWriter(client);
                    var argsStr = string.Join("|", e.Args);
                    writer.WriteLine(argsStr);
                    writer.Flush();
                }
                catch { }
                // Returning before base.OnStartup means no window from StartupUri is ever created
                // in this process.
                Current.Shutdown();
                return;
            }

            // isNew is false when another process already created this named mutex; in that case
            // this thread does not gain ownership.
            _mutex = new Mutex(true, MutexName, out bool isNew);

            if (!isNew)
            {
                // 已有实例运行 → 当前实例退出
                if (Current.MainWindow is FancyInputMainWindow mw) mw.AllowExit();
                try
                {
                    if (e.Args.Length > 0)
                    {
                        // 带参数启动（从.fip文件关联打开等）→ 转发给已有实例
                        using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                        client.Connect(1000);
                        using var writer = new StreamWriter(client);
                        // Arguments are joined with '|' and split again by the listener, so an
                        // argument that itself contains '|' arrives as several pieces.
                        var argsStr = string.Join("|", e.Args);
                        writer.WriteLine(argsStr);
                        writer.Flush();
                    }
                    else
                    {
                        // 无参数重复启动 → 通知已有实例激活主窗口
                        using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                        client.Connect(1000);
                        using var writer = new StreamWriter(client);
                        // Matches the listener's "--show" branch, which restores and activates the
                        // existing main window.
                        writer.WriteLine("--show");
                        writer.Flush();
                    }
                }
                catch { }
                Current.Shutdown();
                return;
            }

            // 首个实例 → 启动管道监听
            StartPipeServer();
            // Only the first instance gets here, so only it creates the main window from
            // StartupUri.
            base.OnStartup(e);
        }

        private void StartPipeServer()
        {
            _pipeServerRunning = true;
            // Each pass creates a new single-instance server pipe, serves one client and disposes
            // the pipe at the end of the pass. The next sender then has to wait for the loop to
            // come round again.
            _pipeThread = new Thread(() =>
            {
                // 管道访问权限仅授予当前用户
                while (_pipeServerRunning)
                {
                    // The access rule is rebuilt every pass and grants full control to the current
                    // user's SID only.
                    var userSid = WindowsIdentity.GetCurrent().User;
                    var ps = new PipeSecurity();
                    ps.AddAccessRule(new PipeAccessRule(userSid!, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                    using var pipe = NamedPipeServerStreamAcl.Create(
                        PipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, ps);
                    try
                    {
                        // Blocks the thread until a sender connects; the IsBackground flag set
                        // below stops this wait from keeping the process alive at exit.
                        pipe.WaitForConnection();
                        using var reader = new StreamReader(pipe);
                        // Only the first line is read; a client that disconnects without writing
                        // gives null, and the pass ends there.
                        var line = reader.ReadLine();
                        if (!string.IsNullOrEmpty(line))
                        {
                            // Split always returns at least one element, so args[0] is always safe
                            // to read.
                            var args = line.Split('|');

                            // 打开 .fip 文件
                            if (File.Exists(args[0]))
                            {
                                // The file check runs on the listener thread, and the window work
                                // is marshalled to the UI thread. The three checks are separate
                                // ifs, so args[0] is tested against each of them.
                                Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    if (Current.MainWindow is FancyInputMainWindow mw)
                                        mw.OpenProjectFile(args[0]);
                                }));
                            }

                            // --restart-as-admin：旧实例允许退出 + 以管理员权限启动新实例
                            if (args[0] == "--restart-as-admin")
                            {
                                // Cleared before the handover so this is the last pass of the
                                // loop, unless the launch fails and sets it again.
                                _pipeServerRunning = false;
                                Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    // 以管理员权限启动新实例
                                    var forwardedArgs = args.Skip(1).ToArray();
                                    // Each remaining argument is wrapped in quotes, e.g.
                                    // ["--restart-as-admin", "a.fip"] becomes
                                    // "\"a.fip\""; with no extra arguments Arguments is
                                    // empty.
                                    var argsStr = string.Join(" ", forwardedArgs.Select(a => "\"" + a + "\""));
                                    // UseShellExecute must be true for the "runas" verb to ask for
                                    // elevation; if the user declines, Process.Start throws.
                                    var psi = new System.Diagnostics.ProcessStartInfo
                                    {
                                        FileName = System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName!,
                                        Arguments = argsStr,
                                        UseShellExecute = true,
                                        Verb = "runas"
                                    };
                                    // The pipe name and the mutex are freed before the launch, so
                                    // the elevated process finds no owner and becomes the first
                                    // instance. ReleaseMutex works here because Invoke runs on the
                                    // UI thread that created the mutex in OnStartup.
                                    pipe.Dispose();
                                    _mutex?.ReleaseMutex();
                                    _mutex?.Dispose();
                                    _mutex = null;
                                    try { System.Diagnostics.Process.Start(psi); }
                                    catch
                                    {
                                        // 用户拒绝提权：本实例继续运行，重新持有互斥体，监听循环继续
                                        _mutex = new Mutex(true, MutexName, out bool isFirst);
                                        _pipeServerRunning = isFirst;
                                        return;
                                    }
                                    // 告诉主窗口允许退出
                                    if (Current.MainWindow is FancyInputMainWindow mw)
                                    {
                                        mw.AllowExit();
                                        mw.Close();
                                    }
                                }));
                            }

                            // --show：激活主窗口
                            if (args[0] == "--show")
                                Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    if (Current.MainWindow is FancyInputMainWindow mw)
                                    {
                                        // Show, then un-minimise, then Activate, so a hidden or
                                        // minimised window comes back and takes focus.
                                        mw.Show();
                                        if (mw.WindowState == WindowState.Minimized)
                                            mw.WindowState = WindowState.Normal;
                                        mw.Activate();
                                    }
                                }));
                        }
                    }
                    catch { }
                }
            });
            // A foreground thread blocked in WaitForConnection would keep the process running
            // after Shutdown.
            _pipeThread.IsBackground = true;
            _pipeThread.Start();
        }
    }
}
