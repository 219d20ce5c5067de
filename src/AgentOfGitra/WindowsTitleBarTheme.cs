/*
 * Makes a Win32 window's title bar dark through DwmSetWindowAttribute. It first switches on dark
 * mode, retrying with an older attribute id if that call fails, then sets the caption and text
 * colours. Nothing happens on other platforms or for a null handle, and a missing dwmapi.dll or
 * entry point is swallowed.
 */
using System;
using System.Runtime.InteropServices;

namespace AgentOfGitra;

internal static class WindowsTitleBarTheme
{
    public static void Apply(IntPtr windowHandle)
    {
        if (!OperatingSystem.IsWindows() || windowHandle == IntPtr.Zero)
        {
            return;
        }

        try
        {
            // The value 1 passed by reference switches the dark-mode attribute on.
            const int immersiveDarkMode = 1;
            const int useImmersiveDarkMode = 20;
            const int useImmersiveDarkModeLegacy = 19;
            const int captionColorAttribute = 35;
            const int textColorAttribute = 36;

            var useDark = immersiveDarkMode;
            // A non-zero HRESULT means the attribute was refused, so the same value is tried under
            // the legacy attribute id.
            if (DwmSetWindowAttribute(
                    windowHandle,
                    useImmersiveDarkMode,
                    ref useDark,
                    sizeof(int)) != 0)
            {
                DwmSetWindowAttribute(
                    windowHandle,
                    useImmersiveDarkModeLegacy,
                    ref useDark,
                    sizeof(int));
            }

            var captionColor = 0x001B1C10; // BGR for #101C1B
            var textColor = 0x00E2E9DC; // BGR for #DCE9E2
            // The results of the two colour calls are not checked, so a system that refuses them
            // keeps its default colours while dark mode may still apply.
            DwmSetWindowAttribute(
                windowHandle,
                captionColorAttribute,
                ref captionColor,
                sizeof(int));
            DwmSetWindowAttribute(
                windowHandle,
                textColorAttribute,
                ref textColor,
                sizeof(int));
        }
        catch (Exception exception) when (
            exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // Older Windows builds simply keep the native title bar.
        }
    }

    /// <summary>
    /// ExactSpelling looks up the entry point by this exact name. The ref int passes the address of
    /// a 4-byte value, and valueSize gives its size.
    /// </summary>
    [DllImport("dwmapi.dll", ExactSpelling = true)]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd,
        int attribute,
        ref int value,
        int valueSize);
}
