/*
 * Starts a PowerShell startup script behind a small splash window and turns its outcome into the
 * launcher's exit code. Main checks that the script exists, then uses a per-session named mutex so
 * that only one launcher runs at a time. SplashForm starts the script once it is shown, and gives
 * it the path of a JSON status file through an environment variable. A UI timer then polls that
 * file for progress text and watches for the process to exit. If the process exits non-zero
 * without ever producing a status file, the script is started once more from its text. Any other
 * failure ends in an error box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace HermesOffline
{
    internal static class LauncherProgram
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // BaseDirectory normally ends with a separator, and it is trimmed so the folder is
            // stored without one. The folder is used later as the working directory and as the
            // -CoreRoot value.
            string core = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            string script = Path.Combine(core, "Start-Hermes.ps1");
            if (!File.Exists(script))
            {
                MessageBox.Show(
                    "Не найден файл запуска:\r\n" + script + "\r\n\r\nПереустановите Hermes.",
                    "Hermes", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Exit code 2 marks a missing script, which keeps it apart from the codes that
                // Finish later returns.
                return 2;
            }

            bool created;
            // The constructor asks for initial ownership, so created is false only when another
            // launcher in the same session already holds the name. The mutex stays held until
            // Application.Run returns.
            using (Mutex mutex = new Mutex(true, @"Local\HermesDesktopOfflineLauncher", out created))
            {
                if (!created)
                {
                    // Already starting (or running) — stay quiet.
                    return 0;
                }
                SplashForm splash = new SplashForm(core, script, args);
                Application.Run(splash);
                // ExitCode is set only by Finish, so closing the window before that leaves it at
                // 0.
                return splash.ExitCode;
            }
        }
    }

    internal sealed class SplashForm : Form
    {
        private readonly string core;
        private readonly string script;
        private readonly string[] passArgs;
        /// <summary>
        /// The process id in the file name keeps separate launchers from sharing one status file.
        /// </summary>
        private readonly string statusFile;
        private readonly Label stageLabel;
        private readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// Error lines arrive on a background thread while OnTick reads the buffer on the UI
        /// thread, so both sides lock on this builder.
        /// </summary>
        private readonly StringBuilder stderr = new StringBuilder();
        private Process process;
        /// <summary>
        /// Set only after a successful start; it limits the text-based retry to a single attempt.
        /// </summary>
        private bool usedFallback;
        private bool finished;

        public int ExitCode { get; private set; }

        public SplashForm(string core, string script, string[] passArgs)
        {
            this.core = core;
            this.script = script;
            this.passArgs = passArgs ?? new string[0];
            this.statusFile = Path.Combine(
                Path.GetTempPath(),
                "hermes-launch-" + Process.GetCurrentProcess().Id + ".json");

            SuspendLayout();
            // Positions and sizes below are in 96-DPI units and are scaled to the display's DPI.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Hermes";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(440, 150);
            Font = new Font("Segoe UI", 9.75F);
            BackColor = Color.White;

            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            PictureBox logo = new PictureBox();
            logo.Location = new Point(20, 22);
            logo.Size = new Size(48, 48);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            try
            {
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("HermesLogo.png");
                if (s != null)
                    logo.Image = Image.FromStream(s);
            }
            catch { }

            Label title = new Label();
            title.Text = "Hermes запускается";
            title.Font = new Font("Segoe UI Semibold", 13F);
            title.Location = new Point(84, 20);
            title.AutoSize = true;

            stageLabel = new Label();
            stageLabel.Text = "Проверяю установку…";
            stageLabel.Location = new Point(86, 54);
            stageLabel.Size = new Size(340, 40);
            stageLabel.ForeColor = Color.FromArgb(70, 70, 70);

            ProgressBar bar = new ProgressBar();
            bar.Style = ProgressBarStyle.Marquee;
            bar.MarqueeAnimationSpeed = 30;
            bar.Location = new Point(20, 104);
            bar.Size = new Size(400, 16);

            Label hint = new Label();
            hint.Text = "Первый запуск может занять 1–2 минуты.";
            hint.Location = new Point(18, 124);
            hint.AutoSize = true;
            hint.ForeColor = Color.Gray;

            Controls.AddRange(new Control[] { logo, title, stageLabel, bar, hint });
            ResumeLayout(false);
            PerformLayout();

            timer = new System.Windows.Forms.Timer();
            timer.Interval = 400;
            timer.Tick += OnTick;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // On a failed start, StartScript has already called Finish and closed the form, so the
            // timer is not started.
            if (!StartScript(false))
                return;
            timer.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stopping here also covers the user closing the splash, so no tick runs against a
            // closing form.
            timer.Stop();
            base.OnFormClosing(e);
        }

        private static string Quote(string value)
        {
            // Embedded double quotes are backslash-escaped, and the backslashes before them or
            // before the closing quote are doubled, for Windows argument parsing. For example,
            // a"b becomes "a\"b" and C:\dir\ becomes "C:\dir\\".
            return "\"" + Regex.Replace(value, @"(\\*)(""|\z)",
                m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : "")) + "\"";
        }

        /// <summary>
        /// The full System32 path is preferred; if it is missing, the bare name is resolved through
        /// PATH instead.
        /// </summary>
        private static string PowerShellExe()
        {
            string p = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
            return File.Exists(p) ? p : "powershell.exe";
        }

        /// <summary>
        /// Returns true once PowerShell has started. It returns false only after reporting the
        /// failure through Finish.
        /// </summary>
        private bool StartScript(bool fallback)
        {
            // A status file left by an earlier attempt is removed first, so its contents are not
            // read as the new run's progress.
            try { File.Delete(statusFile); } catch { }

            StringBuilder arguments = new StringBuilder();
            // Hidden window style and CreateNoWindow together keep any console off screen.
            arguments.Append("-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden ");

            if (!fallback)
            {
                arguments.Append("-File ").Append(Quote(script));
                foreach (string a in passArgs)
                {
                    arguments.Append(' ').Append(Quote(a));
                }
            }
            else
            {
                // Run the script from its text instead of -File.
                string command = "& ([scriptblock]::Create([IO.File]::ReadAllText('" +
                    script.Replace("'", "''") + "', [Text.Encoding]::UTF8))) -CoreRoot '" +
                    core.Replace("'", "''") + "'";
                // Here the arguments become PowerShell source rather than process arguments.
                // Dash-prefixed all-letter tokens stay bare as switches, and everything else is
                // single-quoted with inner quotes doubled. For example, -Force stays -Force, -1
                // becomes '-1', and it's becomes 'it''s'.
                foreach (string a in passArgs)
                {
                    bool isFlag = a.Length > 1 && a[0] == '-' && a.TrimStart('-').Length > 0
                        && a.TrimStart('-').All(char.IsLetter);
                    command += isFlag ? " " + a : " '" + a.Replace("'", "''") + "'";
                }
                // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode
                // produces.
                arguments.Append("-EncodedCommand ")
                    .Append(Convert.ToBase64String(Encoding.Unicode.GetBytes(command)));
            }

            ProcessStartInfo info = new ProcessStartInfo(PowerShellExe(), arguments.ToString());
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = core;
            // This variable is how the script learns where the status file is.
            info.EnvironmentVariables["HERMES_LAUNCHER_STATUS"] = statusFile;

            try
            {
                process = new Process();
                process.StartInfo = info;
                process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs ev)
                {
                    if (ev.Data != null)
                    {
                        lock (stderr)
                        {
                            stderr.AppendLine(ev.Data);
                        }
                    }
                };
                // Standard output is read and discarded, so the redirected pipe keeps draining and
                // cannot fill up and stall the child.
                process.OutputDataReceived += delegate { };
                process.Start();
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                usedFallback = fallback;
                return true;
            }
            catch (Exception ex)
            {
                Finish(1, "Не удалось запустить Windows PowerShell:\r\n" + ex.Message, null);
                return false;
            }
        }

        private Dictionary<string, object> ReadStatus()
        {
            try
            {
                if (!File.Exists(statusFile))
                    return null;
                string raw = File.ReadAllText(statusFile, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(raw))
                    return null;
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return serializer.Deserialize<Dictionary<string, object>>(raw);
            }
            catch
            {
                return null;
            }
        }

        private static string Field(Dictionary<string, object> status, string key)
        {
            object value;
            if (status == null || !status.TryGetValue(key, out value) || value == null)
                return null;
            return value.ToString();
        }

        private void OnTick(object sender, EventArgs e)
        {
            if (finished)
                return;

            // The status is read before the exit check, so the last message is still shown on the
            // tick that sees the exit.
            Dictionary<string, object> status = ReadStatus();
            string message = Field(status, "message");
            if (!string.IsNullOrEmpty(message))
                stageLabel.Text = message;

            // While the script runs, the tick only refreshes the progress text.
            if (process == null || !process.HasExited)
                return;

            int code = process.ExitCode;
            if (code == 0)
            {
                Finish(0, null, null);
                return;
            }

            // A non-zero exit with no readable status on the first attempt starts the fallback.
            // The timer keeps running and the following ticks watch the new process.
            if (status == null && !usedFallback)
            {
                // Status file was never written — retry via text.
                StartScript(true);
                return;
            }

            string stderrText;
            lock (stderr)
            {
                stderrText = stderr.ToString().Trim();
            }

            // The script's own message counts as the error only when its stage is "error".
            // Otherwise a generic text with the code is used, plus up to 1200 characters of
            // stderr. For example, code 3 with stage "starting" shows the "код 3" text followed by
            // the stderr tail.
            string error = message;
            if (string.IsNullOrEmpty(error) || Field(status, "stage") != "error")
            {
                error = "Hermes не удалось запустить (код " + code + ").";
                if (stderrText.Length > 0)
                    error += "\r\n\r\n" + (stderrText.Length > 1200 ? stderrText.Substring(0, 1200) + "…" : stderrText);
            }

            Finish(code, error, Field(status, "log"));
        }

        private void Finish(int code, string error, string log)
        {
            // The flag and the timer stop come before the blocking message box, so no further tick
            // can act while it is open.
            finished = true;
            timer.Stop();
            ExitCode = code;

            try { File.Delete(statusFile); } catch { }

            if (error != null)
            {
                string text = error;
                if (!string.IsNullOrEmpty(log))
                    text += "\r\n\r\nЖурнал: " + log;
                text += "\r\n\r\nЕсли ошибка повторяется, передайте этот текст в ИТ-отдел.";
                MessageBox.Show(this, text, "Hermes", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Closing the form ends Application.Run, and Main then returns ExitCode.
            Close();
        }
    }
}
