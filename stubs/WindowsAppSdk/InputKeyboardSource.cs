// Stand-in for the Windows App SDK keyboard API that MainPage.IsCapsLockOn reads (a device, not
// rebuilt): it answers the Caps Lock state that the host stand-in sets, off at start.
namespace Microsoft.UI.Input
{
    public static class InputKeyboardSource
    {
        /// <summary>Set by the host stand-in's <c>capslock on|off</c> command.</summary>
        public static bool CapsLockOn { get; set; }

        public static Windows.UI.Core.CoreVirtualKeyStates GetKeyStateForCurrentThread(Windows.System.VirtualKey key) =>
            key == Windows.System.VirtualKey.CapitalLock && CapsLockOn
                ? Windows.UI.Core.CoreVirtualKeyStates.Locked
                : Windows.UI.Core.CoreVirtualKeyStates.None;
    }
}

namespace Windows.System
{
    public enum VirtualKey { CapitalLock = 20 }
}

namespace Windows.UI.Core
{
    [Flags]
    public enum CoreVirtualKeyStates { None = 0, Down = 1, Locked = 2 }
}
