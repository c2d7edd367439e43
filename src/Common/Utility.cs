/*
 * Small shared helpers. TrySetClipboardText puts text on the clipboard and reports a failure (for
 * example while another program holds the clipboard) as false with the error message, instead of
 * throwing.
 */
using System.Windows;

namespace FancyInput.Common
{
    public static class Utility
    {
        public static bool TrySetClipboardText(string text, out string errorString)
        {
            try
            {
                Clipboard.SetDataObject(text, true);
                errorString = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                errorString = ex.Message;
                return false;
            }
        }
    }
}
