/*
 * Macro step carrying a command string and a flag for waiting until it exits. The constructor sets
 * its name, Command type and terminal icon.
 */
using FancyInput.Common;
using FancyInput.Models;
using FancyInput.Views;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;

namespace FancyInput.ViewModels
{
    public class MacroActionCommand : MacroAction
    {
        private string _command = "";
        /// <summary>
        /// Waiting for exit is on by default, and both fields are saved by ToDto.
        /// </summary>
        private bool _waitUntilExit = true;

        public string Command
        {
            get { return _command; }
            set
            {
                SetProperty(ref _command, value);
            }
        }

        public bool WaitUntilExit
        {
            get { return _waitUntilExit; }
            set
            {
                SetProperty(ref _waitUntilExit, value);
            }
        }

        public MacroActionCommand()
        {
            Name = "执行命令";
            ActionType = MacroActionType.Command;
            Icon = PathDataGeometry.TerminalRound;
        }
    }
}
