/*
 * Installs one executable, embedded as a manifest resource, into a per-user folder under local
 * application data, then launches it. When the window first appears, the form streams the resource
 * to a temporary ".new" file while moving the progress bar. It then checks the file's SHA-256
 * against a fixed hex digest and only after that moves it into place, keeping any earlier copy as
 * a backup. Desktop and Start menu shortcuts follow, then the game starts. On any failure it
 * deletes the temporary file, shows the exception message and closes; Program only runs this form
 * on an STA thread.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace NeonFuryOfflineSetup {
    sealed class SetupForm : Form {
        const string ResourceName = "NeonFuryFPGA.Payload";
        const string GameFileName = "NeonFuryFPGA.exe";
        /// <summary>
        /// Compared case-insensitively with the uppercase hex string built in InstallAsync, so the
        /// letter case here does not matter.
        /// </summary>
        const string ExpectedSha256 = "774FA7C3366A6630AFCB7B30DEA723BE946A2BBBEFFEEBC239997F0A710AD24E";
        readonly ProgressBar progress = new ProgressBar();
        readonly Label status = new Label();
        /// <summary>
        /// Makes OnShown start InstallAsync at most once per form instance.
        /// </summary>
        bool installationStarted;

        public SetupForm() {
            Text = "NEON FURY FPGA Setup";
            ClientSize = new Size(570, 245);
            MinimumSize = new Size(540, 280);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft JhengHei UI", 10F);
            BackColor = Color.White;
            ForeColor = Color.FromArgb(28, 28, 28);

            var title = new Label { Text = "安裝 NEON FURY", Font = new Font("Microsoft JhengHei UI", 24F, FontStyle.Bold), AutoSize = true, Location = new Point(34, 28) };
            Controls.Add(title);
            var copy = new Label { Text = "正在自動安裝，完成後會直接啟動遊戲。", ForeColor = Color.DimGray, AutoSize = true, Location = new Point(38, 82) };
            Controls.Add(copy);

            progress.Location = new Point(40, 135); progress.Size = new Size(490, 14); progress.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top; Controls.Add(progress);
            status.Text = "準備安裝…"; status.ForeColor = Color.DimGray; status.AutoEllipsis = true;
            status.Location = new Point(40, 163); status.Size = new Size(490, 24); status.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            Controls.Add(status);
        }

        protected override async void OnShown(EventArgs e) {
            base.OnShown(e);
            if (installationStarted) return;
            installationStarted = true;
            await InstallAsync();
        }

        async Task InstallAsync() {
            // Starts empty so the catch block can tell whether the temporary path was ever set
            // before trying to delete it.
            string payloadPath = "";
            try {
                string installDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NeonFuryFPGA");
                Directory.CreateDirectory(installDirectory);
                payloadPath = Path.Combine(installDirectory, "NeonFuryFPGA.exe.new");
                status.Text = "正在安裝遊戲…";
                using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)) {
                    if (resource == null) throw new InvalidDataException("安裝資料不存在，請重新下載 setup.exe。");
                    // FileMode.Create truncates any leftover .new file, and FileShare.None keeps
                    // other handles off it while writing.
                    using (var output = new FileStream(payloadPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        var buffer = new byte[1024 * 1024];
                        long copied = 0;
                        int read;
                        while ((read = await resource.ReadAsync(buffer, 0, buffer.Length)) > 0) {
                            await output.WriteAsync(buffer, 0, read);
                            copied += read;
                            // Scales progress to 0–90 and leaves the rest for the later steps; 30
                            // MB copied of a 60 MB resource gives 45. The multiply is done in
                            // long, and an empty resource never enters the loop, so there is no
                            // division by zero.
                            progress.Value = Math.Min(90, (int)(copied * 90 / resource.Length));
                        }
                    }
                }

                status.Text = "正在驗證安裝內容…";
                string actualSha256;
                // The hash is read back from disk after the write stream is disposed. BitConverter
                // yields dash-separated pairs, and the dashes are removed to match the constant's
                // format.
                using (var sha = SHA256.Create())
                using (var file = File.OpenRead(payloadPath))
                    actualSha256 = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
                if (!string.Equals(actualSha256, ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("安裝資料驗證失敗，請重新下載 setup.exe。");

                string gamePath = Path.Combine(installDirectory, GameFileName);
                string backupPath = Path.Combine(installDirectory, "NeonFuryFPGA.exe.backup");
                // File.Replace puts the verified file at gamePath and moves the old one to
                // backupPath, ignoring metadata merge errors; either branch leaves no .new file
                // behind.
                if (File.Exists(gamePath)) File.Replace(payloadPath, gamePath, backupPath, true);
                else File.Move(payloadPath, gamePath);

                // CreateShortcut swallows its own errors, so a missing shortcut never aborts the
                // install.
                CreateShortcut(gamePath, installDirectory, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                string startMenuDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "NEON FURY FPGA");
                Directory.CreateDirectory(startMenuDirectory);
                CreateShortcut(gamePath, installDirectory, startMenuDirectory);

                progress.Value = 100;
                status.Text = "安裝完成，正在啟動遊戲…";
                var startInfo = new ProcessStartInfo(gamePath) { WorkingDirectory = installDirectory };
                // The game starts before the blocking message box, and Close then ends
                // Application.Run in Main.
                Process.Start(startInfo);
                MessageBox.Show("NEON FURY 已安裝完成。", "安裝完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            } catch (Exception exception) {
                // Cleanup errors are ignored so the user sees the original exception message; only
                // the .new file is removed.
                try {
                    if (!string.IsNullOrEmpty(payloadPath) && File.Exists(payloadPath)) File.Delete(payloadPath);
                } catch {
                }
                status.Text = "安裝失敗";
                MessageBox.Show(exception.Message, "無法完成安裝", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// Late-binds the WScript.Shell COM object to write "NEON FURY FPGA.lnk" into
        /// shortcutDirectory. Any failure, including an unregistered ProgID that leaves
        /// CreateInstance with a null type, is silently ignored.
        /// </summary>
        static void CreateShortcut(string gamePath, string installDirectory, string shortcutDirectory) {
            try {
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(shellType);
                string shortcutPath = Path.Combine(shortcutDirectory, "NEON FURY FPGA.lnk");
                dynamic link = shell.CreateShortcut(shortcutPath);
                link.TargetPath = gamePath;
                link.WorkingDirectory = installDirectory;
                link.Description = "NEON FURY FPGA Edition";
                link.Save();
            } catch {
            }
        }
    }

    static class Program {
        /// <summary>
        /// WinForms and the COM shell object both need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }
    }
}
