// Stand-in for OpenTK.Windowing.Common (OpenTK 4 is not served here): the event arguments and the
// window options that src/ uses, with GLFW's own values where GLFW takes them.
namespace OpenTK.Windowing.Common;

/// <summary>The seconds since the previous frame.</summary>
public readonly struct FrameEventArgs
{
    /// <summary>Makes the arguments of one frame.</summary>
    public FrameEventArgs(double time) { Time = time; }
    /// <summary>Seconds elapsed since the last frame.</summary>
    public double Time { get; }
}

/// <summary>The framebuffer's new size in pixels.</summary>
public readonly struct FramebufferResizeEventArgs
{
    /// <summary>Makes the arguments of one resize.</summary>
    public FramebufferResizeEventArgs(int width, int height) { Width = width; Height = height; }
    /// <summary>New width in pixels.</summary>
    public int Width { get; }
    /// <summary>New height in pixels.</summary>
    public int Height { get; }
}

/// <summary>Whether buffer swaps wait for the display's refresh.</summary>
public enum VSyncMode
{
    /// <summary>Swap once per refresh (swap interval 1).</summary>
    On = 1,
}

/// <summary>The OpenGL profile asked for (GLFW_OPENGL_PROFILE).</summary>
public enum ContextProfile
{
    /// <summary>GLFW_OPENGL_CORE_PROFILE.</summary>
    Core = 0x00032001,
}

/// <summary>Flags of the OpenGL context asked for.</summary>
[Flags]
public enum ContextFlags
{
    /// <summary>No deprecated functionality (GLFW_OPENGL_FORWARD_COMPAT).</summary>
    ForwardCompatible = 2,
}

/// <summary>How the cursor behaves over the window (GLFW_CURSOR's values).</summary>
public enum CursorState
{
    /// <summary>Visible and free.</summary>
    Normal = 0x00034001,
    /// <summary>Hidden and held in the window, for mouse look.</summary>
    Grabbed = 0x00034003,
}
