using System.Runtime.InteropServices;
using WifiScannerReceiver.Models;

namespace WifiScannerReceiver.Services;

/// <summary>Types text into whichever app has focus, as a keyboard barcode scanner does.</summary>
public sealed class KeyboardWedgeService
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventUnicode = 0x0004;
    private const ushort VkTab = 0x09;
    private const ushort VkReturn = 0x0D;

    /// <summary>Each character as a Unicode key press and release, then Enter, Tab or nothing.</summary>
    public (bool Success, string Message) TypeText(string text, AppSettings settings)
    {
        var inputs = new List<Input>();
        foreach (var c in text)
        {
            inputs.Add(Key(0, c, KeyEventUnicode));
            inputs.Add(Key(0, c, KeyEventUnicode | KeyEventKeyUp));
        }

        var suffix = settings.SuffixEnter ? VkReturn : settings.SuffixTab ? VkTab : (ushort)0;
        if (suffix != 0)
        {
            inputs.Add(Key(suffix, 0, 0));
            inputs.Add(Key(suffix, 0, KeyEventKeyUp));
        }

        try
        {
            var sent = SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<Input>());
            // Windows drops input aimed at an app that runs with higher rights than this one.
            return sent == inputs.Count
                ? (true, $"Typed: {text}")
                : (false, $"Only {sent} of {inputs.Count} key events went through; the focused app may run as Administrator.");
        }
        catch (Exception ex)
        {
            return (false, $"Keyboard input failed: {ex.Message}");
        }
    }

    /// <summary>Behind the "Test keyboard" button: types 12345 and the suffix.</summary>
    public (bool Success, string Message) RunTest(AppSettings settings) => TypeText("12345", settings);

    private static Input Key(ushort virtualKey, ushort character, uint flags) => new()
    {
        Type = InputKeyboard,
        Keyboard = new KeyboardInput { VirtualKey = virtualKey, ScanCode = character, Flags = flags }
    };

    [DllImport("user32.dll")]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public KeyboardInput Keyboard;
    }

    /// <summary>KEYBDINPUT, padded to the size of MOUSEINPUT, the largest member of INPUT's union.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
        public uint Padding1;
        public uint Padding2;
    }
}
