using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Fenreza;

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
                    using (var form = new Fenreza.LithiumateProGUI()) test(form);
                } catch (Exception e) { failure = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        public static T Get<T>(this object obj, string name) {
            return (T)obj.GetType().GetField(name, Any).GetValue(obj);
        }

        public static void Set(this object obj, string name, object value) {
            obj.GetType().GetField(name, Any).SetValue(obj, value);
        }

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
