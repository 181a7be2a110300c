// Stand-in for the Unity Input System package (Unity.InputSystem.dll), not the package itself: input
// actions bound to one control path (e.g. "<Keyboard>/j"). The host program sets a control's state with
// InputSystem.SetControl; like queued input events, a change takes effect at the start of the next frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button,
        PassThrough,
    }

    public sealed class InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
        string interactions = null, string processors = null, string expectedControlType = null)
    {
        private bool enabled;

        public void Enable() => enabled = true;

        public bool IsPressed() => enabled && InputSystem.Control(binding).Down;

        public bool WasPressedThisFrame() => enabled && InputSystem.Control(binding).PressedFrame == Time.frameCount;
    }

    public static class InputSystem
    {
        private static readonly Dictionary<string, ControlState> controls = new Dictionary<string, ControlState>(StringComparer.OrdinalIgnoreCase);
        private static readonly Queue<(string path, bool down)> queued = new Queue<(string, bool)>();

        /// <summary>The host's side: presses or releases the control at <paramref name="path"/>.</summary>
        public static void SetControl(string path, bool down) => queued.Enqueue((path, down));

        /// <summary>Applies the queued input; the player loop calls it at the start of every frame.</summary>
        public static void Update()
        {
            while (queued.Count > 0)
            {
                var (path, down) = queued.Dequeue();
                var control = Control(path);
                if (control.Down == down) continue;
                control.Down = down;
                if (down) control.PressedFrame = Time.frameCount;
            }
        }

        internal static ControlState Control(string path)
        {
            path ??= "";
            if (!controls.TryGetValue(path, out var control)) controls[path] = control = new ControlState();
            return control;
        }

        internal sealed class ControlState
        {
            public bool Down;
            public int PressedFrame = -1;
        }
    }
}
