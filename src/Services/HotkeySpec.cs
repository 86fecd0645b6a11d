/*
 * Describes one global hotkey as RegisterHotKey modifier flags, a virtual-key code and a display
 * string, and parses user text such as "ctrl+shift+F10" into one. Parse splits on '+', ORs each
 * modifier alias into the flags while collecting canonical display names, and accepts exactly one
 * other token as the key. That key becomes a virtual-key code. Any input Parse does not accept
 * yields null, which callers replace with a default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PelraTia.App.Services;

/// <summary>
/// One global hotkey: the RegisterHotKey modifiers, the virtual key and the
/// text shown to the user.
/// </summary>
public sealed record HotkeySpec(uint Modifiers, uint VirtualKey, string Display)
{
    /// <summary>
    /// MOD_* flag values for RegisterHotKey. Parse never sets ModNoRepeat; it is added only at
    /// registration.
    /// </summary>
    public const uint ModAlt = 0x0001;
    public const uint ModControl = 0x0002;
    public const uint ModShift = 0x0004;
    public const uint ModWin = 0x0008;
    public const uint ModNoRepeat = 0x4000;

    /// <summary>
    /// Virtual-key codes for letters equal their uppercase ASCII codes, so 0x43 is C and 0x56 is V.
    /// </summary>
    public static HotkeySpec DefaultCapture => new(ModAlt, 0x43, "Alt+C");
    public static HotkeySpec DefaultPaste => new(ModAlt, 0x56, "Alt+V");

    /// <summary>
    /// Parse "Alt+C", "ctrl+shift+F10" and the like. At least one modifier and
    /// exactly one key (a letter, a digit or F1..F24); anything else is null.
    /// </summary>
    public static HotkeySpec? Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        uint modifiers = 0;
        string? key = null;
        var parts = new List<string>();

        // Splitting drops empty pieces and trims the rest, so "Alt + C" and "Alt++C" both yield
        // Alt and C.
        foreach (var token in raw.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (token.ToLowerInvariant())
            {
                case "alt":
                case "opt":
                case "option":
                    modifiers |= ModAlt;
                    parts.Add("Alt");
                    continue;
                case "ctrl":
                case "control":
                    modifiers |= ModControl;
                    parts.Add("Ctrl");
                    continue;
                case "shift":
                    modifiers |= ModShift;
                    parts.Add("Shift");
                    continue;
                case "win":
                case "cmd":
                case "meta":
                    modifiers |= ModWin;
                    parts.Add("Win");
                    continue;
            }
            // A second token that is not a modifier rejects the whole input, as in "alt+c+v".
            if (key != null) return null;
            key = token;
        }

        // A bare key such as "C", or modifiers without a key such as "ctrl+shift", returns null.
        if (modifiers == 0 || key == null) return null;

        uint vk;
        if (key.Length == 1 && char.IsLetterOrDigit(key[0]))
        {
            // For A–Z and 0–9 the virtual-key code is the uppercase character code, so "c" gives
            // 0x43.
            vk = char.ToUpperInvariant(key[0]);
            parts.Add(char.ToUpperInvariant(key[0]).ToString(CultureInfo.InvariantCulture));
        }
        else if (key.Length >= 2 && (key[0] == 'F' || key[0] == 'f')
            && int.TryParse(key.AsSpan(1), out var number) && number >= 1 && number <= 24)
        {
            // 0x70 is F1, so F10 maps to 0x70 + 9 = 0x79.
            vk = (uint)(0x70 + number - 1);
            parts.Add("F" + number.ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            return null;
        }

        // Modifiers are displayed in the order typed, followed by the key, so "shift+ctrl+f10"
        // shows as "Shift+Ctrl+F10".
        return new HotkeySpec(modifiers, vk, string.Join('+', parts));
    }
}
