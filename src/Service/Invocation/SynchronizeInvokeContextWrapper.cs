/*
 * Adapts a Windows Forms control, or the main form of an ApplicationContext, to ISynchronizeInvoke
 * so that calls can be marshalled onto that window's thread. Each member forwards straight to the
 * matching Control member.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace QuasaTec.Service.Invocation {
    public class SynchronizeInvokeWrapper : ISynchronizeInvoke {
        private readonly Control _targetControl;

        public SynchronizeInvokeWrapper(Control targetControl) {
            _targetControl = targetControl;
        }

        #region Implementation of ISynchronizeInvoke

        public IAsyncResult BeginInvoke(Delegate method, object[] args) {
            return _targetControl.BeginInvoke(method, args);
        }

        public object EndInvoke(IAsyncResult result) {
            return _targetControl.EndInvoke(result);
        }

        public object Invoke(Delegate method, object[] args) {
            return _targetControl.Invoke(method, args);
        }

        /// <summary>
        /// True when the caller is on a thread other than the one that owns the control's handle.
        /// </summary>
        public bool InvokeRequired => _targetControl.InvokeRequired;
        #endregion
    }

    public class SynchronizeInvokeContextWrapper : ISynchronizeInvoke {
        /// <summary>
        /// MainForm is read on every call rather than stored, so a form assigned or swapped later
        /// is the one used; it must be set before the first call.
        /// </summary>
        private readonly ApplicationContext _applicationContext;

        public SynchronizeInvokeContextWrapper(ApplicationContext applicationContext) {
            _applicationContext = applicationContext;
        }

        #region Implementation of ISynchronizeInvoke

        public IAsyncResult BeginInvoke(Delegate method, object[] args) {
            return _applicationContext.MainForm.BeginInvoke(method, args);
        }

        public object EndInvoke(IAsyncResult result) {
            return _applicationContext.MainForm.EndInvoke(result);
        }

        public object Invoke(Delegate method, object[] args) {
            return _applicationContext.MainForm.Invoke(method, args);
        }

        public bool InvokeRequired => _applicationContext.MainForm.InvokeRequired;
        #endregion
    }
}
