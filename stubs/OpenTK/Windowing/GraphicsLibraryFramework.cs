// Stand-in for OpenTK.Windowing.GraphicsLibraryFramework (OpenTK 4 is not served here): GLFW's
// calls through P/Invoke to Debian's libglfw.so.3, the key and button codes GLFW uses, and the
// keyboard and mouse states that GameWindow fills each frame.
using System.Runtime.InteropServices;
using OpenTK.Mathematics;

namespace OpenTK.Windowing.GraphicsLibraryFramework;

/// <summary>GLFW's opaque window.</summary>
public struct Window { }

/// <summary>GLFW's opaque monitor.</summary>
public struct Monitor { }

/// <summary>A monitor's video mode, laid out as GLFWvidmode.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct VideoMode
{
    /// <summary>Width in screen coordinates.</summary>
    public int Width;
    /// <summary>Height in screen coordinates.</summary>
    public int Height;
    /// <summary>Bits of red.</summary>
    public int RedBits;
    /// <summary>Bits of green.</summary>
    public int GreenBits;
    /// <summary>Bits of blue.</summary>
    public int BlueBits;
    /// <summary>Refresh rate in Hz.</summary>
    public int RefreshRate;
}

/// <summary>Keyboard keys with GLFW's key codes; D1 + i walks the number keys 1..9.</summary>
public enum Keys
{
    /// <summary>Space bar.</summary>
    Space = 32,
    /// <summary>Number key 1.</summary>
    D1 = 49,
    /// <summary>Letter keys.</summary>
    A = 65, D = 68, E = 69, F = 70, I = 73, R = 82, S = 83, W = 87,
    /// <summary>Escape.</summary>
    Escape = 256,
    /// <summary>Enter.</summary>
    Enter = 257,
    /// <summary>Tab.</summary>
    Tab = 258,
    /// <summary>Arrow down.</summary>
    Down = 264,
    /// <summary>Arrow up.</summary>
    Up = 265,
    /// <summary>Left shift.</summary>
    LeftShift = 340,
}

/// <summary>Mouse buttons with GLFW's codes.</summary>
public enum MouseButton
{
    /// <summary>Button 1.</summary>
    Left = 0,
    /// <summary>Button 2.</summary>
    Right = 1,
}

/// <summary>Which keys are down this frame and were down the frame before.</summary>
public sealed class KeyboardState
{
    // GLFW_KEY_LAST is 348.
    internal readonly ButtonStates States = new(349);

    /// <summary>True while the key is held.</summary>
    public bool IsKeyDown(Keys key) => States.Down[(int)key];
    /// <summary>True on the first frame the key is held.</summary>
    public bool IsKeyPressed(Keys key) => States.Down[(int)key] && !States.Previous[(int)key];
}

/// <summary>The cursor, the buttons and the wheel, this frame and the frame before.</summary>
public sealed class MouseState
{
    // GLFW_MOUSE_BUTTON_LAST is 7.
    internal readonly ButtonStates States = new(8);

    /// <summary>Cursor X in window coordinates.</summary>
    public float X { get; internal set; }
    /// <summary>Cursor Y in window coordinates, from the top.</summary>
    public float Y { get; internal set; }
    /// <summary>Wheel movement during this frame.</summary>
    public Vector2 ScrollDelta { get; internal set; }

    /// <summary>True while the button is held.</summary>
    public bool IsButtonDown(MouseButton button) => States.Down[(int)button];
    /// <summary>True if the button was held the frame before.</summary>
    public bool WasButtonDown(MouseButton button) => States.Previous[(int)button];
}

/// <summary>Keys or buttons, by GLFW code: down this frame and down the frame before.</summary>
internal sealed class ButtonStates
{
    internal readonly bool[] Down, Previous;
    // Codes pressed and released within one poll stay down for that frame, so a quick tap still
    // reads as a press; their release lands at the next poll.
    private readonly List<int> _upLater = new();

    internal ButtonStates(int count) { Down = new bool[count]; Previous = new bool[count]; }

    /// <summary>Starts a frame: this frame's states become last frame's.</summary>
    internal void NextFrame()
    {
        Array.Copy(Down, Previous, Down.Length);
        foreach (int code in _upLater) Down[code] = false;
        _upLater.Clear();
    }

