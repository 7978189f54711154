// Stand-in for Unity's Input System (UnityEngine.InputSystem): devices whose position the host sets.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class Vector2Control
    {
        public Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class Mouse
    {
        /// <summary>Null when no mouse is present.</summary>
        public static Mouse current;
        public readonly Vector2Control position = new Vector2Control();
    }

    public class TouchControl
    {
        public readonly Vector2Control position = new Vector2Control();
    }

    public class Touchscreen
    {
        /// <summary>Null when no touchscreen is present.</summary>
        public static Touchscreen current;
        /// <summary>The touches now on the screen.</summary>
        public readonly List<TouchControl> touches = new List<TouchControl>();
        public TouchControl primaryTouch => touches[0];
    }
}
