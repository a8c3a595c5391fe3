using System;

namespace ObriZa
{
    /// <summary>
    /// Lets only one plan load at a time. The holder of the lock releases it once the plan window
    /// is built; UCPlanLoadingStatus shows a banner while IsLoading is true.
    /// </summary>
    public class PlanLoadingManager
    {
        public static PlanLoadingManager Instance { get; } = new PlanLoadingManager();

        private readonly object sync = new object();
        private string progressMessage = "";

        public bool IsLoading { get; private set; }

        /// <summary>
        /// Raised when the lock is taken or released and when the message changes, possibly off
        /// the UI thread.
        /// </summary>
        public event EventHandler IsLoadingChanged;

        public string ProgressMessage
        {
            get => progressMessage;
            set
            {
                progressMessage = value;
                IsLoadingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool TryLockLoading()
        {
            lock (sync)
            {
                if (IsLoading) return false;
                IsLoading = true;
                progressMessage = "plan openen";
            }
            IsLoadingChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void UnlockLoading()
        {
            lock (sync)
            {
                IsLoading = false;
                progressMessage = "";
            }
            IsLoadingChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
