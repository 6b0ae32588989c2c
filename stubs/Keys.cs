// Stand-in for the maker's framework library Brarovo.Framework.Windows (not served by any registry):
// the virtual-key tables and tests that the keyboard service reads.
using System;
using System.Collections.Generic;
using System.Linq;
using VK = Brarovo.Framework.Windows.WinApi.VirtualKeyCode;

namespace Brarovo.Framework.Windows
{
    public static class Keys
    {
        private static IEnumerable<KeyValuePair<VK, char>> Range(VK first, char firstChar, int count) =>
            Enumerable.Range(0, count).Select(i => new KeyValuePair<VK, char>((VK)((int)first + i), (char)(firstChar + i)));

        /// <summary>The character keys of a US layout without Shift.</summary>
        public static IReadOnlyDictionary<VK, char> VkCodesAlphaNumericToChar { get; } =
            Range(VK.KEY_0, '0', 10).Concat(Range(VK.KEY_A, 'a', 26)).Concat(Range(VK.NUMPAD0, '0', 10))
                .Concat(new Dictionary<VK, char>
                {
                    [VK.SPACE] = ' ', [VK.OEM_1] = ';', [VK.OEM_PLUS] = '=', [VK.OEM_COMMA] = ',',
                    [VK.OEM_MINUS] = '-', [VK.OEM_PERIOD] = '.', [VK.OEM_2] = '/', [VK.OEM_3] = '`',
                    [VK.OEM_4] = '[', [VK.OEM_5] = '\\', [VK.OEM_6] = ']', [VK.OEM_7] = '\'',
                    [VK.MULTIPLY] = '*', [VK.ADD] = '+', [VK.SUBTRACT] = '-', [VK.DECIMAL] = '.', [VK.DIVIDE] = '/'
                })
                .ToDictionary(p => p.Key, p => p.Value);

        /// <summary>Keys that a reader or scanner sends besides characters.</summary>
        public static ICollection<VK> VkCodesNonCharacterKeys { get; } =
            new HashSet<VK> { VK.RETURN, VK.TAB, VK.BACK, VK.ESCAPE };

        /// <summary>Ctrl+key control characters: Ctrl+A..Z give 1..26, Ctrl+[ \ ] give 27..29.</summary>
        public static IReadOnlyDictionary<VK, char> VkCodesWithControlToChar { get; } =
            Range(VK.KEY_A, (char)1, 26)
                .Concat(new Dictionary<VK, char> { [VK.OEM_4] = (char)27, [VK.OEM_5] = (char)28, [VK.OEM_6] = (char)29 })
                .ToDictionary(p => p.Key, p => p.Value);

        /// <summary>Splits the shared SHIFT, CONTROL and MENU codes into their left or right codes.</summary>
        public static VK GetCorrectedVirtualCode(VK vk, bool isE0, bool isLeft)
        {
            switch (vk)
            {
                case VK.SHIFT: return isLeft ? VK.LSHIFT : VK.RSHIFT;
                case VK.CONTROL: return isLeft ? VK.LCONTROL : VK.RCONTROL;
                case VK.MENU: return isLeft ? VK.LMENU : VK.RMENU;
                default: return vk;
            }
        }

        public static bool IsNoToggleModifier(VK vk) =>
            vk == VK.SHIFT || vk == VK.CONTROL || vk == VK.MENU || vk == VK.LWIN || vk == VK.RWIN ||
            (vk >= VK.LSHIFT && vk <= VK.RMENU);

        public static bool IsAlphaNumericVirtualCode(VK vk) =>
            (vk >= VK.KEY_0 && vk <= VK.KEY_9) || (vk >= VK.KEY_A && vk <= VK.KEY_Z) || (vk >= VK.NUMPAD0 && vk <= VK.NUMPAD9);

        public static bool IsMouseVirtualKeyCode(VK vk) =>
            vk == VK.LBUTTON || vk == VK.RBUTTON || vk == VK.MBUTTON || vk == VK.XBUTTON1 || vk == VK.XBUTTON2;

        /// <summary>0, 255 (a raw code with no key) and codes that name no key.</summary>
        public static bool IsUndefinedVirtualKeyCode(VK vk) => vk == 0 || (ushort)vk == 0xFF || !Enum.IsDefined(typeof(VK), vk);
    }
}
