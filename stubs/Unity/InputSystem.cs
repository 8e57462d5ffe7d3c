// Stand-in for Unity's Input System (Mouse, DeltaControl) (the package can't be had here): only what the plug-in calls.
namespace UnityEngine.InputSystem.Controls
{
    public partial class DeltaControl
    {
        /// <summary>Stand-in only: the delta the host feeds in; EngineLoop.Frame clears it after each frame.</summary>
        public Vector2 Value { get; set; }

        public Vector2 ReadValue() => Value;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public partial class Mouse
    {
        /// <summary>Null until the host sets a mouse (set is stand-in only).</summary>
        public static Mouse current { get; set; }

        public DeltaControl scroll { get; } = new DeltaControl();
    }
}
