/*
 * Tells whether the process runs in the Administrators role and picks the keyboard status text
 * from that answer, re-checking on each call.
 */
using System.Security.Principal;

namespace WifiScannerReceiver.Helpers;

public static class InputPermissionHelper
{
    public static bool IsRunningAsAdministrator()
    {
        // Disposing releases the token handle that the identity holds.
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>The status line under "Keyboard output".</summary>
    public static string GetKeyboardStatusMessage() => IsRunningAsAdministrator()
        ? "Running as Administrator: scans may not reach normal apps. Start the app normally."
        : "Scans are typed into whichever app has focus.";
}
