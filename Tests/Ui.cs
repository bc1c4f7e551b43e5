/*
 * Lets tests drive WinForms from the test thread. OnDialog polls Application.OpenForms on a 100 ms
 * WinForms timer, which keeps ticking inside a modal dialog's own message loop on the same thread,
 * so it can answer that dialog. WaitFor pumps messages so timers and asynchronous callbacks run
 * while a test waits. Field and Call reach private members by reflection. The assembly attribute
 * turns off parallel tests, because settings, the registry and static state are shared.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Drives the program's forms as a user would: answers modal dialogs from inside their own message loop,
    // pumps messages while waiting, and reaches the forms' private controls and handlers.
    static class Ui
    {
        /// <summary>
        /// The timer is stopped and disposed before answering, so each handler answers only one
        /// form. Disposing the returned timer cancels a handler that has not fired yet.
        /// </summary>
        public static IDisposable OnDialog(Func<Form, bool> matches, Action<Form> answer)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    // Only visible forms are candidates, and the first match in OpenForms is
                    // answered.
                    if (form.Visible && matches(form))
                    {
                        timer.Stop();
                        timer.Dispose();
                        answer(form);
                        // Returning ends the enumeration, because answer may close forms and
                        // change OpenForms.
                        return;
                    }
                }
            };
            timer.Start();
            return timer;
        }

        public static IDisposable OnDialog<T>(Action<T> answer) where T : Form
        {
            return OnDialog(f => f is T, f => answer((T)f));
        }

        // Answers the next MessageBox with the given result and hands back its text.
        public static Func<string> OnMessageBox(DialogResult result)
        {
            // Both lambdas share this variable. It stays null until a box is answered, so the
            // returned function yields null if called too early.
            string text = null;
            // The box form is matched by its type name, and setting DialogResult on a modal form
            // closes it.
            OnDialog(f => f.GetType().Name == "MessageBoxForm", f =>
            {
                text = (string)Field(f, "msgbox_text");
                f.DialogResult = result;
            });
            return () => text;
        }

        public static void WaitFor(Func<bool> done, int milliseconds = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                // A TimeoutException is thrown after 15 s by default, and the 20 ms sleep stops
                // the loop from spinning.
                if (watch.ElapsedMilliseconds > milliseconds) throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static object Field(object target, string name)
        {
            // Only instance fields are searched, public or not. For an unknown name GetField
            // returns null, and GetValue then throws a NullReferenceException.
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        public static T Field<T>(object target, string name)
        {
            return (T)Field(target, name);
        }

        public static object Call(object target, string name, params object[] args)
        {
            // The method is looked up by name alone, and args must fit its parameters. Exceptions
            // from the handler arrive wrapped in a TargetInvocationException.
            return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }
    }
}
