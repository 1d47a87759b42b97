// Stand-in for OpenTK.Graphics.OpenGL4 (OpenTK 4 is not served here): the GL calls and enums that
// src/ uses, the enums carrying GL's own values (GL/glcorearb.h). Every call is handed on to
// Silk.NET.OpenGL, whose entry points GameWindow loads through glfwGetProcAddress once its context
// is current.
using OpenTK.Mathematics;
using SilkGL = Silk.NET.OpenGL;

namespace OpenTK.Graphics.OpenGL4;

#pragma warning disable CS1591 // enum members are GL's own names

public enum ShaderType { FragmentShader = 0x8B30, VertexShader = 0x8B31 }
public enum ShaderParameter { CompileStatus = 0x8B81 }
public enum GetProgramParameterName { LinkStatus = 0x8B82, ActiveUniforms = 0x8B86 }
public enum BufferTarget { ArrayBuffer = 0x8892, ElementArrayBuffer = 0x8893 }
public enum BufferUsageHint { StaticDraw = 0x88E4 }
public enum VertexAttribPointerType { Float = 0x1406 }
public enum DrawElementsType { UnsignedInt = 0x1405 }
public enum PrimitiveType { Triangles = 0x0004 }
public enum EnableCap { CullFace = 0x0B44, DepthTest = 0x0B71, Blend = 0x0BE2 }
public enum CullFaceMode { Back = 0x0405 }
public enum FrontFaceDirection { Ccw = 0x0901 }
public enum BlendingFactor { One = 1, SrcAlpha = 0x0302, OneMinusSrcAlpha = 0x0303 }
[Flags] public enum ClearBufferMask { DepthBufferBit = 0x0100, ColorBufferBit = 0x4000 }
public enum TextureTarget { Texture2D = 0x0DE1 }
public enum TextureParameterName { TextureMagFilter = 0x2800, TextureMinFilter = 0x2801, TextureWrapS = 0x2802, TextureWrapT = 0x2803 }
public enum TextureMinFilter { Nearest = 0x2600, Linear = 0x2601 }
public enum TextureWrapMode { ClampToEdge = 0x812F }
public enum PixelInternalFormat { Rgba16f = 0x881A, DepthComponent32f = 0x8CAC }
public enum PixelFormat { DepthComponent = 0x1902, Rgba = 0x1908 }
public enum PixelType { UnsignedByte = 0x1401, Float = 0x1406 }
public enum FramebufferTarget { Framebuffer = 0x8D40 }
public enum FramebufferAttachment { ColorAttachment0 = 0x8CE0, ColorAttachment1 = 0x8CE1, DepthAttachment = 0x8D00 }
public enum DrawBuffersEnum { ColorAttachment0 = 0x8CE0, ColorAttachment1 = 0x8CE1 }
public enum TextureUnit { Texture0 = 0x84C0, Texture1 = 0x84C1, Texture2 = 0x84C2, Texture3 = 0x84C3 }
public enum StringName { Renderer = 0x1F01, Version = 0x1F02 }

// Values GL may hand back, named so that a printed status or error reads as GL's own name.
public enum FramebufferErrorCode
{
    FramebufferUndefined = 0x8219, FramebufferComplete = 0x8CD5, FramebufferIncompleteAttachment = 0x8CD6,
    FramebufferIncompleteMissingAttachment = 0x8CD7, FramebufferUnsupported = 0x8CDD,
}
public enum ErrorCode
{
    NoError = 0, InvalidEnum = 0x0500, InvalidValue = 0x0501, InvalidOperation = 0x0502,
    OutOfMemory = 0x0505, InvalidFramebufferOperation = 0x0506,
}

#pragma warning restore CS1591

/// <summary>OpenGL 4 entry points, callable once a window's context is current.</summary>
public static unsafe class GL
{
    private static SilkGL.GL? _api;
    private static SilkGL.GL Api => _api ?? throw new InvalidOperationException("No current OpenGL context.");

    /// <summary>Loads the entry points of the context that is current on this thread.</summary>
    public static void LoadBindings(Func<string, nint> getProcAddress) => _api = SilkGL.GL.GetApi(getProcAddress);

    // Every enum here is int-backed and carries GL's value, so it converts without boxing.
    private static SilkGL.GLEnum E<T>(T value) where T : unmanaged, Enum =>
        (SilkGL.GLEnum)System.Runtime.CompilerServices.Unsafe.As<T, int>(ref value);

