/*
 * Builds a linked GL program from vertex and fragment sources. On any compile or link failure it
 * deletes what it already created and throws with the GL log. Uniform locations are read once
 * after linking, and Set looks names up through that cache. The program must be bound with Use
 * before calling Set, because the Uniform calls act on the currently bound program.
 */
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;

namespace FPS2.Engine;

public sealed class Shader : IDisposable
{
    public readonly int Handle;
    private readonly Dictionary<string, int> _uniforms;

    public Shader(string vertexSrc, string fragmentSrc)
    {
        int vs = Compile(ShaderType.VertexShader, vertexSrc);
        int fs;
        // A failed fragment compile would otherwise leave the compiled vertex shader behind.
        try { fs = Compile(ShaderType.FragmentShader, fragmentSrc); }
        catch { GL.DeleteShader(vs); throw; }
        Handle = GL.CreateProgram();
        GL.AttachShader(Handle, vs);
        GL.AttachShader(Handle, fs);
        GL.LinkProgram(Handle);
        GL.GetProgram(Handle, GetProgramParameterName.LinkStatus, out int ok);
        if (ok == 0)
        {
            string log = GL.GetProgramInfoLog(Handle);
            GL.DeleteProgram(Handle);
            GL.DeleteShader(vs);
            GL.DeleteShader(fs);
            throw new Exception("Program link error:\n" + log);
        }
        // The shader objects are no longer needed once linking succeeds, so they are detached and
        // deleted, leaving only the program.
        GL.DetachShader(Handle, vs);
        GL.DetachShader(Handle, fs);
        GL.DeleteShader(vs);
        GL.DeleteShader(fs);

        // Cache uniform locations once; Set() is called often and
        // GetUniformLocation is a GL round-trip.
        _uniforms = new Dictionary<string, int>();
        GL.GetProgram(Handle, GetProgramParameterName.ActiveUniforms, out int count);
        for (int i = 0; i < count; i++)
        {
            // Array uniforms are reported under their first element, such as name[0]; other
            // spellings reach the fallback in Loc.
            string name = GL.GetActiveUniform(Handle, i, out _, out _);
            _uniforms[name] = GL.GetUniformLocation(Handle, name);
        }
    }

    private static int Compile(ShaderType type, string src)
    {
        int s = GL.CreateShader(type);
        GL.ShaderSource(s, src);
        GL.CompileShader(s);
        GL.GetShader(s, ShaderParameter.CompileStatus, out int ok);
        if (ok == 0)
        {
            string log = GL.GetShaderInfoLog(s);
            GL.DeleteShader(s);
            throw new Exception($"{type} compile error:\n{log}");
        }
        return s;
    }

    public void Use() => GL.UseProgram(Handle);

    private int Loc(string name)
    {
        if (_uniforms.TryGetValue(name, out var l)) return l;
        // A -1 result for a name with no location is cached too, so repeated misses skip the GL
        // call.
        l = GL.GetUniformLocation(Handle, name); // not an active uniform; cache the lookup
        _uniforms[name] = l;
        return l;
    }
    public void Set(string name, float v) => GL.Uniform1(Loc(name), v);
    public void Set(string name, int v) => GL.Uniform1(Loc(name), v);
    public void Set(string name, Vector2 v) => GL.Uniform2(Loc(name), v);
    public void Set(string name, Vector3 v) => GL.Uniform3(Loc(name), v);
    public void Set(string name, Vector4 v) => GL.Uniform4(Loc(name), v);
    public void Set(string name, Matrix4 m)
    {
        int loc = Loc(name);
        // The Matrix4 overload skips a missing uniform; the other overloads pass -1 through, which
        // GL ignores.
        if (loc >= 0)
            GL.UniformMatrix4(loc, false, ref m);
    }

    /// <summary>
    /// Deletes only the program; the shaders were already deleted in the constructor.
    /// </summary>
    public void Dispose() => GL.DeleteProgram(Handle);
}
