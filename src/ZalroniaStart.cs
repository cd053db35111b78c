/*
 * Starts the game client l2.exe from the system_en folder next to the launcher, after rewriting
 * shortcuts in the launcher folder and removing a helper program and its ini file. Main first
 * checks that the client exists, showing a message and returning 1 if it does not.
 * RefreshShortcuts, CleanPresence and the client start then run in that order inside one try. A
 * failure in cleanup or start shows the error and returns 2, shortcut errors are swallowed, and
 * success returns 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal class ZalroniaStart {
    /// <summary>
    /// Only L2HeinePresence processes whose executable path matches the one in dir (ignoring case)
    /// are killed, so same-named programs elsewhere keep running; processes whose module cannot be
    /// read or that have already exited are skipped.
    /// </summary>
    private static void CleanPresence(string dir) {
        string ini = Path.Combine(dir, "presence.ini");
        string exe = Path.GetFullPath(Path.Combine(dir, "L2HeinePresence.exe"));
        foreach (Process process in Process.GetProcessesByName("L2HeinePresence")) {
            using (process) {
                try {
                    if (!String.Equals(Path.GetFullPath(process.MainModule.FileName), exe, StringComparison.OrdinalIgnoreCase)) continue;
                    process.Kill();
                    // This IOException is not caught by either handler below, so it reaches Main
                    // and ends in exit code 2.
                    if (!process.WaitForExit(5000)) throw new IOException("Presence ainda em uso.");
                }
                catch (System.ComponentModel.Win32Exception) { }
                catch (InvalidOperationException) { }
            }
        }
        // A missing file is not an error here, but a file still locked throws and aborts the
        // launch.
        File.Delete(exe);
        File.Delete(ini);
    }

    /// <summary>
    /// Any failure is swallowed by the empty catch, so shortcuts can be left partly updated without
    /// notice.
    /// </summary>
    private static void RefreshShortcuts() {
        object shellObject = null;
        try {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string target = Path.Combine(root, "Jogar L2 Zalronia.exe");
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            shellObject = Activator.CreateInstance(shellType);
            string[] names = { "L2 Zalronia.lnk", "l2 - Atalho.lnk", "Jogar L2 Zalronia.lnk" };
            foreach (string name in names) {
                string path = Path.Combine(root, name);
                // "L2 Zalronia.lnk" is always written, even when new. The other two names are only
                // rewritten when they already exist.
                if (name != "L2 Zalronia.lnk" && !File.Exists(path)) continue;
                object shortcutObject = shellType.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shellObject, new object[] { path });
                try {
                    Type shortcutType = shortcutObject.GetType();
                    shortcutType.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, shortcutObject, new object[] { target });
                    shortcutType.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, shortcutObject, new object[] { root });
                    // ",0" selects the first icon stored in the launcher executable.
                    shortcutType.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, shortcutObject, new object[] { target + ",0" });
                    shortcutType.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, shortcutObject, new object[] { "" });
                    shortcutType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, shortcutObject, null);
                }
                finally {
                    // Each shortcut's COM reference is released even when a property set fails.
                    Marshal.FinalReleaseComObject(shortcutObject);
                }
            }
        }
        catch { }
        finally {
            if (shellObject != null) Marshal.FinalReleaseComObject(shellObject);
        }
    }

    /// <summary>
    /// The shell COM object and the message boxes expect a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main() {
        string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "system_en");
        string exe = Path.Combine(dir, "l2.exe");
        if (!File.Exists(exe)) {
            MessageBox.Show("Extraia o cliente completo antes de jogar.", "L2 Zalronia");
            return 1;
        }
        try {
            RefreshShortcuts();
            CleanPresence(dir);
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = exe;
            info.WorkingDirectory = dir;
            info.UseShellExecute = true;
            Process.Start(info);
        }
        catch (Exception ex) {
            MessageBox.Show("Não foi possível preparar o cliente. Feche o jogo e tente novamente.\n" + ex.Message, "L2 Zalronia");
            return 2;
        }
        return 0;
    }
}