    /// <summary>glActiveTexture.</summary>
    public static void ActiveTexture(TextureUnit unit) => Api.ActiveTexture(E(unit));
    /// <summary>glAttachShader.</summary>
    public static void AttachShader(int program, int shader) => Api.AttachShader((uint)program, (uint)shader);
    /// <summary>glBindBuffer.</summary>
    public static void BindBuffer(BufferTarget target, int buffer) => Api.BindBuffer(E(target), (uint)buffer);
    /// <summary>glBindFramebuffer.</summary>
    public static void BindFramebuffer(FramebufferTarget target, int fbo) => Api.BindFramebuffer(E(target), (uint)fbo);
    /// <summary>glBindTexture.</summary>
    public static void BindTexture(TextureTarget target, int texture) => Api.BindTexture(E(target), (uint)texture);
    /// <summary>glBindVertexArray.</summary>
    public static void BindVertexArray(int vao) => Api.BindVertexArray((uint)vao);
    /// <summary>glBlendFunc.</summary>
    public static void BlendFunc(BlendingFactor src, BlendingFactor dst) => Api.BlendFunc(E(src), E(dst));

    /// <summary>glBufferData from an array; size is in bytes.</summary>
    public static void BufferData<T>(BufferTarget target, int size, T[] data, BufferUsageHint usage) where T : unmanaged
    {
        fixed (T* p = data) Api.BufferData(E(target), (nuint)size, p, E(usage));
    }

    /// <summary>glCheckFramebufferStatus.</summary>
    public static FramebufferErrorCode CheckFramebufferStatus(FramebufferTarget target) =>
        (FramebufferErrorCode)Api.CheckFramebufferStatus(E(target));
    /// <summary>glClear.</summary>
    public static void Clear(ClearBufferMask mask) => Api.Clear((uint)mask);
    /// <summary>glClearColor.</summary>
    public static void ClearColor(float r, float g, float b, float a) => Api.ClearColor(r, g, b, a);
    /// <summary>glCompileShader.</summary>
    public static void CompileShader(int shader) => Api.CompileShader((uint)shader);
    /// <summary>glCreateProgram.</summary>
    public static int CreateProgram() => (int)Api.CreateProgram();
    /// <summary>glCreateShader.</summary>
    public static int CreateShader(ShaderType type) => (int)Api.CreateShader(E(type));
    /// <summary>glCullFace.</summary>
    public static void CullFace(CullFaceMode mode) => Api.CullFace(E(mode));
    /// <summary>glDeleteBuffers for one buffer.</summary>
    public static void DeleteBuffer(int buffer) => Api.DeleteBuffer((uint)buffer);
    /// <summary>glDeleteFramebuffers for one framebuffer.</summary>
    public static void DeleteFramebuffer(int fbo) => Api.DeleteFramebuffer((uint)fbo);
    /// <summary>glDeleteProgram.</summary>
    public static void DeleteProgram(int program) => Api.DeleteProgram((uint)program);
    /// <summary>glDeleteShader.</summary>
    public static void DeleteShader(int shader) => Api.DeleteShader((uint)shader);
    /// <summary>glDeleteTextures for one texture.</summary>
    public static void DeleteTexture(int texture) => Api.DeleteTexture((uint)texture);
    /// <summary>glDeleteVertexArrays for one array.</summary>
    public static void DeleteVertexArray(int vao) => Api.DeleteVertexArray((uint)vao);
    /// <summary>glDepthMask.</summary>
    public static void DepthMask(bool flag) => Api.DepthMask(flag);
    /// <summary>glDepthRange.</summary>
    public static void DepthRange(double near, double far) => Api.DepthRange(near, far);
    /// <summary>glDetachShader.</summary>
    public static void DetachShader(int program, int shader) => Api.DetachShader((uint)program, (uint)shader);
    /// <summary>glDisable.</summary>
    public static void Disable(EnableCap cap) => Api.Disable(E(cap));
    /// <summary>glEnable.</summary>
    public static void Enable(EnableCap cap) => Api.Enable(E(cap));
    /// <summary>glDrawArrays.</summary>
    public static void DrawArrays(PrimitiveType mode, int first, int count) => Api.DrawArrays(E(mode), first, (uint)count);

    /// <summary>glDrawBuffers with the first n entries of bufs.</summary>
    public static void DrawBuffers(int n, DrawBuffersEnum[] bufs)
    {
        var e = new SilkGL.GLEnum[n];
        for (int i = 0; i < n; i++) e[i] = E(bufs[i]);
        fixed (SilkGL.GLEnum* p = e) Api.DrawBuffers((uint)n, p);
    }

    /// <summary>glDrawElements; offset is in bytes into the bound element buffer.</summary>
    public static void DrawElements(PrimitiveType mode, int count, DrawElementsType type, int offset) =>
        Api.DrawElements(E(mode), (uint)count, E(type), (void*)offset);
    /// <summary>glEnableVertexAttribArray.</summary>
    public static void EnableVertexAttribArray(int index) => Api.EnableVertexAttribArray((uint)index);
    /// <summary>glFramebufferTexture2D.</summary>
    public static void FramebufferTexture2D(FramebufferTarget target, FramebufferAttachment attachment,
        TextureTarget texTarget, int texture, int level) =>
        Api.FramebufferTexture2D(E(target), E(attachment), E(texTarget), (uint)texture, level);
    /// <summary>glFrontFace.</summary>
    public static void FrontFace(FrontFaceDirection dir) => Api.FrontFace(E(dir));
    /// <summary>glGenBuffers for one buffer.</summary>
    public static int GenBuffer() => (int)Api.GenBuffer();
    /// <summary>glGenFramebuffers for one framebuffer.</summary>
    public static int GenFramebuffer() => (int)Api.GenFramebuffer();
    /// <summary>glGenTextures for one texture.</summary>
    public static int GenTexture() => (int)Api.GenTexture();
    /// <summary>glGenVertexArrays for one array.</summary>
    public static int GenVertexArray() => (int)Api.GenVertexArray();

