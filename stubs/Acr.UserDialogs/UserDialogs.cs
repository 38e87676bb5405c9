// Stand-in for the Acr.UserDialogs library: the phone's progress dialog, shown as lines on the
// console. The host finds the open dialog through UserDialogs.Current and cancels it as the user
// would with ProgressDialog.Cancel().
using System;
using System.Collections.Generic;
using System.Linq;

namespace Acr.UserDialogs
{
    public enum MaskType { Black, Gradient, Clear, None }

    public interface IProgressDialog : IDisposable
    {
        int PercentComplete { get; set; }
        bool IsShowing { get; }
        void Show();
        void Hide();
    }

    public interface IUserDialogs
    {
        IProgressDialog Progress(string title = null, Action onCancel = null, string cancelText = null, bool show = true, MaskType? maskType = null);
    }

    public static class UserDialogs
    {
        static readonly List<ProgressDialog> open = new List<ProgressDialog>();

        public static IUserDialogs Instance { get; } = new ConsoleUserDialogs();

        /// <summary>The most recently shown progress dialog that is still open, or null.</summary>
        public static ProgressDialog Current
        {
            get { lock (open) return open.LastOrDefault(); }
        }

        internal static void Opened(ProgressDialog dialog)
        {
            lock (open) open.Add(dialog);
        }

        internal static void Closed(ProgressDialog dialog)
        {
            lock (open) open.Remove(dialog);
        }

        class ConsoleUserDialogs : IUserDialogs
        {
            public IProgressDialog Progress(string title = null, Action onCancel = null, string cancelText = null, bool show = true, MaskType? maskType = null)
            {
                var dialog = new ProgressDialog(title, onCancel, cancelText);
                if (show)
                {
                    dialog.Show();
                }
                return dialog;
            }
        }
    }

    public class ProgressDialog : IProgressDialog
    {
        readonly Action onCancel;
        int percentComplete;

        public ProgressDialog(string title, Action onCancel, string cancelText)
        {
            Title = title;
            CancelText = cancelText;
            this.onCancel = onCancel;
        }

        public string Title { get; }
        public string CancelText { get; }
        public bool CanCancel => onCancel != null;
        public bool IsShowing { get; private set; }

        public int PercentComplete
        {
            get => percentComplete;
            set
            {
                if (value == percentComplete)
                    return;
                percentComplete = value;
                Console.WriteLine($"progress: {Title} {value}%");
            }
        }

        public void Show()
        {
            if (IsShowing)
                return;
            IsShowing = true;
            UserDialogs.Opened(this);
            Console.WriteLine($"progress: {Title}");
        }

        public void Hide()
        {
            if (!IsShowing)
                return;
            IsShowing = false;
            UserDialogs.Closed(this);
            Console.WriteLine($"progress: {Title} closed");
        }

        /// <summary>
        /// What the dialog's cancel button does: closes the dialog and calls the cancel action.
        /// Returns false when the dialog has no cancel button (no cancel action).
        /// </summary>
        public bool Cancel()
        {
            if (onCancel == null || !IsShowing)
                return false;
            Hide();
            onCancel();
            return true;
        }

        public void Dispose() => Hide();
    }
}
