using System;
using System.Windows;
using Sofa.Core.Localization;
using Sofa.Core.Logging;

namespace Sofa.Core.UI
{
    /// <summary>Message boxes of SW+ (over the active window).</summary>
    public static class Msg
    {
        private const string Caption = "SW+";

        public static void Info(string text) => Show(text, (int)MessageBoxButton.OK, (int)MessageBoxImage.Information);

        public static void Warn(string text) => Show(text, (int)MessageBoxButton.OK, (int)MessageBoxImage.Warning);

        /// <summary>Shows the text and the cause of <paramref name="ex"/> (may be null) and logs the exception.</summary>
        public static void Error(string text, Exception ex)
        {
            if (ex != null) Log.Error(text, ex);
            string cause = ex?.GetBaseException().Message;
            Show(string.IsNullOrEmpty(cause) ? text : text + Environment.NewLine + Environment.NewLine + cause, (int)MessageBoxButton.OK, (int)MessageBoxImage.Error);
        }

        /// <summary>Yes/No.</summary>
        public static bool Confirm(string text) => Show(text, (int)MessageBoxButton.YesNo, (int)MessageBoxImage.Question) == (int)MessageBoxResult.Yes;

        /// <summary>Yes/No/Cancel; null is Cancel.</summary>
        public static bool? Ask(string text)
        {
            switch (Show(text, (int)MessageBoxButton.YesNoCancel, (int)MessageBoxImage.Question))
            {
                case (int)MessageBoxResult.Yes: return true;
                case (int)MessageBoxResult.No: return false;
                default: return null;
            }
        }

        /// <summary>Runs an action of the UI; a failure is shown through <see cref="Error"/> (headed by
        /// <paramref name="context"/>, or the "unexpected error" text), a cancellation ends it quietly.</summary>
        public static void Guard(Action action, string context = null)
        {
            try { action(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Error(context ?? L.T("Common.UnexpectedError"), ex); }
        }

        /// <summary>MessageBoxButton/MessageBoxImage values in, MessageBoxResult value out. Where WPF can't be
        /// loaded (no desktop, e.g. under Mono) the text goes to the log and the answer is None (0).</summary>
        private static int Show(string text, int buttons, int image)
        {
            try { return ShowBox(text, buttons, image); }
            catch (Exception ex) when (ex is System.IO.FileNotFoundException || ex is TypeLoadException)
            {
                Log.Warn(text);
                return (int)MessageBoxResult.None;
            }
        }

        private static int ShowBox(string text, int buttons, int image)
            => (int)MessageBox.Show(text, Caption, (MessageBoxButton)buttons, (MessageBoxImage)image);
    }
}
