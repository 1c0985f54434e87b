// Stand-in for the parts of the Windows host that Mono lacks, compiled into Pulse Setup off Windows
// only: the account SID, COM activation of WScript.Shell and the release of COM objects. Declared in
// the global namespace, these classes take Setup.cs's calls before the types its usings import.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;

internal sealed class WindowsIdentity {
  internal static WindowsIdentity GetCurrent() { return new WindowsIdentity(); }
  // No SID exists here; the account's name identifies it instead.
  internal NTAccount User { get { return new NTAccount(Environment.UserName); } }
}

internal sealed class Type {
  private readonly System.Type type;
  private Type(System.Type type) { this.type = type; }
  public static implicit operator System.Type(Type t) { return t.type; }
  public static implicit operator Type(System.Type t) { return new Type(t); }
  /// <summary>
  /// Finds the class of this program that is registered under the ProgID, as COM activation would.
  /// </summary>
  internal static Type GetTypeFromProgID(string progID, bool throwOnError) { foreach (System.Type t in typeof(Type).Assembly.GetTypes()) foreach (ProgIdAttribute id in t.GetCustomAttributes(typeof(ProgIdAttribute), false)) if (id.Value == progID) return t; if (throwOnError) throw new COMException("Class not registered: " + progID); return null; }
  internal object InvokeMember(string name, BindingFlags flags, Binder binder, object target, object[] args) { return type.InvokeMember(name, flags, binder, target, args); }
}

internal static class Marshal {
  // No COM object exists here, so there is nothing to release.
  internal static int FinalReleaseComObject(object o) { return 0; }
}

[ProgId("WScript.Shell")]
internal sealed class WshShell {
  public WshShortcut CreateShortcut(string path) { return new WshShortcut(path); }
}

/// <summary>
/// A shortcut kept as a plain text file in place of the .lnk format: its target, working directory
/// and description, one a line.
/// </summary>
internal sealed class WshShortcut {
  private readonly string path;
  public string TargetPath { get; set; }
  public string WorkingDirectory { get; set; }
  public string Description { get; set; }
  internal WshShortcut(string path) { this.path = path; string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0]; TargetPath = lines.Length > 0 ? lines[0] : ""; WorkingDirectory = lines.Length > 1 ? lines[1] : ""; Description = lines.Length > 2 ? lines[2] : ""; }
  // Windows always has its Desktop; a new account here may not.
  public void Save() { string dir = Path.GetDirectoryName(Path.GetFullPath(path)); Directory.CreateDirectory(dir); File.WriteAllLines(path, new[] { TargetPath, WorkingDirectory, Description }); }
}
