// Stand-in for OpenTK.Windowing.Desktop (OpenTK 4 is not served here): a GLFW window with an
// OpenGL context and the game loop that Game overrides, as far as src/ uses it.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.GraphicsLibraryFramework;

namespace OpenTK.Windowing.Desktop;

/// <summary>Options of the game loop; the loop runs one update and one render per frame.</summary>
public sealed class GameWindowSettings
{
}

/// <summary>Options of the window and its OpenGL context.</summary>
public sealed class NativeWindowSettings
{
    /// <summary>Size of the drawing area in screen coordinates.</summary>
    public Vector2i ClientSize { get; set; } = new(640, 360);
    /// <summary>Window title.</summary>
    public string Title { get; set; } = "";
    /// <summary>OpenGL version asked for.</summary>
    public Version APIVersion { get; set; } = new(3, 3);
    /// <summary>OpenGL profile asked for.</summary>
    public ContextProfile Profile { get; set; } = ContextProfile.Core;
    /// <summary>Context flags asked for.</summary>
    public ContextFlags Flags { get; set; }
    /// <summary>Whether swaps wait for the refresh.</summary>
    public VSyncMode? Vsync { get; set; }
}

/// <summary>A window with an OpenGL context, input and a loop that calls the On* methods.</summary>
public unsafe class GameWindow : IDisposable
{
    // GLFW's callbacks carry no state of ours; one window is open at a time.
    private static GameWindow? _current;
    private Window* _window;

    /// <summary>Creates the window and makes its context current, so GL works from here on.</summary>
    public GameWindow(GameWindowSettings gameSettings, NativeWindowSettings settings)
    {
        if (GLFW.Init() == 0) throw new InvalidOperationException("GLFW could not start: " + LastError());
        GLFW.WindowHint(0x00022002, settings.APIVersion.Major);   // GLFW_CONTEXT_VERSION_MAJOR
        GLFW.WindowHint(0x00022003, settings.APIVersion.Minor);   // GLFW_CONTEXT_VERSION_MINOR
        GLFW.WindowHint(0x00022008, (int)settings.Profile);       // GLFW_OPENGL_PROFILE
        GLFW.WindowHint(0x00022006,                                // GLFW_OPENGL_FORWARD_COMPAT
            settings.Flags.HasFlag(ContextFlags.ForwardCompatible) ? 1 : 0);
        fixed (byte* title = Encoding.UTF8.GetBytes(settings.Title + "\0"))
            _window = GLFW.CreateWindow(settings.ClientSize.X, settings.ClientSize.Y, title, null, null);
        if (_window == null)
        {
            string why = LastError();
            GLFW.Terminate();
            throw new InvalidOperationException("GLFW could not open the window: " + why);
        }
        _current = this;
        GLFW.MakeContextCurrent(_window);
        GL.LoadBindings(name =>
        {
            fixed (byte* n = Encoding.ASCII.GetBytes(name + "\0")) return GLFW.GetProcAddress(n);
        });
        if (settings.Vsync is VSyncMode v) GLFW.SwapInterval((int)v);
        GLFW.SetKeyCallback(_window, &OnKey);
        GLFW.SetMouseButtonCallback(_window, &OnMouseButton);
        GLFW.SetScrollCallback(_window, &OnScroll);
        GLFW.SetFramebufferSizeCallback(_window, &OnFramebufferSize);
    }

    /// <summary>GLFW's handle of this window.</summary>
    public Window* WindowPtr => _window;
    /// <summary>The keyboard this frame and the frame before.</summary>
    public KeyboardState KeyboardState { get; } = new();
    /// <summary>The mouse this frame and the frame before.</summary>
    public MouseState MouseState { get; } = new();

    /// <summary>Whether the window has the input focus.</summary>
    public bool IsFocused => GLFW.GetWindowAttrib(_window, 0x00020001) != 0;   // GLFW_FOCUSED

    /// <summary>Size of the drawing area in screen coordinates.</summary>
    public Vector2i ClientSize
    {
        get { GLFW.GetWindowSize(_window, out int w, out int h); return new Vector2i(w, h); }
    }

    /// <summary>Size of the framebuffer in pixels.</summary>
    public Vector2i FramebufferSize
    {
        get { GLFW.GetFramebufferSize(_window, out int w, out int h); return new Vector2i(w, h); }
    }

    /// <summary>Whether the cursor is free or grabbed for mouse look.</summary>
    public CursorState CursorState
    {
        get => (CursorState)GLFW.GetInputMode(_window, 0x00033001);           // GLFW_CURSOR
        set => GLFW.SetInputMode(_window, 0x00033001, (int)value);
    }

    /// <summary>Runs OnLoad, then an update and a render each frame until Close, then OnUnload.</summary>
    public void Run()
    {
        OnLoad();
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (GLFW.WindowShouldClose(_window) == 0)
        {
            PollInput();
            double now = clock.Elapsed.TotalSeconds;
            var e = new FrameEventArgs(now - last);
            last = now;
            OnUpdateFrame(e);
            OnRenderFrame(e);
        }
        OnUnload();
    }

    /// <summary>Ends Run after the current frame.</summary>
    public void Close() => GLFW.SetWindowShouldClose(_window, 1);

    /// <summary>Shows the frame just drawn.</summary>
    public void SwapBuffers() => GLFW.SwapBuffers(_window);

    /// <summary>Called once before the first frame, with the context current.</summary>
    protected virtual void OnLoad() { }
    /// <summary>Called once after the last frame.</summary>
    protected virtual void OnUnload() { }
    /// <summary>Called each frame to advance the game.</summary>
    protected virtual void OnUpdateFrame(FrameEventArgs e) { }
    /// <summary>Called each frame, after the update, to draw.</summary>
    protected virtual void OnRenderFrame(FrameEventArgs e) { }
    /// <summary>Called when the framebuffer changes size.</summary>
    protected virtual void OnFramebufferResize(FramebufferResizeEventArgs e) { }

    /// <summary>Destroys the window and ends GLFW.</summary>
    public void Dispose()
    {
        if (_window == null) return;
        GLFW.DestroyWindow(_window);
        _window = null;
        _current = null;
        GLFW.Terminate();
        GC.SuppressFinalize(this);
    }

    // This frame's states become last frame's, then GLFW's events write this frame's.
    private void PollInput()
    {
        KeyboardState.States.NextFrame();
        MouseState.States.NextFrame();
        MouseState.ScrollDelta = Vector2.Zero;
        GLFW.PollEvents();
        GLFW.GetCursorPos(_window, out double x, out double y);
        MouseState.X = (float)x;
        MouseState.Y = (float)y;
    }

    private static string LastError()
    {
        byte* text;
        int code = GLFW.GetError(&text);
        return text == null ? $"error {code}" : Marshal.PtrToStringUTF8((nint)text) ?? $"error {code}";
    }

    [UnmanagedCallersOnly]
    private static void OnKey(Window* window, int key, int scancode, int action, int mods) =>
        _current?.KeyboardState.States.Apply(key, action);

    [UnmanagedCallersOnly]
    private static void OnMouseButton(Window* window, int button, int action, int mods) =>
        _current?.MouseState.States.Apply(button, action);

    [UnmanagedCallersOnly]
    private static void OnScroll(Window* window, double x, double y)
    {
        if (_current != null) _current.MouseState.ScrollDelta += new Vector2((float)x, (float)y);
    }

    [UnmanagedCallersOnly]
    private static void OnFramebufferSize(Window* window, int width, int height) =>
        _current?.OnFramebufferResize(new FramebufferResizeEventArgs(width, height));
}
