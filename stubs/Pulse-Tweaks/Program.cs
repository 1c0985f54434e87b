// Stand-in for the Pulse Tweaks app, which is not in this repository: an empty window that Pulse
// Setup embeds, installs and starts.
using System;
using System.Windows.Forms;

internal static class Program {
  [STAThread] private static void Main() { Application.Run(new Form { Text = "Pulse Tweaks" }); }
}
