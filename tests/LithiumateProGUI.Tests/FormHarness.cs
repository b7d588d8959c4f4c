using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;


// One form at a time: the tests share the user settings and Mono's windowing.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LithiumateProGUI.Tests {
    /// <summary>
    /// Runs a test on a form made as Program makes it, on a thread of its own (the form names its
    /// thread, which can be done once a thread), and reaches the form's private members.
    /// </summary>
    static class FormHarness {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        public static void Run(Action<Fenreza.LithiumateProGUI> test) {
            Exception failure = null;
            Thread thread = new Thread(() => {
                try {
                    using (var form = new Fenreza.LithiumateProGUI()) {
                        // The test makes the polls itself, also while a dialog of its is open.
                        foreach (FieldInfo field in form.GetType().GetFields(Any))
                            if (field.FieldType == typeof(System.Windows.Forms.Timer))
                                ((System.Windows.Forms.Timer)field.GetValue(form)).Enabled = false;
                        form.Show();
                        test(form);
                    }
                } catch (Exception e) { failure = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>Opens each menu on the path and clicks its last item, as a person does.</summary>
        public static void ClickMenu(Fenreza.LithiumateProGUI form, params string[] path) {
            for (int i = 0; i < path.Length - 1; i++) form.Get<System.Windows.Forms.ToolStripMenuItem>(path[i]).ShowDropDown();
            form.Get<System.Windows.Forms.ToolStripMenuItem>(path[path.Length - 1]).PerformClick();
        }

        public static T Get<T>(this object obj, string name) {
            return (T)obj.GetType().GetField(name, Any).GetValue(obj);
        }

        public static void Set(this object obj, string name, object value) {
            obj.GetType().GetField(name, Any).SetValue(obj, value);
        }

        /// <summary>Calls a method by name; a ref argument's new value is left in args.</summary>
        public static object Call(this object obj, string name, params object[] args) {
            foreach (MethodInfo m in obj.GetType().GetMethods(Any)) {
                if (m.Name != name || m.GetParameters().Length != args.Length) continue;
                ParameterInfo[] ps = m.GetParameters();
                bool fits = true;
                for (int i = 0; i < ps.Length; i++)
                    if (args[i] != null && !ps[i].ParameterType.IsInstanceOfType(args[i])
                        && !(ps[i].ParameterType.IsByRef && ps[i].ParameterType.GetElementType().IsInstanceOfType(args[i])))
                        fits = false;
                if (!fits) continue;
                try { return m.Invoke(obj, args); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
            throw new MissingMethodException(name);
        }
    }
}

namespace LithiumateProGUI.Tests {
    using System.Collections.Generic;
    using System.Windows.Forms;

    /// <summary>
    /// Answers the modal dialogs a handler opens, in order, as a person would: each answer gets
    /// the dialog and clicks or closes it. The text of each message box is kept.
    /// </summary>
    sealed class DialogAnswers : IDisposable {
        readonly Queue<Action<Form>> answers;
        readonly Timer timer = new Timer { Interval = 50 };
        public readonly List<string> Seen = new List<string>();

        public DialogAnswers(params Action<Form>[] answerList) {
            answers = new Queue<Action<Form>>(answerList);
            timer.Tick += delegate {
                foreach (Form dialog in Application.OpenForms) {
                    if (!dialog.Modal || !dialog.Visible || answers.Count == 0) continue;
                    var field = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    Seen.Add(field != null ? (string)field.GetValue(dialog) : dialog.Text);
                    answers.Dequeue()(dialog);
                    break;
                }
            };
            timer.Start();
        }

        public static void Close(Form dialog) { dialog.Close(); }

        public static Action<Form> Enter(string text) {
            return dialog => {
                dialog.Controls.Find("entryBox", true)[0].Text = text;
                ((Button)dialog.AcceptButton).PerformClick();
            };
        }

        /// <summary>Clicks the dialog's button that shows this text, as on a file dialog.</summary>
        public static Action<Form> Click(string buttonText) {
            return dialog => {
                foreach (Control control in dialog.Controls)
                    if (control is Button && control.Text == buttonText) ((Button)control).PerformClick();
            };
        }

        public void Dispose() { timer.Dispose(); }
    }
}
