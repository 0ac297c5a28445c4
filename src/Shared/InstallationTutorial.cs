/*
 * Keeps small per-user installation state on disk and in the registry. One-shot prompts are
 * tracked as pairs of empty marker files, pending and shown, in a caller-supplied directory, and a
 * shown marker permanently suppresses a new request. The what's-new pair applies to one featured
 * version only. A link protocol is also registered for the current user, pointing at the tool
 * executable. Finally, a starter loot filter is published into the game's documents folder without
 * ever replacing an existing file.
 */
using Microsoft.Win32;
using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;

namespace PoE2Tool.Shared;

internal static class InstallationTutorial
{
  private const string Pending = "installation-tutorial.pending";
  private const string Shown = "installation-tutorial.shown";
  internal const string FeaturedUpdateVersion = "1.2.0.6";
  private const string WhatsNewPending = "whats-new-1.2.0.6.pending";
  private const string WhatsNewShown = "whats-new-1.2.0.6.shown";

  internal static string UserDataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PoE2Tool");
  internal static void Request(string directory) => CreateMarker(directory, Pending, Shown);
  internal static bool IsPending(string directory) => HasPendingMarker(directory, Pending, Shown);
  internal static void MarkShown(string directory) => MovePendingMarker(directory, Pending, Shown);
  internal static void RequestWhatsNew(string directory, string version)
  {
    // Requests for any other version are ignored, so only the featured version raises the prompt.
    if (version == FeaturedUpdateVersion) CreateMarker(directory, WhatsNewPending, WhatsNewShown);
  }
  internal static bool IsWhatsNewPending(string directory) => HasPendingMarker(directory, WhatsNewPending, WhatsNewShown);
  internal static void MarkWhatsNewShown(string directory) => MovePendingMarker(directory, WhatsNewPending, WhatsNewShown);

  private static void CreateMarker(string directory, string pending, string shown)
  {
    // A shown marker wins, so a prompt is never re-requested once displayed; OpenOrCreate keeps an
    // existing pending marker as it is.
    if (File.Exists(Path.Combine(directory, shown))) return;
    Directory.CreateDirectory(directory);
    using (File.Open(Path.Combine(directory, pending), FileMode.OpenOrCreate)) { }
  }

  private static bool HasPendingMarker(string directory, string pending, string shown)
    => File.Exists(Path.Combine(directory, pending)) && !File.Exists(Path.Combine(directory, shown));
  private static void MovePendingMarker(string directory, string pending, string shown)
    => File.Move(Path.Combine(directory, pending), Path.Combine(directory, shown), false);
}

internal static class CraftLinkProtocol
{
  internal const string RegistryPath = @"Software\Classes\poe2mt";

  internal static void TryRegister(string executable)
  {
    // Registers only when the path exists and names the expected executable; the listed registry
    // failures are swallowed.
    if (!File.Exists(executable) || !Path.GetFileName(executable).Equals("MultiTool.exe", StringComparison.OrdinalIgnoreCase)) return;
    try
    {
      using var root = Registry.CurrentUser.CreateSubKey(RegistryPath);
      root.SetValue(null, "URL:PoE2 MultiTool");
      root.SetValue("URL Protocol", "");
      using var command = root.CreateSubKey(@"shell\open\command");
      // The link is passed quoted as %1, so the executable receives the full URL as one argument.
      command.SetValue(null, $"\"{executable}\" \"%1\"");
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
  }
}

internal static class InstalledLootFilter
{
  internal const string Name = "Multitool Filter";
  internal const string FileName = "Multitool Filter.filter";
  internal const string Marker = "# PoE2 MultiTool managed loot filter";
  internal const string Starter = Marker + "\n# MultiTool starter filter\n\nShow\n";
  internal static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "My Games", "Path of Exile 2");

  internal static bool EnsureExists(string directory)
  {
    string target = Path.Combine(directory, FileName);
    if (File.Exists(target)) return false;
    // A temp name with a random GUID avoids clashing with other writers in the same folder.
    Directory.CreateDirectory(directory); string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try
    {
      File.WriteAllText(temp, Starter);
      // No-overwrite publish: a concurrently appearing real user filter wins.
      File.Move(temp, target);
      return true;
    }
    catch (IOException) when (File.Exists(target)) { return false; }
    finally { File.Delete(temp); }
  }
}
