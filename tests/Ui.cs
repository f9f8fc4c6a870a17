using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Acts as the user while a path under test runs its message loop or a modal dialog: every
    /// 50 ms it answers each open message box with the next answer (OK when none is left),
    /// recording its text, and hands every other open form to the test's step until the step
    /// says it is done.
    /// </summary>
    sealed class User : IDisposable
    {
        public readonly List<string> Messages = new List<string>();
        private readonly Queue<DialogResult> answers;
        private readonly Dictionary<Form, DialogResult> answered = new Dictionary<Form, DialogResult>();
        private readonly Timer timer = new Timer { Interval = 50 };

        public User(Func<Form, bool> step, params DialogResult[] answers)
        {
            this.answers = new Queue<DialogResult>(answers);
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!form.Visible)
                        continue;
                    if (form.GetType().Name == "MessageBoxForm")
                    {
                        if (!answered.ContainsKey(form))
                        {
                            Messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form));
                            answered[form] = this.answers.Count > 0 ? this.answers.Dequeue() : DialogResult.OK;
                        }
                        form.DialogResult = answered[form];
                    }
                    else if (step != null)
                    {
                        // Cleared while it runs, so a modal dialog it opens does not call it again.
                        Func<Form, bool> current = step;
                        step = null;
                        if (!current(form))
                            step = current;
                    }
                }
            };
            timer.Start();
        }

        public User(params DialogResult[] answers) : this(null, answers)
        {
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