    /// <summary>Applies one GLFW event; action is GLFW_RELEASE 0, GLFW_PRESS 1 or GLFW_REPEAT 2.</summary>
    internal void Apply(int code, int action)
    {
        if (code < 0 || code >= Down.Length) return;
        if (action == 0 && Down[code] && !Previous[code]) _upLater.Add(code);
        else Down[code] = action != 0;
    }
}

/// <summary>GLFW's C API.</summary>
public static unsafe class GLFW
{
    private const string Lib = "libglfw.so.3";

    /// <summary>The primary monitor, or null when there is none.</summary>
    [DllImport(Lib, EntryPoint = "glfwGetPrimaryMonitor")]
    public static extern Monitor* GetPrimaryMonitor();

    /// <summary>The monitor's current video mode, or null on error.</summary>
    [DllImport(Lib, EntryPoint = "glfwGetVideoMode")]
    public static extern VideoMode* GetVideoMode(Monitor* monitor);

    /// <summary>Makes the window fullscreen on monitor, or windowed when monitor is null.</summary>
    [DllImport(Lib, EntryPoint = "glfwSetWindowMonitor")]
    public static extern void SetWindowMonitor(Window* window, Monitor* monitor, int x, int y, int width, int height,
        int refreshRate);

    [DllImport(Lib, EntryPoint = "glfwInit")] internal static extern int Init();
    [DllImport(Lib, EntryPoint = "glfwTerminate")] internal static extern void Terminate();
    [DllImport(Lib, EntryPoint = "glfwGetError")] internal static extern int GetError(byte** description);
    [DllImport(Lib, EntryPoint = "glfwWindowHint")] internal static extern void WindowHint(int hint, int value);
    [DllImport(Lib, EntryPoint = "glfwCreateWindow")]
    internal static extern Window* CreateWindow(int width, int height, byte* title, Monitor* monitor, Window* share);
    [DllImport(Lib, EntryPoint = "glfwDestroyWindow")] internal static extern void DestroyWindow(Window* window);
    [DllImport(Lib, EntryPoint = "glfwMakeContextCurrent")] internal static extern void MakeContextCurrent(Window* window);
    [DllImport(Lib, EntryPoint = "glfwGetProcAddress")] internal static extern nint GetProcAddress(byte* name);
    [DllImport(Lib, EntryPoint = "glfwSwapInterval")] internal static extern void SwapInterval(int interval);
    [DllImport(Lib, EntryPoint = "glfwSwapBuffers")] internal static extern void SwapBuffers(Window* window);
    [DllImport(Lib, EntryPoint = "glfwPollEvents")] internal static extern void PollEvents();
    [DllImport(Lib, EntryPoint = "glfwWindowShouldClose")] internal static extern int WindowShouldClose(Window* window);
    [DllImport(Lib, EntryPoint = "glfwSetWindowShouldClose")] internal static extern void SetWindowShouldClose(Window* window, int value);
    [DllImport(Lib, EntryPoint = "glfwGetWindowSize")] internal static extern void GetWindowSize(Window* window, out int width, out int height);
    [DllImport(Lib, EntryPoint = "glfwGetFramebufferSize")] internal static extern void GetFramebufferSize(Window* window, out int width, out int height);
    [DllImport(Lib, EntryPoint = "glfwGetWindowAttrib")] internal static extern int GetWindowAttrib(Window* window, int attrib);
    [DllImport(Lib, EntryPoint = "glfwGetInputMode")] internal static extern int GetInputMode(Window* window, int mode);
    [DllImport(Lib, EntryPoint = "glfwSetInputMode")] internal static extern void SetInputMode(Window* window, int mode, int value);
    [DllImport(Lib, EntryPoint = "glfwGetCursorPos")] internal static extern void GetCursorPos(Window* window, out double x, out double y);
    [DllImport(Lib, EntryPoint = "glfwSetKeyCallback")]
    internal static extern nint SetKeyCallback(Window* window, delegate* unmanaged<Window*, int, int, int, int, void> callback);
    [DllImport(Lib, EntryPoint = "glfwSetMouseButtonCallback")]
    internal static extern nint SetMouseButtonCallback(Window* window, delegate* unmanaged<Window*, int, int, int, void> callback);
    [DllImport(Lib, EntryPoint = "glfwSetScrollCallback")]
    internal static extern nint SetScrollCallback(Window* window, delegate* unmanaged<Window*, double, double, void> callback);
    [DllImport(Lib, EntryPoint = "glfwSetFramebufferSizeCallback")]
    internal static extern nint SetFramebufferSizeCallback(Window* window, delegate* unmanaged<Window*, int, int, void> callback);
}
