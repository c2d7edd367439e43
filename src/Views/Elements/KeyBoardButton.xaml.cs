/*
 * Maps a detected keyboard key onto KeyBoardCodeType by enum name and takes the source key from
 * the input's mapping type: the Windows key for Windows mapping and the raw key for BIOS mapping.
 * A match sets the view model's selected key, and a failed match shows a warning. In both cases
 * detection ends. Input without the needed key, or with no mapping type, leaves detection running.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FancyInput.Models;
using FancyInput.ViewModels;

namespace FancyInput.Views.Elements
{
    /// <summary>
    /// KeyBoardButton.xaml 的交互逻辑
    /// </summary>
    public partial class KeyBoardButton : ElementBase
    {
        public KeyBoardButton(ElementViewModel elementViewModel) : base(elementViewModel)
        {
            InitializeComponent();
            this.GetInputWhenDetecting += HandleGetInputWhenDetecting;
        }
        protected void HandleGetInputWhenDetecting(InputArgs args)
        {
            FipKeys? key = args.Key;
            FipRawKeys? rawKey = args.RawKey;
            var keyBoardMappingType = args.KeyBoardMappingType;
            switch (keyBoardMappingType)
            {
                // Input without a mapping type is ignored, and detection continues.
                case null:
                    break;
                case KeyBoardMappingType.Windows:
                    // A Windows-mapped input with no Key is skipped, so a raw key alone never sets
                    // the selection under Windows mapping.
                    if (key != null)
                    {
                        //检测到按键，且转换为类型存在
                        if (Enum.TryParse(key.Value.ToString(), out KeyBoardCodeType result))
                        {
                            ElementViewModel.SelectedKeyBoardButton = result;
                        }
                        //检测到按键，但转换失败
                        else
                        {
                            AppMessageBox.Show("无法将检测到的按键转换为 KeyBoardCodeType。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        StopDetecting();
                    }
                    break;
                case KeyBoardMappingType.BIOS:
                    // Both branches parse into the same KeyBoardCodeType, so a raw key maps only
                    // when its enum name matches a KeyBoardCodeType name.
                    if (rawKey != null)
                    {
                        //检测到按键，且转换为类型存在
                        if (Enum.TryParse(rawKey.Value.ToString(), out KeyBoardCodeType result2))
                        {
                            ElementViewModel.SelectedKeyBoardButton = result2;
                        }
                        //检测到按键，但转换失败
                        else
                        {
                            AppMessageBox.Show("无法将检测到的按键转换为 KeyBoardCodeType。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        StopDetecting();
                    }
                    break;

                default:
                    // Any mapping type other than Windows or BIOS throws out of the detection
                    // handler and doesn't end detection.
                    throw new InvalidOperationException("未知的键盘映射类型");
            }
        }
    }
}
