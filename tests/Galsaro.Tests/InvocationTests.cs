/*
 * Checks that both synchronizing wrappers run a call on the thread that owns their control or
 * form. Calls made on the owning thread run in place, and calls made from a pool thread, whether
 * through Invoke or through BeginInvoke and EndInvoke, are marshalled back to that thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using QuasaTec.Service.Invocation;
using Xunit;
using static QuasaTec.Tests.TestSupport;

namespace QuasaTec.Tests
{
    public class InvocationTests
    {
        /// <summary>
        /// Must be called on the owning thread, because that thread's id is the one every call has
        /// to return.
        /// </summary>
        private static void RunsCallsOnTheOwnersThread(System.ComponentModel.ISynchronizeInvoke invoker)
        {
            int owner = Thread.CurrentThread.ManagedThreadId;
            Func<int> threadId = () => Thread.CurrentThread.ManagedThreadId;
            Assert.False(invoker.InvokeRequired);
            Assert.Equal(owner, invoker.Invoke(threadId, null));

            Task<(bool, object, object)> other = Task.Run(() =>
                (invoker.InvokeRequired, invoker.Invoke(threadId, null), invoker.EndInvoke(invoker.BeginInvoke(threadId, null))));
            // The test thread polls instead of blocking on the task, so it stays free while the
            // marshalled calls run.
            Assert.True(WaitFor(() => other.IsCompleted));
            Assert.Equal((true, owner, owner), ((bool, object, object))(other.Result.Item1, other.Result.Item2, other.Result.Item3));
        }

        [Fact]
        public void ControlWrapperMarshalsOntoTheControlsThread()
        {
            using (var control = new Control())
            {
                // Gives the control its handle on the test thread, which makes that thread its
                // owner.
                control.CreateControl();
                RunsCallsOnTheOwnersThread(new SynchronizeInvokeWrapper(control));
            }
        }

        [Fact]
        public void ContextWrapperMarshalsOntoTheMainFormsThreadOnceItIsSet()
        {
            using (var form = new Form())
            {
                var context = new ApplicationContext();
                var wrapper = new SynchronizeInvokeContextWrapper(context);
                // Until a main form is set, the context wrapper has nothing to ask and throws.
                Assert.Throws<NullReferenceException>(() => wrapper.InvokeRequired);
                // Reading Handle creates the form's window on the test thread before the form is
                // handed to the context.
                Assert.NotEqual(IntPtr.Zero, form.Handle);
                context.MainForm = form;
                RunsCallsOnTheOwnersThread(wrapper);
            }
        }
    }
}
