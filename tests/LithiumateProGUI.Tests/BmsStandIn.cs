using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace LithiumateProGUI.Tests {
    /// <summary>
    /// The BMS stand-in of stubs/ on pipes instead of a serial port: what the form transmits goes
    /// to it, and its answer is handed to the form's receive code.
    /// </summary>
    sealed class BmsStandIn : IDisposable {
        public static readonly string Root = FindRoot();
        public readonly string DataFile;
        readonly Process process;
        readonly StringBuilder received = new StringBuilder();

        public BmsStandIn() {
            DataFile = Path.GetTempFileName();
            File.Copy(Path.Combine(Root, "stubs", "bms-data.txt"), DataFile, true);
            var start = new ProcessStartInfo("python3", "-u \"" + Path.Combine(Root, "stubs", "bms.py") + "\" \"" + DataFile + "\"") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            process = Process.Start(start);
            new Thread(() => {
                int b;
                while ((b = process.StandardOutput.BaseStream.ReadByte()) >= 0)
                    lock (received) received.Append((char)b);
            }) { IsBackground = true }.Start();
        }

        static string FindRoot() {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "bms.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>Replaces one line of the stand-in's data file, as a person edits it.</summary>
        public void SetData(string key, string hex) {
            string[] lines = File.ReadAllLines(DataFile);
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].StartsWith(key + "=")) lines[i] = key + "=" + hex;
            File.WriteAllLines(DataFile, lines);
            File.SetLastWriteTime(DataFile, DateTime.Now.AddSeconds(5));
        }

        /// <summary>Sends text and returns what came back once the stand-in went quiet.</summary>
        public string Send(string text) {
            byte[] bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(text);
            process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            process.StandardInput.BaseStream.Flush();
            int last = -1;
            for (int waited = 0; waited < 3000; waited += 100) {
                Thread.Sleep(100);
                lock (received) {
                    if (received.Length == last && last > 0) break;
                    last = received.Length;
                }
            }
            lock (received) {
                string answer = received.ToString();
                received.Clear();
                return answer;
            }
        }

        /// <summary>
        /// One poll as the form's timers make it: BmsTx transmits, the stand-in answers and the
        /// form's receive code takes the answer.
        /// </summary>
        public void Poll(Fenreza.LithiumateProGUI form) {
            TextBox sent = form.Get<TextBox>("txToBmsTextArea");
            int before = sent.Text.Length;
            // A state a handler asked for is taken first, as BmsTxTimerTick takes it.
            string next = form.Get<object>("nextCommToBmsState").ToString();
            if (next != "NoNewCommState") {
                SetState(form, next);
                form.Set("nextCommToBmsState", Enum.Parse(form.Get<object>("nextCommToBmsState").GetType(), "NoNewCommState"));
            }
            Assert(form.Call("BmsTx"));
            string answer = Send(sent.Text.Substring(before));
            if (answer.Length > 0) form.Call("RxDataFromCommPort", answer);
        }

        static void Assert(object ok) {
            if (!(bool)ok) throw new InvalidOperationException("BmsTx failed");
        }

        public static void SetState(Fenreza.LithiumateProGUI form, string state) {
            var field = typeof(Fenreza.LithiumateProGUI).GetField("commToBmsState",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            field.SetValue(form, Enum.Parse(field.FieldType, state));
        }

        public static string State(Fenreza.LithiumateProGUI form) {
            return form.Get<object>("commToBmsState").ToString();
        }

        /// <summary>Connects the form to the stand-in: home screen, identity, settings, variables.</summary>
        public void Connect(Fenreza.LithiumateProGUI form) {
            SetState(form, "CheckIfBMS");
            for (int i = 0; i < 4; i++) Poll(form);
        }

        public void Dispose() {
            try { process.Kill(); } catch (InvalidOperationException) { }
            File.Delete(DataFile);
        }
    }
}
