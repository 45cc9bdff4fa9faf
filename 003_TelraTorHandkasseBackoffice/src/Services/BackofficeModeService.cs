/*
 * Reports whether the back office runs in client mode by reading the ClientMode value under the
 * current user's registry key. Only a value that converts to the integer 1 counts.
 */
namespace TelraTor.Handkasse.Backoffice.Services;

using Microsoft.Win32;

public static class BackofficeModeService
{
    private const string RegistryPath = @"Software\TelraTor.Handkasse";

    public static bool IsClientMode()
    {
        try
        {
            // Registry-Wert ClientMode in HKCU lesen.
            var value = Microsoft.Win32.Registry.GetValue(
                $@"HKEY_CURRENT_USER\{RegistryPath}",
                "ClientMode",
                0);
            // A missing key yields null and a missing value yields the default 0, so both give
            // false.
            return Convert.ToInt32(value) == 1;
        }
        catch
        {
            // Non-numeric or unreadable values also fall back to false.
            return false;
        }
    }
}