    /// <summary>glGetActiveUniform: the uniform's name, with its array size and GL type.</summary>
    public static string GetActiveUniform(int program, int index, out int size, out int type)
    {
        string name = Api.GetActiveUniform((uint)program, (uint)index, out size, out SilkGL.UniformType t);
        type = (int)t;
        return name;
    }

    /// <summary>glGetError.</summary>
    public static ErrorCode GetError() => (ErrorCode)Api.GetError();
    /// <summary>glGetProgramiv.</summary>
    public static void GetProgram(int program, GetProgramParameterName name, out int value) =>
        Api.GetProgram((uint)program, E(name), out value);
    /// <summary>glGetProgramInfoLog.</summary>
    public static string GetProgramInfoLog(int program) => Api.GetProgramInfoLog((uint)program);
    /// <summary>glGetShaderiv.</summary>
    public static void GetShader(int shader, ShaderParameter name, out int value) =>
        Api.GetShader((uint)shader, E(name), out value);
    /// <summary>glGetShaderInfoLog.</summary>
    public static string GetShaderInfoLog(int shader) => Api.GetShaderInfoLog((uint)shader);
    /// <summary>glGetString.</summary>
    public static string GetString(StringName name) => Api.GetStringS(E(name));
    /// <summary>glGetUniformLocation.</summary>
    public static int GetUniformLocation(int program, string name) => Api.GetUniformLocation((uint)program, name);
    /// <summary>glLinkProgram.</summary>
    public static void LinkProgram(int program) => Api.LinkProgram((uint)program);

    /// <summary>glReadPixels into an array.</summary>
    public static void ReadPixels(int x, int y, int width, int height, PixelFormat format, PixelType type, byte[] pixels)
    {
        fixed (byte* p = pixels) Api.ReadPixels(x, y, (uint)width, (uint)height, E(format), E(type), p);
    }

    /// <summary>glShaderSource with one string.</summary>
    public static void ShaderSource(int shader, string source) => Api.ShaderSource((uint)shader, source);

    /// <summary>glTexImage2D; pixels may be IntPtr.Zero to allocate only.</summary>
    public static void TexImage2D(TextureTarget target, int level, PixelInternalFormat internalFormat, int width,
        int height, int border, PixelFormat format, PixelType type, IntPtr pixels) =>
        Api.TexImage2D(E(target), level, (int)internalFormat, (uint)width, (uint)height, border, E(format), E(type),
            (void*)pixels);

    /// <summary>glTexParameteri.</summary>
    public static void TexParameter(TextureTarget target, TextureParameterName name, int value) =>
        Api.TexParameter(E(target), E(name), value);
    /// <summary>glUniform1f.</summary>
    public static void Uniform1(int location, float v) => Api.Uniform1(location, v);
    /// <summary>glUniform1i.</summary>
    public static void Uniform1(int location, int v) => Api.Uniform1(location, v);
    /// <summary>glUniform2f.</summary>
    public static void Uniform2(int location, Vector2 v) => Api.Uniform2(location, v.X, v.Y);
    /// <summary>glUniform3f.</summary>
    public static void Uniform3(int location, Vector3 v) => Api.Uniform3(location, v.X, v.Y, v.Z);
    /// <summary>glUniform4f.</summary>
    public static void Uniform4(int location, Vector4 v) => Api.Uniform4(location, v.X, v.Y, v.Z, v.W);

    /// <summary>glUniformMatrix4fv: the matrix's rows go to GL in order.</summary>
    public static void UniformMatrix4(int location, bool transpose, ref Matrix4 m)
    {
        fixed (Matrix4* p = &m) Api.UniformMatrix4(location, 1, transpose, (float*)p);
    }

    /// <summary>glUseProgram.</summary>
    public static void UseProgram(int program) => Api.UseProgram((uint)program);

    /// <summary>glVertexAttribPointer; offset is in bytes into the bound array buffer.</summary>
    public static void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized,
        int stride, int offset) =>
        Api.VertexAttribPointer((uint)index, size, E(type), normalized, (uint)stride, (void*)offset);

    /// <summary>glViewport.</summary>
    public static void Viewport(int x, int y, int width, int height) => Api.Viewport(x, y, (uint)width, (uint)height);
}
