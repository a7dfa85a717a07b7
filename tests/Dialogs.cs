using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Answers the message boxes a test's code shows, so none waits for a person, and keeps
    /// their texts.  Runs from a timer of the UI thread, which a modal box keeps pumping.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        public readonly List<string> texts = new List<string>();
        public DialogResult answer = DialogResult.Yes;
        readonly Timer timer = new Timer();

        public Dialogs()
        {
            timer.Interval = 20;
            timer.Tick += delegate
            {
                foreach (Form form in new List<Form>(Application.OpenForms.Cast()))
                {
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text == null) continue;
                    texts.Add((string)text.GetValue(form));
                    form.DialogResult = answer;
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Pumps the UI thread's messages until the condition holds or the time runs out.
        /// </summary>
        public static bool waitFor(Func<bool> condition, int milliseconds = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            return true;
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }

    static class FormCollectionExtensions
    {
        public static IEnumerable<Form> Cast(this FormCollection forms)
        {
            foreach (Form f in forms) yield return f;
        }
    }
}
