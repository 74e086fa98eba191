// Stand-in for WPF's PresentationFramework under Mono, where WPF does not run: only the
// MessageBox.Show(string) that SeldaRo calls. It writes the text to stderr instead of a window.
using System;

namespace System.Windows
{
    public enum MessageBoxResult
    {
        None = 0,
        OK = 1
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            Console.Error.WriteLine(messageBoxText);
            return MessageBoxResult.OK;
        }
    }
}
