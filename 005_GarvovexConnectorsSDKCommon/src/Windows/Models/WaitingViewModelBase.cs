/*
 * Base view model that runs work on a BackgroundWorker while exposing an IsWaiting flag, and that
 * can marshal actions to a stored dispatcher. A depth counter lets operations overlap, so
 * IsWaiting stays true until the last one completes. Its change is announced only on the
 * transitions into and out of waiting.
 */
namespace Garvovex.Connectors.SDK.Common.Windows.Models
{
    using System;
    using System.ComponentModel;
    using System.Windows.Threading;

    /// <summary>
    /// A base class for dialog window view models with support for blocking the window while running long-running operations
    /// on a background thread. Additionally all property change events are raised on the window thread.
    /// </summary>
    public class WaitingViewModelBase : ViewModelBase
    {
        #region Fields...

        /// <summary>
        /// Not assigned in this class. While it is null, ExecuteInUIThread runs actions inline on
        /// the caller's thread.
        /// </summary>
        protected Dispatcher CurrentViewDispatcher;
        private int _isWaitingDeepth = 0;

        #endregion // Fields...

        #region Properties...

        public bool IsWaiting
        {
            get
            {
                return _isWaitingDeepth > 0;
            }
        }
        #endregion Properties...
        #region Methods...

        #region Protected methods...

        /// <summary>
        /// Execute an action in the UI thread
        /// </summary>
        protected void ExecuteInUIThread(Action action)
        {
            // Copied to a local so the null check and the call use the same dispatcher even if the
            // field is reassigned meanwhile. Off the dispatcher's thread the action is posted and
            // runs later; on it, the action runs synchronously.
            Dispatcher saveCurrentViewDispatcher = CurrentViewDispatcher;
            if (saveCurrentViewDispatcher != null && !saveCurrentViewDispatcher.CheckAccess())
            {
                saveCurrentViewDispatcher.BeginInvoke(action, DispatcherPriority.Normal);
            }
            else
            {
                action();
            }
        }

        #endregion Protected methods...
        #region Private methods...

        /// <summary>
        /// Indicate whatever the UI thread is blocked
        /// </summary>
        private void EnterIsWaiting()
        {
            // Two overlapping operations move the depth 0→1 (notify), 1→2, 2→1, then 1→0 (notify).
            this._isWaitingDeepth++;
            if (this._isWaitingDeepth == 1)
            {
                this.OnPropertyChanged("IsWaiting");
            }
        }

        /// <summary>
        /// Release the UI thread from being blocked
        /// </summary>
        private void ExitIsWaiting()
        {
            this._isWaitingDeepth--;
            if (this._isWaitingDeepth == 0)
            {
                this.OnPropertyChanged("IsWaiting");
            }
        }

        #endregion Private methods...
        /// <summary>
        /// Marks waiting on the caller's thread before the worker starts. mainAction runs on a pool
        /// thread under a lock on this instance, which serializes it with other long operations of
        /// the same object and with their completion handlers. BackgroundWorker captures an
        /// exception from mainAction in args.Error. The completion handler runs on the context
        /// captured by RunWorkerAsync; it always leaves waiting first and only then reports the
        /// error. Errors are dropped when exceptionAction is null, and any exception thrown by
        /// exceptionAction is swallowed.
        /// </summary>
        protected void RunLongOperation(Action mainAction, Action<Exception> exceptionAction = null)
        {
            EnterIsWaiting();

            var worker = new BackgroundWorker();
            worker.DoWork += (s, e) =>
                                 {
                                     lock (this)
                                         {
                                             mainAction();
                                         }
                                 };

            worker.RunWorkerCompleted += (sender, args) =>
                                             {
                                                lock (this)
                                                 {
                                                    ExitIsWaiting();
                                                    if ((args.Error != null) && (exceptionAction != null))
                                                    {
                                                        try
                                                        {
                                                            exceptionAction(args.Error);
                                                        }
                                                        catch (Exception)
                                                        {
                                                        }
                                                    }
                                                 }
                                             };

            worker.RunWorkerAsync();
        }
        #endregion Methods...
    }
}
