/*
 * Maps Win32 virtual-key codes to short display names and sorts out which codes are modifiers.
 * Letters, digits, numpad digits and function keys are named by arithmetic on their code ranges.
 * Punctuation comes from the current keyboard layout. Anything else falls back to a fixed table or
 * a hex label.
 */
using WelveVo.Native;

namespace WelveVo.Core;

/// <summary>Readable names for Win32 virtual key codes.</summary>
public static class KeyNames
{
    /// <summary>
    /// This covers the generic and the left/right codes of Shift, Ctrl and Alt, plus both Win keys.
    /// </summary>
    public static bool IsModifier(int vk) => vk is NativeMethods.VK_SHIFT or NativeMethods.VK_CONTROL
        or NativeMethods.VK_MENU or NativeMethods.VK_LSHIFT or NativeMethods.VK_RSHIFT
        or NativeMethods.VK_LCONTROL or NativeMethods.VK_RCONTROL
        or NativeMethods.VK_LMENU or NativeMethods.VK_RMENU or NativeMethods.VK_LWIN or NativeMethods.VK_RWIN;

    public static bool IsCtrl(int vk)  => vk == NativeMethods.VK_CONTROL || vk is NativeMethods.VK_LCONTROL or NativeMethods.VK_RCONTROL;
    public static bool IsAlt(int vk)   => vk == NativeMethods.VK_MENU || vk is NativeMethods.VK_LMENU or NativeMethods.VK_RMENU;
    public static bool IsShift(int vk) => vk == NativeMethods.VK_SHIFT || vk is NativeMethods.VK_LSHIFT or NativeMethods.VK_RSHIFT;

    /// <summary>
    /// Any code that is not Ctrl, Alt or Shift is called Win, so this expects a code for which
    /// IsModifier is true.
    /// </summary>
    public static string ModifierName(int vk) => IsCtrl(vk) ? "Ctrl" : IsAlt(vk) ? "Alt" : IsShift(vk) ? "Shift" : "Win";

    public static string Name(int vk)
    {
        // Virtual-key codes for letters and digits equal their ASCII characters, so a plain cast
        // gives the name.
        if (vk is >= VirtualKeys.A and <= VirtualKeys.Z) return ((char)vk).ToString();          // A-Z
        if (vk is >= 0x30 and <= 0x39) return ((char)vk).ToString();          // 0-9
        // For example, 0x63 gives "Num 3".
        if (vk is >= 0x60 and <= 0x69) return "Num " + (vk - 0x60);           // numpad 0-9
        // F1 is 0x70, so subtracting 0x6F numbers the keys from 1; 0x7B gives F12.
        if (vk is >= VirtualKeys.F1 and <= VirtualKeys.F24) return "F" + (vk - 0x6F);              // F1-F24
        if (vk is >= 0xBA and <= 0xE2)                                        // OEM punctuation
        {
            // The low word holds the layout's unshifted character for the key. When it is zero, or
            // the call throws, the name comes from the switch below.
            try { uint ch = NativeMethods.MapVirtualKey((uint)vk, NativeMethods.MAPVK_VK_TO_CHAR); if ((ch & 0xFFFF) != 0) return ((char)(ch & 0xFFFF)).ToString(); }
            catch { }
        }
        // Codes not listed show as hex; for example, 0x07 gives "Key 0x07".
        return vk switch
        {
            0x08 => "Backspace", 0x09 => "Tab", 0x0C => "Clear", 0x0D => "Enter",
            0x10 => "Shift", 0x11 => "Ctrl", 0x12 => "Alt", 0x13 => "Pause", 0x14 => "Caps Lock",
            0x1B => "Esc", 0x20 => "Space", 0x21 => "Page Up", 0x22 => "Page Down",
            0x23 => "End", 0x24 => "Home", 0x25 => "Left", 0x26 => "Up", 0x27 => "Right", 0x28 => "Down",
            0x2C => "Print Screen", 0x2D => "Insert", 0x2E => "Delete",
            0x5B => "Left Win", 0x5C => "Right Win", 0x5D => "Menu",
            0x6A => "Num *", 0x6B => "Num +", 0x6D => "Num -", 0x6E => "Num .", 0x6F => "Num /",
            0x90 => "Num Lock", 0x91 => "Scroll Lock",
            0xA0 => "Left Shift", 0xA1 => "Right Shift", 0xA2 => "Left Ctrl", 0xA3 => "Right Ctrl",
            0xA4 => "Left Alt", 0xA5 => "Right Alt",
            _ => $"Key 0x{vk:X2}",
        };
    }
}
