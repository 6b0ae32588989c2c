// Stand-in for the maker's framework library Brarovo.Framework.Windows (not served by any registry):
// the modifier flags that the keyboard service reads, each side apart.
using System;

namespace Brarovo.Framework.Windows
{
    [Flags]
    public enum KeyModifiers
    {
        None = 0,
        LeftShift = 1 << 0,
        RightShift = 1 << 1,
        LeftControl = 1 << 2,
        RightControl = 1 << 3,
        LeftMenu = 1 << 4,
        RightMenu = 1 << 5,
        LeftWin = 1 << 6,
        RightWin = 1 << 7,
        CapsLock = 1 << 8,

        Shift = LeftShift | RightShift,
        Control = LeftControl | RightControl,
        Menu = LeftMenu | RightMenu,
        Win = LeftWin | RightWin,
        ToggleModifiers = CapsLock,
        NoToggleModifiers = Shift | Control | Menu | Win
    }
}
