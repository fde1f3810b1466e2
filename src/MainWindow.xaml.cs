/*
 * Reads the first command-line argument as a command, acts on it, and then closes the window.
 * ReadCommand splits the text and fills the shared fields: file name, directory, arguments,
 * process name, the admin flag and three status flags. The constructor then uses those flags to
 * choose what to do. It shows an error, brings a running process to the front, or asks before
 * starting the file or opening the folder. Commands that finish inside ReadCommand set done, so
 * the constructor does nothing more for them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using Forms = System.Windows.Forms;

namespace DesktopLauncher {
    public partial class MainWindow : Window {

        /// <summary>
        /// These Win32 imports let the window bring an already running process to the front instead
        /// of starting a second copy.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        private string fileName;
        private string workingDirectory = string.Empty;
        private string fileArgs = string.Empty;
        /// <summary>
        /// Filled only by file commands that carry the ori flag; if a process with this name is
        /// running, it is focused instead of started.
        /// </summary>
        private string processName = string.Empty;
        private bool runAsAdmin;
        /// <summary>
        /// Set to true as soon as ReadCommand starts, and cleared only by its default case when
        /// that case gets an invalid drive.
        /// </summary>
        private bool commandRecognized = false;
        /// <summary>
        /// Set by ExtractDirectory when the first path segment is not a single word character.
        /// </summary>
        private bool incorrectPath = false;
        /// <summary>
        /// Set by commands that are fully handled inside ReadCommand (checkinst, version, sleep).
        /// </summary>
        private bool done = false;

        public MainWindow() {
            InitializeComponent();

            if (App.Current.Properties["Args"] != null) {
                string[] args = (string[])App.Current.Properties["Args"];

                // Only the first argument is used; any others are ignored.
                ReadCommand(args[0]);

                if (!done) {
                    if (!commandRecognized) {
                        MessageBox.Show(Strings.CommandNotRecognized, "Pin Anything Launcher");
                    } else if (incorrectPath) {
                        MessageBox.Show(Strings.FileNotFound + "\n" + workingDirectory + fileName, "Pin Anything Launcher");
                    } else {

                        if (!string.IsNullOrEmpty(processName)) {
                            Process[] ps = Process.GetProcessesByName(processName);
                            if (ps.Length > 0) {
                                // IsIconic is true for a minimized window. Show command 4 restores
                                // it and 8 shows it in its current state; SetForegroundWindow then
                                // activates it.
                                if (IsIconic(ps[0].MainWindowHandle)) {
                                    ShowWindow(ps[0].MainWindowHandle, 4);
                                } else {
                                    ShowWindow(ps[0].MainWindowHandle, 8);
                                }

                                SetForegroundWindow(ps[0].MainWindowHandle);

                                // Returning here means the file is not also started.
                                Close();
                                return;
                            }
                        }

                        try {
                            // Folder commands leave fileName null, so only the directory path is
                            // passed to Process.Start.
                            if (string.IsNullOrEmpty(fileName)) {
                                Process.Start(workingDirectory);
                            } else {
                                ProcessStartInfo p = new ProcessStartInfo();
                                p.WorkingDirectory = workingDirectory;
                                p.FileName = fileName;
                                p.Arguments = fileArgs;

                                // The runas verb asks for elevation. It is used only when the OS
                                // major version is 6 or higher and the file ends in .exe.
                                if (runAsAdmin && Environment.OSVersion.Version.Major >= 6 && fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
                                    p.Verb = "runas";
                                }

                                // A file starts only after Yes in this dialog; No ends without
                                // starting anything.
                                if (MessageBox.Show(Strings.ConfirmStart + "\n" + workingDirectory + fileName + " " + fileArgs,
                                    "Pin Anything Launcher", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                                    Process.Start(p);
                                }
                            }
                        } catch (Exception exc) {
                            // Opening the same path again can raise a second, more specific
                            // exception; its details are added to the error shown.
                            string diagnostic = string.Empty;
                            try {
                                File.OpenRead(workingDirectory + fileName).Dispose();
                            } catch (Exception exc2) {
                                diagnostic = exc2.Message + "\n" + exc2.GetType().FullName + "\n" + exc2.HResult;
                            }

                            MessageBox.Show(exc.Message + "\n" + workingDirectory + fileName + " " + fileArgs
                                + "\n\n" + exc.GetType().FullName + "\n" + exc.HResult + "\n\n" + diagnostic, "Pin Anything Launcher");
                        }

                    }
                }

            } else {
                MessageBox.Show(Strings.Installed, "Pin Anything Launcher");
            }

            Close();
        }

        private void ReadCommand(string arg) {
            string[] mainSplitted = arg.Split(new[] { "//" }, StringSplitOptions.None);
            string info = mainSplitted.Length > 1 ? mainSplitted[1] : string.Empty;
            string[] pathSplitted = info.Split('/');
            commandRecognized = true;

            switch (pathSplitted[0]) {
                case "checkinst":
                    MessageBox.Show(Strings.Installed, "Pin Anything Launcher");
                    done = true;
                    break;
                case "version":
                    Version v = Assembly.GetExecutingAssembly().GetName().Version;
                    MessageBox.Show(Strings.Version + v.Major + "." + v.Minor + "." + v.Build, "Pin Anything Launcher");
                    done = true;
                    break;
                case "shutdown":
                    fileName = "shutdown.exe";
                    fileArgs = "-s -hybrid -t 0 -d u:0:0";
                    break;
                case "restart":
                    fileName = "shutdown.exe";
                    fileArgs = "-r -t 0 -d u:0:0";
                    break;
                case "logout":
                    fileName = "shutdown.exe";
                    fileArgs = "-l";
                    break;
                case "sleep":
                    // The arguments mean suspend without forcing and with wake events left
                    // enabled; a false result means sleep failed.
                    if (!Forms.Application.SetSuspendState(Forms.PowerState.Suspend, false, false)) {
                        MessageBox.Show(Strings.CouldNotSleep, "Pin Anything Launcher");
                    }
                    done = true;
                    break;
                case "file":
                    bool original = false;
                    info = info.Remove(0, "file".Length + 1);

                    // Flags are recognized only in the order ori then adm; each Remove drops the
                    // flag and its slash.
                    if (pathSplitted[1] == "ori") {
                        info = info.Remove(0, "ori".Length + 1);
                        original = true;
                        if (pathSplitted[2] == "adm") {
                            info = info.Remove(0, "adm".Length + 1);
                            runAsAdmin = true;
                        }
                    } else if (pathSplitted[1] == "adm") {
                        info = info.Remove(0, "adm".Length + 1);
                        runAsAdmin = true;
                    }

                    pathSplitted = info.Split('/');
                    // The last segment is the file name; %20 is the only escape that gets decoded.
                    fileName = pathSplitted[pathSplitted.Length - 1].Replace("%20", " ");
                    workingDirectory = ExtractDirectory(pathSplitted, false);

                    // Text after a second "//" becomes the arguments; anything after a third "//"
                    // is dropped.
                    if (mainSplitted.Length > 2) {
                        fileArgs = mainSplitted[2].Replace("%20", " ");
                    }

                    if (original) {
                        processName = StripExtension(fileName);
                    }
                    break;
                case "folder":
                    info = info.Remove(0, "folder".Length + 1);
                    pathSplitted = info.Split('/');
                    workingDirectory = ExtractDirectory(pathSplitted, true);
                    break;
                default:
                    // Text without a known command is read as a drive path; if the drive is
                    // invalid, the command counts as unrecognized.
                    fileName = pathSplitted[pathSplitted.Length - 1].Replace("%20", " ");
                    workingDirectory = ExtractDirectory(pathSplitted, false);

                    if (incorrectPath) {
                        commandRecognized = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Example: C, Users, x with folder true gives C:\Users\x\; with folder false, the last
        /// segment is left out and the result is C:\Users\.
        /// </summary>
        private string ExtractDirectory(string[] splitPath, bool folder) {
            string dir = splitPath[0] + ":\\";
            for (int i = 1; i < splitPath.Length - 1; i++) {
                dir += splitPath[i] + "\\";
            }
            if (folder && splitPath.Length > 1) {
                dir += splitPath[splitPath.Length - 1] + "\\";
            }

            // The first segment must be exactly one letter, digit or underscore; any other value
            // sets incorrectPath, but the path is still built.
            Regex driveLetter = new Regex(@"^\w$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!driveLetter.Match(splitPath[0]).Success) {
                incorrectPath = true;
            }

            return dir.Replace("%20", " ");
        }

        /// <summary>
        /// Example: "app.v2.exe" splits into three parts; removing "exe" and its dot gives
        /// "app.v2". A name with no dot returns empty, which skips the running-process check.
        /// </summary>
        private string StripExtension(string fileName) {
            string[] splitFilename = fileName.Split('.');

            if (splitFilename.Length > 1) {
                return fileName.Substring(0, fileName.Length - splitFilename[splitFilename.Length - 1].Length - 1);
            }
            return string.Empty;
        }
    }
}
