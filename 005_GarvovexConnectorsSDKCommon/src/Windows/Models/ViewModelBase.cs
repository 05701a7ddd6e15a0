using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using IxroRa.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common.Windows.Models
{
    /// <summary>
    /// ViewModel base class.
    /// </summary>
    [Serializable]
    public class ViewModelBase : INotifyPropertyChanged
    {
        #region Public methods

        /// <summary>
        /// Registers the property change.
        /// </summary>
        /// <param name="propertyChangeHandler">The property change handler.</param>
        public void RegisterPropertyChange(PropertyChangedEventHandler propertyChangeHandler)
        {
            PropertyChanged += propertyChangeHandler;
            // Subscribes first, then lets derived classes react to the newly added handler.
            OnRegisterPropertyChange(propertyChangeHandler);
        }

        /// <summary>
        /// Unregisters the property change.
        /// </summary>
        /// <param name="propertyChangeHandler">The property change handler.</param>
        public void UnregisterPropertyChange(PropertyChangedEventHandler propertyChangeHandler)
        {
            PropertyChanged -= propertyChangeHandler;
            // Unsubscribes first, then lets derived classes react to the removed handler.
            OnUnregisterPropertyChange(propertyChangeHandler);
        }

        #endregion
        #region INotifyPropertyChanged Members

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called when [register property change].
        /// </summary>
        /// <param name="propertyChangeHandler">The property change handler.</param>
        protected virtual void OnRegisterPropertyChange(PropertyChangedEventHandler propertyChangeHandler)
        {
        }

        /// <summary>
        /// Called when [unregister property change].
        /// </summary>
        /// <param name="propertyChangeHandler">The property change handler.</param>
        protected virtual void OnUnregisterPropertyChange(PropertyChangedEventHandler propertyChangeHandler)
        {
        }

        /// <summary>
        /// The raise event method.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event.</param>
        public virtual void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                // The sender argument is ignored, so listeners always see this object as sender.
                // This overload does not switch threads.
                PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// Notifies listeners that a property value has changed.
        /// </summary>
        /// <param name="name">The name.</param>
        public virtual void OnPropertyChanged([Localizable(false)] string name)
        {
            // Copied to a local so that an unsubscribe on another thread between the check and the
            // call cannot leave a null delegate.
            var handler = PropertyChanged;

            if (handler != null)
            {
                Dispatcher dispatcher = null;
                if (Application.Current != null)
                {
                    dispatcher = Application.Current.Dispatcher;
                }

                // Off the UI thread, the notification is queued to the application dispatcher and
                // raised later without blocking the caller. With no Application, or on its thread,
                // it is raised at once on the calling thread.
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    dispatcher.BeginInvoke(handler, DispatcherPriority.Normal, this, new PropertyChangedEventArgs(name));
                }
                else
                {
                    handler(this, new PropertyChangedEventArgs(name));
                }
            }
        }

        /// <summary>
        /// Notifies listeners that a property or properties value has changed.
        /// </summary>
        /// <param name="names">The names.</param>
        [Localizable(false)]
        public virtual void OnPropertyChanged(IEnumerable<string> names)
        {
            foreach (var name in names)
            {
                // Each name is raised separately and follows the same thread rule as a single
                // change.
                OnPropertyChanged(name);
            }
        }

        #endregion
        #region Debugging Aides

        /// <summary>
        /// Warns the developer if this object does not have
        /// a public property with the specified name. This 
        /// method does not exist in a Release build.
        /// </summary>
        [Localizable(false)]
        [Conditional("DEBUG")]
        [DebuggerStepThrough()]
        public void VerifyPropertyName(string propertyName)
        {
            // Verify that the property name matches a real, public, instance property on this object.
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                // [Conditional("DEBUG")] drops calls to this method from non-DEBUG builds, so this
                // check and its throw run only in DEBUG.
                string msg = "Invalid property name: " + propertyName;
                DebugHelper.Assert(false, msg);
                throw new ArgumentException(msg);
            }
        }
        #endregion // Debugging Aides
    }
}
