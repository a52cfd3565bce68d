using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace ZenroTix.Tests
{
    /// <summary>
    /// One UI thread for all window tests: Mono's WinForms serves a single message loop, so every
    /// form is made and driven on this thread through Ui(), while the test thread waits.
    /// </summary>
    internal static class FormHost
    {
        private static Form _marshal;

        static FormHost()
        {
            // The UI thread must not touch this class's statics before this constructor returns.
            ManualResetEvent ready = new ManualResetEvent(false);
            Form marshal = null;
            Thread thread = new Thread(() =>
            {
                marshal = new Form();
                IntPtr handle = marshal.Handle;
                ready.Set();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            _marshal = marshal;
        }

        public static T Ui<T>(Func<T> func)
        {
            return (T)_marshal.Invoke(func);
        }

        public static void Ui(Action action)
        {
            _marshal.Invoke(action);
        }

        /// <summary>
        /// Waits on the test thread, letting the UI thread work, until condition holds on the UI
        /// thread or timeoutMs passes.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < end)
            {
                if (Ui(condition))
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return Ui(condition);
        }

        /// <summary>
        /// A private field of the form, such as a designer control.
        /// </summary>
        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }
    }
}
