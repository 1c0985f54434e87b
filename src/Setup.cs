/*
 * Installs a per-user copy of an embedded executable, with a Start menu shortcut, an optional
 * desktop shortcut and a current-user uninstall registry entry, and can remove them again. With no
 * arguments, Main shows SetupForm, whose button calls Setup.Install. The registered "--uninstall"
 * command copies the running executable to a temp folder and starts that copy with "--remove" and
 * its own process id; the copy waits for that process to exit and then calls Remove. Install and
 * Remove hold the per-user mutex from LockApp for their whole run. Install snapshots files,
 * directory state and registry values before writing, and restores them if any step or the final
 * byte comparison fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Security.Principal;
using Microsoft.Win32;

internal static class Setup {
  /// <summary>
  /// Every managed path derives from this per-user folder. Install and Remove refuse to use it when
  /// it is a reparse point.
  /// </summary>
  internal static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PulseTweaks");
  internal static readonly string AppPath = Path.Combine(InstallDir, "Pulse-Tweaks.exe");
  internal static readonly string UninstallPath = Path.Combine(InstallDir, "Uninstall.exe");
  /// <summary>
  /// Per-user key in the Uninstall hive that Windows reads for its installed-programs list. Its
  /// UninstallString runs UninstallPath with "--uninstall", which enters the first branch of Main.
  /// </summary>
  internal const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PulseTweaks";
  /// <summary>
  /// Computed on each access, so the special folder is resolved when the shortcut is checked,
  /// written or deleted.
  /// </summary>
  internal static string StartLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Pulse Tweaks.lnk"); } }
  internal static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Pulse Tweaks.lnk"); } }

  /// <summary>
  /// Accepts exactly "--uninstall", exactly "--remove &lt;pid&gt;", or no arguments. Any exception
  /// becomes a message box and exit code 1.
  /// </summary>
  [STAThread] private static int Main(string[] args) {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    try {
      if (args.Length==1 && args[0]=="--uninstall") {
        // Windows can locate or lock the executing file: copy it into a disposable
        // directory and let the copy remove this installation afterwards.
        string temp = Path.Combine(Path.GetTempPath(), "Pulse-Uninstall-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        string copy = Path.Combine(temp, "Pulse-Remove.exe");
        // The GUID-named directory keeps the copy's path unique, so File.Copy never meets an
        // existing file.
        File.Copy(Assembly.GetExecutingAssembly().Location, copy);
        // Passing this process id lets the copy wait until UninstallPath is no longer running
        // before deleting it. Main then returns at once so this process can exit.
        Process.Start(new ProcessStartInfo(copy, "--remove " + Process.GetCurrentProcess().Id) { UseShellExecute = false });
        return 0;
      }
      if (args.Length==2 && args[0]=="--remove") {
        // The id must parse and be positive; anything else aborts before any removal.
        int parent; if (!int.TryParse(args[1], out parent) || parent <= 0) throw new ArgumentException("Invalid removal parent.");
        // Waits up to 10000 ms (10 seconds) for the parent to exit. If the parent is still
        // running, the IOException reaches Main and nothing is deleted.
        try { using (Process p = Process.GetProcessById(parent)) { if (!p.WaitForExit(10000)) throw new IOException("The original uninstaller is still open. Close it and try again."); } }
        catch (ArgumentException) {}
        Remove(); return 0;
      }
      if (args.Length != 0) throw new ArgumentException("Unknown setup option.");
      Application.Run(new SetupForm()); return 0;
    } catch (Exception ex) { MessageBox.Show(ex.Message, "Pulse Setup", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
  }
  /// <summary>
  /// The name carries the user's SID, so the lock is per user in the Local namespace. WaitOne(0)
  /// tries without blocking, and an abandoned mutex counts as acquired. On failure the handle is
  /// disposed before throwing; on success the caller owns it and must release it.
  /// </summary>
  private static Mutex LockApp() { Mutex mutex = new Mutex(false, "Local\\PulseTweaks-" + WindowsIdentity.GetCurrent().User.Value); bool acquired = false; try { acquired = mutex.WaitOne(0); } catch (AbandonedMutexException) { acquired = true; } if (!acquired) { mutex.Dispose(); throw new IOException("Close Pulse Tweaks before installing or uninstalling it."); } return mutex; }
  /// <summary>
  /// A missing directory passes. Only the attributes of the final directory are tested.
  /// </summary>
  private static void CheckDirectory() { if (Directory.Exists(InstallDir) && (File.GetAttributes(InstallDir) & FileAttributes.ReparsePoint) != 0) throw new IOException("Installation directory is a link. Choose a normal Windows profile directory before installing."); }
  /// <summary>
  /// Writes a unique sibling staging file with CreateNew and flushes it to disk. It then replaces
  /// or moves it into place, so the target holds either its old or its new full content. The
  /// finally block deletes the staging file if a step failed before the move.
  /// </summary>
  private static void WritePayloadAtomic(string target, byte[] bytes) { string staged = target + ".stage-" + Guid.NewGuid().ToString("N"); try { using (FileStream s = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { s.Write(bytes, 0, bytes.Length); s.Flush(true); } if (File.Exists(target)) File.Replace(staged, target, null); else File.Move(staged, target); } finally { if (File.Exists(staged)) File.Delete(staged); } }
  /// <summary>
  /// Loads an existing link through late-bound WScript.Shell COM and throws when its target is not
  /// AppPath, compared as full paths ignoring case. A missing link passes. The COM objects are
  /// released in the finally block.
  /// </summary>
  private static void CheckShortcutCollision(string linkPath) { if (!File.Exists(linkPath)) return; object wsh=null, ln=null; try { Type t=Type.GetTypeFromProgID("WScript.Shell", true); wsh=Activator.CreateInstance(t); ln=t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, wsh, new object[] {linkPath}); string target = (string)ln.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, ln, null); if (!string.Equals(Path.GetFullPath(target), Path.GetFullPath(AppPath), StringComparison.OrdinalIgnoreCase)) throw new IOException("A different shortcut named Pulse Tweaks already exists. Rename it before installation: " + linkPath); } finally { if (ln!=null) Marshal.FinalReleaseComObject(ln); if (wsh!=null) Marshal.FinalReleaseComObject(wsh); } }
  /// <summary>
  /// CreateShortcut with an existing path loads that link, so Save overwrites it. Collisions are
  /// checked earlier in Install.
  /// </summary>
  private static void Shortcut(string linkPath) { object wsh=null, ln=null; try { Type t=Type.GetTypeFromProgID("WScript.Shell", true); wsh=Activator.CreateInstance(t); ln=t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, wsh, new object[] {linkPath}); Type lt=ln.GetType(); lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, ln, new object[] {AppPath}); lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, ln, new object[] {InstallDir}); lt.InvokeMember("Description", BindingFlags.SetProperty, null, ln, new object[] {"Pulse Tweaks - gaming controls and diagnostics"}); lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, ln, null); } finally { if (ln!=null) Marshal.FinalReleaseComObject(ln); if (wsh!=null) Marshal.FinalReleaseComObject(wsh); } }
  /// <summary>
  /// Deletes the link only when it targets AppPath; links pointing elsewhere are left alone.
  /// </summary>
  private static void DeleteOwnedShortcut(string path) { if (!File.Exists(path)) return; object wsh=null, ln=null; try { Type t=Type.GetTypeFromProgID("WScript.Shell", true); wsh=Activator.CreateInstance(t); ln=t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, wsh, new object[] {path}); string target = (string)ln.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, ln, null); if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(AppPath), StringComparison.OrdinalIgnoreCase)) File.Delete(path); } finally { if (ln!=null) Marshal.FinalReleaseComObject(ln); if (wsh!=null) Marshal.FinalReleaseComObject(wsh); } }

  internal static void Install(bool desktop) {
    using (Mutex mutex=LockApp()) {
      try {
        CheckDirectory();
        // These checks run before anything is snapshotted or written, so throwing here changes
        // nothing. For example, installed 1.3 against this setup's 1.2 is blocked, while an equal
        // version reinstalls.
        if (File.Exists(AppPath)) {
          AssemblyName existing = AssemblyName.GetAssemblyName(AppPath);
          if (existing.Name != "Pulse-Tweaks") throw new IOException("The install location contains a different executable. Nothing changed.");
          if (existing.Version > Assembly.GetExecutingAssembly().GetName().Version) throw new IOException("A newer Pulse version is installed. Downgrade blocked to protect compatibility.");
        }
        // Checked before any write, so a foreign shortcut is never overwritten and later restored.
        CheckShortcutCollision(StartLink); if (desktop) CheckShortcutCollision(DesktopLink);
        // The desktop link is managed only when chosen, so rollback never touches an unrelated
        // existing desktop link.
        string[] managed = desktop ? new[] { AppPath, UninstallPath, StartLink, DesktopLink } : new[] { AppPath, UninstallPath, StartLink };
        Dictionary<string, byte[]> oldFiles = new Dictionary<string, byte[]>();
        // Keeps each file's full bytes, or null when it was absent. Rollback writes the bytes back
        // or deletes the file.
        foreach (string path in managed) oldFiles[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
        // Lets rollback delete the directory only if this run created it.
        bool hadInstallDir = Directory.Exists(InstallDir);
        Dictionary<string, object> oldValues = new Dictionary<string, object>(); Dictionary<string, RegistryValueKind> oldKinds = new Dictionary<string, RegistryValueKind>(); bool hadRegistration;
        // Copies each value with its kind. DoNotExpandEnvironmentNames keeps expandable strings
        // unexpanded, so restoring writes back the same text.
        using (RegistryKey old = Registry.CurrentUser.OpenSubKey(RegPath)) { hadRegistration = old != null; if (old != null) foreach (string name in old.GetValueNames()) { oldValues[name] = old.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames); oldKinds[name] = old.GetValueKind(name); } }
        try {
          Directory.CreateDirectory(InstallDir);
          using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload.Pulse-Tweaks.exe")) using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); WritePayloadAtomic(AppPath, m.ToArray()); }
          // The uninstaller is a byte copy of this setup executable, so "--uninstall" later runs
          // this same Main.
          WritePayloadAtomic(UninstallPath, File.ReadAllBytes(Assembly.GetExecutingAssembly().Location));
          Shortcut(StartLink); if (desktop) Shortcut(DesktopLink);
          using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath)) {
            k.SetValue("DisplayName", "Pulse Tweaks"); k.SetValue("DisplayVersion", "1.2.0"); k.SetValue("InstallLocation", InstallDir); k.SetValue("DisplayIcon", AppPath);
            // The path is quoted because it may contain spaces.
            k.SetValue("UninstallString", '"' + UninstallPath + '"' + " --uninstall"); k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd")); k.SetValue("NoModify", 1, RegistryValueKind.DWord); k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // Size in KB, rounded up. For example, 1,500,000 + 300,000 bytes plus 1023 gives
            // 1,801,023, and 1,801,023 / 1024 = 1758.
            k.SetValue("EstimatedSize", (int)((new FileInfo(AppPath).Length + new FileInfo(UninstallPath).Length + 1023L) / 1024L), RegistryValueKind.DWord);
          }
          // Rereads the embedded payload and compares it with the installed file through Base64
          // strings. A mismatch throws into the rollback.
          using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload.Pulse-Tweaks.exe")) using (MemoryStream expected = new MemoryStream()) { s.CopyTo(expected); if (Convert.ToBase64String(expected.ToArray()) != Convert.ToBase64String(File.ReadAllBytes(AppPath))) throw new IOException("Installed file verification failed."); }
        } catch (Exception ex) {
          // Errors are collected rather than rethrown, so each restore step is still attempted.
          List<string> rollbackErrors = new List<string>();
          foreach (var entry in oldFiles) {
            // Restores directly with WriteAllBytes, without the staged writer.
            try { if (entry.Value == null) { if (File.Exists(entry.Key)) File.Delete(entry.Key); } else File.WriteAllBytes(entry.Key, entry.Value); }
            catch (Exception rollbackEx) { rollbackErrors.Add(rollbackEx.Message); }
          }
          try {
            // With no prior key, the whole key is deleted, and false means a missing key does not
            // throw. Otherwise every current value is cleared and the snapshot is rewritten;
            // subkeys are untouched.
            if (!hadRegistration) Registry.CurrentUser.DeleteSubKeyTree(RegPath, false);
            else using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath)) { foreach (string name in k.GetValueNames()) k.DeleteValue(name, false); foreach (var value in oldValues) k.SetValue(value.Key, value.Value, oldKinds[value.Key]); }
            // Removed only if this run created the directory and nothing is left in it.
            if (!hadInstallDir && Directory.Exists(InstallDir) && Directory.GetFileSystemEntries(InstallDir).Length == 0) Directory.Delete(InstallDir);
          } catch (Exception rollbackEx) { rollbackErrors.Add(rollbackEx.Message); }
          // The caller receives one IOException whose message says either that the restore
          // succeeded or which rollback steps failed.
          throw new IOException("Installation failed: " + ex.Message + (rollbackErrors.Count == 0 ? "\nPrevious files and registration restored." : "\nRollback also reported: " + string.Join("; ", rollbackErrors.ToArray())));
        }
      } finally { mutex.ReleaseMutex(); }
    }
  }
  /// <summary>
  /// Answering No returns before the lock is taken. There is no snapshot here, so a failure partway
  /// reaches Main with earlier deletions kept.
  /// </summary>
  private static void Remove() {
    if (MessageBox.Show("Remove Pulse Tweaks and its shortcuts?\n\nThis does NOT undo tweaks. To restore settings first, cancel and use Recovery in Pulse.\n\nYour backups and logs will be kept.", "Uninstall Pulse Tweaks", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
    using (Mutex mutex=LockApp()) {
      try { CheckDirectory();
        if (File.Exists(AppPath)) File.Delete(AppPath);
        // Deletable because this process runs from the temp copy and the parent has already exited
        // or been waited for.
        if (File.Exists(UninstallPath)) File.Delete(UninstallPath);
        DeleteOwnedShortcut(StartLink);
        // Checked even when no desktop shortcut was installed. The ownership test protects
        // unrelated links.
        DeleteOwnedShortcut(DesktopLink);
        // Any other entries left in the directory keep it in place.
        if (Directory.Exists(InstallDir) && Directory.GetFileSystemEntries(InstallDir).Length == 0) Directory.Delete(InstallDir);
        Registry.CurrentUser.DeleteSubKeyTree(RegPath, false);
        MessageBox.Show("Pulse Tweaks was removed. Your settings, backups and logs were left intact.", "Pulse Tweaks", MessageBoxButtons.OK, MessageBoxIcon.Information);
      } finally { mutex.ReleaseMutex(); }
    }
  }
}

internal sealed class SetupForm : Form {
  /// <summary>
  /// Set only after a successful install. From then on the install button closes the form.
  /// </summary>
  private bool finished;
  private readonly CheckBox desktop = new CheckBox();
  private readonly CheckBox launch = new CheckBox();
  private readonly Button install = new Button();
  private readonly Label status = new Label();

  internal SetupForm() {
    Text = "Pulse Tweaks 1.2.0 Preview Setup"; ClientSize = new Size(640, 540); StartPosition = FormStartPosition.CenterScreen;
    // The layout uses fixed pixel positions, and AutoScaleMode.Dpi scales them for the display.
    FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; AutoScaleMode = AutoScaleMode.Dpi;
    BackColor = Color.FromArgb(14,14,22); ForeColor = Color.FromArgb(241,237,250); Font = new Font("Segoe UI", 10);
    Label brand = new Label { Text="P U L S E  /  SETUP", ForeColor=Color.FromArgb(190,156,255), Location=new Point(34,27), Size=new Size(560,25) };
    Label title = new Label { Text="Your setup. Your control.", Font=new Font("Segoe UI", 25, FontStyle.Bold), Location=new Point(29,67), Size=new Size(580,48) };
    Label info = new Label { Text="Install Pulse Tweaks for your Windows account.\nGaming controls, connection tests and local recovery.", ForeColor=Color.FromArgb(181,175,194), Location=new Point(34,129), Size=new Size(560,54) };
    Label loc = new Label { Text="INSTALL LOCATION", ForeColor=Color.FromArgb(190,156,255), Location=new Point(34,200), Size=new Size(560,22) };
    // Shows the fixed location, which cannot be edited.
    TextBox path = new TextBox { Text=Setup.InstallDir, ReadOnly=true, BorderStyle=BorderStyle.FixedSingle, BackColor=Color.FromArgb(27,26,38), ForeColor=this.ForeColor, Location=new Point(34,226), Size=new Size(566,30) };
    desktop.Text="Create a desktop shortcut"; desktop.Checked=true; desktop.Location=new Point(34,279); desktop.Size=new Size(560,27);
    launch.Text="Open Pulse after installation"; launch.Checked=true; launch.Location=new Point(34,312); launch.Size=new Size(560,27);
    Label trust = new Label { Text="No tweaks are applied during setup. Unsigned preview build.\nNative Windows installation and UI testing are still pending.", ForeColor=Color.FromArgb(181,175,194), Location=new Point(34,359), Size=new Size(560,48) };
    status.Location=new Point(34,417); status.Size=new Size(566,35); status.ForeColor=Color.FromArgb(192,168,228);
    install.Text="Install Pulse"; install.Location=new Point(400,471); install.Size=new Size(200,42); install.FlatStyle=FlatStyle.Flat; install.FlatAppearance.BorderSize=0; install.BackColor=Color.FromArgb(190,156,255); install.ForeColor=Color.FromArgb(25,14,43);
    Button cancel = new Button { Text="Close", Location=new Point(270,471), Size=new Size(110,42), FlatStyle=FlatStyle.Flat }; cancel.FlatAppearance.BorderSize=0; cancel.Click += delegate { Close(); };
    // Install runs synchronously on the UI thread. Refresh paints "Installing..." before the
    // blocking call starts.
    install.Click += delegate {
      if (finished) { Close(); return; }
      install.Enabled=false; status.Text="Installing..."; status.Refresh();
      // The options are disabled because they have already been applied.
      try { Setup.Install(desktop.Checked); finished=true; status.Text="Installed. Find Pulse Tweaks in your Start menu."; install.Text="Finish"; desktop.Enabled=false; launch.Enabled=false;
        // A launch failure is reported separately and does not undo or fail the installation.
        if (launch.Checked) { try { Process.Start(new ProcessStartInfo(Setup.AppPath) { UseShellExecute=true }); } catch (Exception ex) { MessageBox.Show("Installed, but could not launch: "+ex.Message, "Pulse Setup"); } }
      } catch (Exception ex) { status.Text="Installation did not complete."; MessageBox.Show(ex.Message, "Pulse Setup", MessageBoxButtons.OK, MessageBoxIcon.Error); }
      finally { install.Enabled=true; }
    };
    // AcceptButton makes Enter trigger install, and after success Enter triggers Finish.
    Controls.AddRange(new Control[] { brand, title, info, loc, path, desktop, launch, trust, status, install, cancel }); AcceptButton=install;
  }
}
