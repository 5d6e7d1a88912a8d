/*
 * Plays a system beep by passing the Beeps value as the MessageBeep sound type; the call's result
 * is discarded.
 */
using System.Runtime.InteropServices;

namespace Quavador.Libraries.Utilities
{
    public class Sound
    {
        [DllImport("user32.dll", EntryPoint = "MessageBeep")]
        static extern bool MessageBeep(uint uType);

        public static void MessageBeep(Beeps beep)
        {
            MessageBeep((uint)beep);
        }
    }
}
