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

        public static void Info(string text) => MessageBox.Show(text, Caption, MessageBoxButton.OK, MessageBoxImage.Information);

        public static void Warn(string text) => MessageBox.Show(text, Caption, MessageBoxButton.OK, MessageBoxImage.Warning);

        /// <summary>Shows the text and the cause of <paramref name="ex"/> (may be null) and logs the exception.</summary>
        public static void Error(string text, Exception ex)
        {
            if (ex != null) Log.Error(text, ex);
            string cause = ex?.GetBaseException().Message;
            MessageBox.Show(string.IsNullOrEmpty(cause) ? text : text + Environment.NewLine + Environment.NewLine + cause,
                Caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>Yes/No.</summary>
        public static bool Confirm(string text)
            => MessageBox.Show(text, Caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        /// <summary>Yes/No/Cancel; null is Cancel.</summary>
        public static bool? Ask(string text)
        {
            switch (MessageBox.Show(text, Caption, MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
            {
                case MessageBoxResult.Yes: return true;
                case MessageBoxResult.No: return false;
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
    }
}
