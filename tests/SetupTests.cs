/*
 * Drives Pulse Setup through its window, through Setup.Install and through the removal path, which
 * is reached by calling Setup's private Main with "--remove" and a process id. Every test begins
 * and ends with no installation, because the constructor and Dispose delete the install folder,
 * both shortcuts and the registration key. Message boxes raised during a call are answered by
 * Answer, whose returned captions let a test check which boxes appeared and in what order.
 * Shortcuts are read back through WshShortcut, and the registration through the current-user key
 * at Setup.RegPath.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The test command starts the run with HOME set to a scratch folder, which the install folder, the
// Desktop and the registry follow; Mono writes the Start-menu shortcut in the current folder.
public sealed class SetupTests : IDisposable {
  /// <summary>
  /// Changing to HOME first puts the Start-menu shortcut in the scratch folder. Calling Dispose
  /// then clears whatever an earlier test or run left behind.
  /// </summary>
  public SetupTests() { Directory.SetCurrentDirectory(Environment.GetEnvironmentVariable("HOME")); Dispose(); }
  /// <summary>
  /// DeleteSubKeyTree with false does not throw when the key is absent, and File.Delete ignores a
  /// missing file, so this also works when nothing is installed.
  /// </summary>
  public void Dispose() { if (Directory.Exists(Setup.InstallDir)) Directory.Delete(Setup.InstallDir, true); File.Delete(Setup.StartLink); File.Delete(Setup.DesktopLink); Registry.CurrentUser.DeleteSubKeyTree(Setup.RegPath, false); }

  /// <summary>
  /// Main is not public, so it is reached by reflection. Its int result is the exit code that the
  /// removal tests compare with 0 or 1.
  /// </summary>
  private static int Main(params string[] args) { return (int)typeof(Setup).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); }
  /// <summary>
  /// Waiting for "true" to finish means the returned id names a process that has already exited,
  /// the case a removal waiting on its parent expects.
  /// </summary>
  private static string Exited() { using (Process p = Process.Start("true")) { p.WaitForExit(); return p.Id.ToString(); } }
  /// <summary>
  /// Single throws when no control, or more than one, has the text, so a renamed or duplicated
  /// control fails the test.
  /// </summary>
  private static T Find<T>(Form form, string text) where T : Control { return form.Controls.OfType<T>().Single(c => c.Text == text); }
  private static string Target(string link) { return new WshShortcut(link).TargetPath; }
  private static RegistryKey Registration() { return Registry.CurrentUser.OpenSubKey(Setup.RegPath); }
  /// <summary>Answers each message box that opens while act runs, and returns their captions.</summary>
  private static List<string> Answer(DialogResult answer, Action act) {
    List<string> captions = new List<string>();
    // A WinForms timer ticks through the message loop that a modal box runs, so it can answer
    // boxes opened by act while act is blocked inside them, checking every 50 ms.
    using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 }) {
      // Copying OpenForms to a list lets the loop close forms safely. Skipping forms whose
      // DialogResult is already set keeps one box from being counted twice on later ticks, and
      // setting it closes that modal box.
      timer.Tick += delegate { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) if (f.Modal && f.DialogResult == DialogResult.None) { captions.Add(f.Text); f.DialogResult = answer; } };
      timer.Start(); act();
    }
    // Captions come back in the order the boxes were answered.
    return captions;
  }

  [Fact] public void WindowInstallsThenFinishCloses() {
    SetupForm form = new SetupForm(); form.Show();
    Assert.Equal("Pulse Tweaks 1.2.0 Preview Setup", form.Text);
    Assert.True(form.Controls.OfType<TextBox>().Single(t => t.Text == Setup.InstallDir).ReadOnly);
    Assert.True(Find<CheckBox>(form, "Create a desktop shortcut").Checked);
    // Launching is turned off so this test starts no app. The desktop box stays checked, which is
    // why a desktop shortcut is expected below.
    CheckBox launch = Find<CheckBox>(form, "Open Pulse after installation"); Assert.True(launch.Checked); launch.Checked = false;
    Button install = Find<Button>(form, "Install Pulse");
    Assert.Empty(Answer(DialogResult.OK, install.PerformClick));
    Assert.Single(form.Controls.Cast<Control>(), c => c.Text == "Installed. Find Pulse Tweaks in your Start menu.");
    Assert.Equal(Setup.AppPath, Target(Setup.DesktopLink));
    // The same button becomes Finish after a successful install, and clicking it disposes the
    // form.
    Assert.Equal("Finish", install.Text); install.PerformClick(); Assert.True(form.IsDisposed);
  }

  [Fact] public void WindowOpensPulseAfterInstall() {
    SetupForm form = new SetupForm(); form.Show();
    // Here the launch box keeps its default of checked, so installing should start the app.
    Assert.Empty(Answer(DialogResult.OK, Find<Button>(form, "Install Pulse").PerformClick)); form.Close();
    // Mono runs the app, so the app is found by its command line.
    Process app = null; for (int i = 0; i < 100 && app == null; i++) { Thread.Sleep(100); app = Process.GetProcessesByName("mono-sgen").FirstOrDefault(p => File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(Setup.AppPath)); }
    // The app is killed so it does not outlive the test. The loop above polls up to 100 times, 100
    // ms apart, for about ten seconds in all.
    Assert.NotNull(app); app.Kill();
  }

  [Fact] public void CloseClosesTheWindow() {
    SetupForm form = new SetupForm(); form.Show();
    Find<Button>(form, "Close").PerformClick();
    // Closing before installing must leave no install folder.
    Assert.True(form.IsDisposed); Assert.False(Directory.Exists(Setup.InstallDir));
  }

  [Theory, InlineData(true), InlineData(false)] public void InstallWritesAppUninstallerShortcutsAndRegistration(bool desktop) {
    Setup.Install(desktop);
    Assert.Equal("Pulse-Tweaks", AssemblyName.GetAssemblyName(Setup.AppPath).Name);
    // The uninstaller must be a byte-for-byte copy of the assembly that holds Setup.
    Assert.Equal(File.ReadAllBytes(typeof(Setup).Assembly.Location), File.ReadAllBytes(Setup.UninstallPath));
    Assert.Equal(Setup.AppPath, Target(Setup.StartLink));
    if (desktop) Assert.Equal(Setup.AppPath, Target(Setup.DesktopLink)); else Assert.False(File.Exists(Setup.DesktopLink));
    using (RegistryKey k = Registration()) {
      Assert.Equal("Pulse Tweaks", k.GetValue("DisplayName")); Assert.Equal("1.2.0", k.GetValue("DisplayVersion"));
      Assert.Equal(Setup.InstallDir, k.GetValue("InstallLocation")); Assert.Equal(Setup.AppPath, k.GetValue("DisplayIcon"));
      Assert.Equal("\"" + Setup.UninstallPath + "\" --uninstall", k.GetValue("UninstallString")); Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), k.GetValue("InstallDate"));
      Assert.Equal(1, k.GetValue("NoModify")); Assert.Equal(1, k.GetValue("NoRepair"));
      // EstimatedSize is both files in KiB, rounded up. For example, 3000 and 2000 bytes give 5000
      // / 1024 = 4.88, recorded as 5.
      Assert.Equal((int)Math.Ceiling((new FileInfo(Setup.AppPath).Length + new FileInfo(Setup.UninstallPath).Length) / 1024.0), k.GetValue("EstimatedSize"));
    }
  }

  [Fact] public void SecondInstallRepairsAChangedApp() {
    Setup.Install(false); byte[] app = File.ReadAllBytes(Setup.AppPath);
    // Appending bytes changes the app, so the second install must write it again.
    File.AppendAllText(Setup.AppPath, "changed");
    Setup.Install(false);
    Assert.Equal(app, File.ReadAllBytes(Setup.AppPath));
  }

  [Theory, InlineData("Other", "1.2.0", "different executable"), InlineData("Pulse-Tweaks", "1.3.0", "Downgrade blocked")]
  public void RefusesAnotherOrNewerAppAndChangesNothing(string name, string version, string message) {
    // Writes an empty assembly as Pulse-Tweaks.exe in the install folder, with either another name
    // or version 1.3.0, newer than the 1.2.0 being installed.
    AssemblyBuilder app = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name) { Version = new Version(version) }, AssemblyBuilderAccess.Save, Directory.CreateDirectory(Setup.InstallDir).FullName);
    app.DefineDynamicModule(name, "Pulse-Tweaks.exe"); app.Save("Pulse-Tweaks.exe");
    byte[] before = File.ReadAllBytes(Setup.AppPath);
    Assert.Contains(message, Assert.Throws<IOException>(() => Setup.Install(true)).Message);
    Assert.Equal(before, File.ReadAllBytes(Setup.AppPath));
    // The folder must still hold only that one exe, with no shortcut and no registration.
    Assert.Single(Directory.GetFileSystemEntries(Setup.InstallDir)); Assert.False(File.Exists(Setup.StartLink)); Assert.Null(Registration());
  }

  [Fact] public void RefusesALinkedInstallFolder() {
    string real = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(Setup.InstallDir), "Elsewhere")).FullName;
    // Makes the install folder a symbolic link to a real folder, which Install must refuse.
    using (Process ln = Process.Start("ln", "-s " + real + " " + Setup.InstallDir)) ln.WaitForExit();
    try {
      Assert.Contains("is a link", Assert.Throws<IOException>(() => Setup.Install(true)).Message);
      // Nothing may reach the link's target. File.Delete in the finally removes only the link.
      Assert.Empty(Directory.GetFileSystemEntries(real)); Assert.False(File.Exists(Setup.StartLink)); Assert.Null(Registration());
    } finally { File.Delete(Setup.InstallDir); }
  }

  [Fact] public void ShortcutPointingElsewhereIsRefusedAtInstallAndKeptAtRemoval() {
    // A desktop shortcut aimed at another program blocks an install that asks for a desktop
    // shortcut.
    new WshShortcut(Setup.DesktopLink) { TargetPath = "/elsewhere/Other.exe" }.Save();
    Assert.Contains("A different shortcut", Assert.Throws<IOException>(() => Setup.Install(true)).Message);
    Assert.False(Directory.Exists(Setup.InstallDir)); Assert.False(File.Exists(Setup.StartLink));
    Setup.Install(false);
    // After the confirmation box, a second box titled Pulse Tweaks appears and removal still exits
    // 0.
    Assert.Equal(new[] { "Uninstall Pulse Tweaks", "Pulse Tweaks" }, Answer(DialogResult.Yes, () => Assert.Equal(0, Main("--remove", Exited()))));
    Assert.False(File.Exists(Setup.StartLink)); Assert.Equal("/elsewhere/Other.exe", Target(Setup.DesktopLink));
  }

  [Fact] public void FailurePartWayRollsBackFilesRegistrationAndNewFolder() {
    // The prior registration holds only InstallLocation, stored unexpanded as an ExpandString.
    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Setup.RegPath)) k.SetValue("InstallLocation", "%HOME%/Pulse", RegistryValueKind.ExpandString);
    // A folder in its place keeps the desktop shortcut from being written.
    Directory.CreateDirectory(Setup.DesktopLink);
    // A folder at the shortcut's path makes the late step fail after files and registration were
    // written.
    try { Assert.EndsWith("\nPrevious files and registration restored.", Assert.Throws<IOException>(() => Setup.Install(true)).Message); }
    finally { Directory.Delete(Setup.DesktopLink); }
    Assert.False(Directory.Exists(Setup.InstallDir)); Assert.False(File.Exists(Setup.StartLink));
    using (RegistryKey k = Registration()) {
      // Rollback must leave exactly the earlier value, with the same text and the same kind.
      Assert.Equal(new[] { "InstallLocation" }, k.GetValueNames());
      Assert.Equal("%HOME%/Pulse", k.GetValue("InstallLocation", null, RegistryValueOptions.DoNotExpandEnvironmentNames)); Assert.Equal(RegistryValueKind.ExpandString, k.GetValueKind("InstallLocation"));
    }
  }

  [Fact] public void LockHeldElsewhereRefusesInstallAndRemoval() {
    Setup.Install(false);
    using (ManualResetEvent held = new ManualResetEvent(false)) using (ManualResetEvent release = new ManualResetEvent(false)) {
      // A named mutex belongs to the thread that acquired it, so this thread both takes it and
      // releases it. Held waits until it is taken, and release ends the hold.
      Thread holder = new Thread(() => { using (Mutex m = new Mutex(false, "Local\\PulseTweaks-" + WindowsIdentity.GetCurrent().User.Value)) { m.WaitOne(); held.Set(); release.WaitOne(); m.ReleaseMutex(); } });
      holder.Start(); held.WaitOne();
      try {
        Assert.Equal("Close Pulse Tweaks before installing or uninstalling it.", Assert.Throws<IOException>(() => Setup.Install(true)).Message);
        // With the lock held, confirmed removal shows an error titled Pulse Setup and exits 1.
        Assert.Equal(new[] { "Uninstall Pulse Tweaks", "Pulse Setup" }, Answer(DialogResult.Yes, () => Assert.Equal(1, Main("--remove", Exited()))));
      } finally { release.Set(); holder.Join(); }
    }
    // Neither refusal may remove anything, not even the shortcut the refused install asked for.
    Assert.False(File.Exists(Setup.DesktopLink)); Assert.True(File.Exists(Setup.AppPath)); Assert.NotNull(Registration());
  }

  [Fact] public void RemoveAfterTheParentExitsDeletesTheInstallation() {
    Setup.Install(true);
    Assert.Equal(new[] { "Uninstall Pulse Tweaks", "Pulse Tweaks" }, Answer(DialogResult.Yes, () => Assert.Equal(0, Main("--remove", Exited()))));
    Assert.False(Directory.Exists(Setup.InstallDir)); Assert.False(File.Exists(Setup.StartLink)); Assert.False(File.Exists(Setup.DesktopLink)); Assert.Null(Registration());
  }

  [Fact] public void RemovalAnsweredNoRemovesNothingAndKeepsAFolderWithOtherFiles() {
    Setup.Install(true);
    // Answering No exits 0 and leaves the app, the shortcut and the registration in place.
    Assert.Equal(new[] { "Uninstall Pulse Tweaks" }, Answer(DialogResult.No, () => Assert.Equal(0, Main("--remove", Exited()))));
    Assert.True(File.Exists(Setup.AppPath)); Assert.True(File.Exists(Setup.DesktopLink)); Assert.NotNull(Registration());
    File.WriteAllText(Path.Combine(Setup.InstallDir, "backup.log"), "");
    Answer(DialogResult.Yes, () => Main("--remove", Exited()));
    // A file not written by Setup keeps the folder, while the registration is still removed.
    Assert.Equal(new[] { Path.Combine(Setup.InstallDir, "backup.log") }, Directory.GetFileSystemEntries(Setup.InstallDir)); Assert.Null(Registration());
  }

  /// <summary>
  /// Argument lists Main must reject: "--install" by itself, and "--remove" with an id of 0 or one
  /// that is not a number.
  /// </summary>
  [Theory, InlineData("--install"), InlineData("--remove", "0"), InlineData("--remove", "x")]
  public void BadArgumentsShowTheErrorAndExitWithOne(params string[] args) {
    Assert.Equal(new[] { "Pulse Setup" }, Answer(DialogResult.OK, () => Assert.Equal(1, Main(args))));
  }
}
