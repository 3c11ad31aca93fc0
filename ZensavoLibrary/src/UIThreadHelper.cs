using System;
using System.Threading.Tasks;
using Eto.Forms;

namespace Zensavo
{
    /// <summary>
    /// Helper class for showing dialogs and handling UI operations safely on the UI thread.
    /// Rhino/Eto dialogs need to run on the UI thread, even when called from async contexts.
    /// </summary>
    public static class UIThreadHelper
    {
        /// <summary>
        /// Shows an error message dialog on the UI thread.
        /// </summary>
        public static void ShowError(string message, string title = "Error")
        {
            // Invoke blocks the calling thread until the box is dismissed.
            InvokeOnUIThread(() => MessageBox.Show(message, title, MessageBoxType.Error));
        }

        /// <summary>
        /// Shows an information message dialog on the UI thread.
        /// </summary>
        public static void ShowInfo(string message, string title = "Information")
        {
            InvokeOnUIThread(() => MessageBox.Show(message, title, MessageBoxType.Information));
        }

        /// <summary>
        /// Shows a message dialog with custom buttons and type on the UI thread.
        /// </summary>
        public static DialogResult ShowDialog(
            string message,
            string title,
            MessageBoxButtons buttons = MessageBoxButtons.OK,
            MessageBoxType type = MessageBoxType.Information)
        {
            // Returns the button the user pressed, carried back through the generic overload.
            return InvokeOnUIThread(() =>
                MessageBox.Show(message, title, buttons, type, MessageBoxDefaultButton.Default));
        }

        /// <summary>
        /// Shows a message dialog with a specific owner, buttons, type and default focus.
        /// Pass <paramref name="parent"/> as <c>null</c> for no owner.
        /// </summary>
        public static DialogResult ShowDialog(
            Control parent,
            string message,
            string title,
            MessageBoxButtons buttons = MessageBoxButtons.OK,
            MessageBoxType type = MessageBoxType.Information,
            MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.OK)
        {
            return InvokeOnUIThread(() =>
                MessageBox.Show(parent, message, title, buttons, type, defaultButton));
        }

        /// <summary>
        /// Executes an action on the UI thread.
        /// If no Application instance exists (in tests), executes directly.
        /// Otherwise, uses Application.Invoke to marshal to the UI thread.
        /// </summary>
        public static void InvokeOnUIThread(Action action)
        {
            // Without an Application instance, for example in tests, the action runs on the
            // calling thread.
            if (Application.Instance == null)
            {
                action();
                return;
            }
            // Application.Invoke is synchronous, so calling this from a background thread waits
            // until the UI thread has run the action.
            Application.Instance.Invoke(action);
        }

        /// <summary>
        /// Executes a function on the UI thread and returns its result.
        /// If no Application instance exists (in tests), executes directly.
        /// </summary>
        public static T InvokeOnUIThread<T>(Func<T> func)
        {
            if (Application.Instance == null)
            {
                return func();
            }

            // The result is captured by the closure and is valid once the blocking Invoke returns.
            T result = default(T);
            Application.Instance.Invoke(() => result = func());
            return result;
        }

        /// <summary>
        /// Executes an action on the UI thread asynchronously.
        /// If no Application instance exists, the action runs inline.
        /// </summary>
        public static Task InvokeOnUIThreadAsync(Action action)
        {
            if (Application.Instance == null)
            {
                action();
                return Task.CompletedTask;
            }

            // The returned task completes once the UI thread has run the action; awaiting it does
            // not block the UI thread.
            return Application.Instance.InvokeAsync(action);
        }
    }
}
