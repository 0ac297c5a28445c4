/*
 * Helps an installer handle Windows elevation: it checks administrator membership, probes a folder
 * for write access, relaunches itself with the runas verb and starts the installed program.
 * RelaunchElevated adds the caller's SID to the new process's arguments. The elevated copy passes
 * those arguments to VerifyInitiatingUser and stops if elevation switched accounts.
 */
namespace PoE2Tool.Shared;

using System.Diagnostics;
using System.Security.Principal;

internal static class InstallationAccess
{
    internal static bool IsElevated => new WindowsPrincipal(WindowsIdentity.GetCurrent())
        .IsInRole(WindowsBuiltInRole.Administrator);

    internal static void VerifyWritable(string directory)
    {
        directory = Path.GetFullPath(directory);
        Directory.CreateDirectory(directory);
        // The probe name ends in 32 hex digits, and CreateNew refuses an existing file. Access
        // errors reach the caller, and the finally still deletes any probe that was created.
        var probe = Path.Combine(directory, ".poe2mt-write-probe-" + Guid.NewGuid().ToString("N"));
        try { using (var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.WriteByte(0); } }
        finally { if (File.Exists(probe)) File.Delete(probe); }
    }

    internal static bool RelaunchElevated(IEnumerable<string> arguments)
    {
        var startInfo = new ProcessStartInfo(
            Environment.ProcessPath ?? throw new IOException("Cannot locate installer executable."))
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = AppContext.BaseDirectory
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        // The SID pair is added only when absent, so a relaunch whose arguments already carry it
        // keeps the first initiator's SID.
        if (!startInfo.ArgumentList.Contains("--initiating-user-sid"))
        {
            startInfo.ArgumentList.Add("--initiating-user-sid");
            startInfo.ArgumentList.Add(WindowsIdentity.GetCurrent().User!.Value);
        }
        // Returns true as soon as a process starts, without waiting for it. Native code 1223
        // yields false, and other start failures propagate.
        try { return Process.Start(startInfo) is not null; }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223) { return false; }
    }

    internal static void VerifyInitiatingUser(IReadOnlyList<string> arguments)
    {
        for (var i = 0; i < arguments.Count; i++)
        {
            if (arguments[i] != "--initiating-user-sid") continue;
            // Every occurrence of the flag is checked, and a missing value or a foreign SID
            // throws. Arguments without the flag pass unchecked.
            if (i + 1 == arguments.Count || arguments[i + 1] != WindowsIdentity.GetCurrent().User?.Value)
                throw new IOException("Windows elevation switched to a different user account. To preserve your Discord access and settings, install in a folder writable by your own account, for example %LOCALAPPDATA%\\Programs\\MultiTool.");
        }
    }

    internal static void StartApplication(string executable, string directory)
    {
        // When elevated, the program is started through the window object that FindWindowSW
        // returns, not as a child of this process. An unresolvable class throws with a message
        // pointing to the shortcut.
        if (IsElevated)
        {
            var shellType = Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39"))
                ?? throw new IOException("Installation completed. Open MultiTool from its shortcut to run without administrator privileges.");
            dynamic shell = Activator.CreateInstance(shellType)!;
            try
            {
                object location = 0;
                object root = 0;
                dynamic desktop = shell.FindWindowSW(ref location, ref root, 8, out int handle, 1);
                desktop.Document.Application.ShellExecute(executable, "", directory, "open", 1);
            }
            finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
        }
        else Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = directory, UseShellExecute = true });
    }
}
