// Stand-in for the Jotunn library's input manager (Jotunn.Managers.InputManager): its button checks look a button up
// under its own name and under its gamepad name, "Joy!" + name.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Jotunn.Managers
{
    public class InputManager
    {
        // The buttons held now, pressed this frame and released this frame, by name.
        public static readonly HashSet<string> Held = new HashSet<string>();
        public static readonly HashSet<string> Pressed = new HashSet<string>();
        public static readonly HashSet<string> Released = new HashSet<string>();

        // The gamepad name the last check looked up, for the tests.
        public static string Last;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ZInput_GetButtonDown(string name)
        {
            Last = "Joy!" + name;
            return Pressed.Contains(name) || Pressed.Contains(Last);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ZInput_GetButton(string name)
        {
            Last = "Joy!" + name;
            return Held.Contains(name) || Held.Contains(Last);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ZInput_GetButtonUp(string name)
        {
            Last = "Joy!" + name;
            return Released.Contains(name) || Released.Contains(Last);
        }
    }
}
