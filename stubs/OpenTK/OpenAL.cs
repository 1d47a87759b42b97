// Stand-in for OpenTK.Audio.OpenAL (OpenTK 4 is not served here): the AL and ALC calls that src/
// uses, through P/Invoke to Debian's libopenal.so.1, with OpenAL's own values (AL/al.h, AL/alc.h).
using System.Runtime.InteropServices;

namespace OpenTK.Audio.OpenAL;

#pragma warning disable CS1591 // enum members are OpenAL's own names

public enum ALDistanceModel { InverseDistanceClamped = 0xD002 }
public enum ALSourcef { Pitch = 0x1003, Gain = 0x100A, ReferenceDistance = 0x1020, RolloffFactor = 0x1021, MaxDistance = 0x1023 }
public enum ALSourcei { Buffer = 0x1009 }
public enum ALSourceb { SourceRelative = 0x202, Looping = 0x1007 }
public enum ALSource3f { Position = 0x1004 }
public enum ALGetSourcei { Buffer = 0x1009, SourceState = 0x1010 }
public enum ALSourceState { Initial = 0x1011, Playing = 0x1012, Paused = 0x1013, Stopped = 0x1014 }
public enum ALListener3f { Position = 0x1004 }
public enum ALListenerfv { Orientation = 0x100F }
public enum ALFormat { Mono16 = 0x1101 }

#pragma warning restore CS1591

/// <summary>An open output device (ALCdevice*).</summary>
public readonly record struct ALDevice(nint Handle)
{
    /// <summary>No device.</summary>
    public static readonly ALDevice Null = new(0);
}

/// <summary>A context on a device (ALCcontext*).</summary>
public readonly record struct ALContext(nint Handle)
{
    /// <summary>No context.</summary>
    public static readonly ALContext Null = new(0);
}

/// <summary>OpenAL's device and context calls.</summary>
public static class ALC
{
    private const string Lib = "libopenal.so.1";

    /// <summary>Opens the named device, or the default one for null; Null when none opens.</summary>
    public static ALDevice OpenDevice(string? name) => new(alcOpenDevice(name));

    /// <summary>Creates a context with the zero-terminated attribute list, or the defaults for null.</summary>
    public static ALContext CreateContext(ALDevice device, int[]? attributes) =>
        new(alcCreateContext(device.Handle, attributes));

    /// <summary>Makes the context current for AL calls; Null releases it.</summary>
    public static bool MakeContextCurrent(ALContext context) => alcMakeContextCurrent(context.Handle) != 0;

    /// <summary>Destroys a context that is not current.</summary>
    public static void DestroyContext(ALContext context) => alcDestroyContext(context.Handle);

    /// <summary>Closes a device whose contexts are destroyed.</summary>
    public static bool CloseDevice(ALDevice device) => alcCloseDevice(device.Handle) != 0;

    [DllImport(Lib)] private static extern nint alcOpenDevice([MarshalAs(UnmanagedType.LPUTF8Str)] string? name);
    [DllImport(Lib)] private static extern nint alcCreateContext(nint device, int[]? attributes);
    [DllImport(Lib)] private static extern byte alcMakeContextCurrent(nint context);
    [DllImport(Lib)] private static extern void alcDestroyContext(nint context);
    [DllImport(Lib)] private static extern byte alcCloseDevice(nint device);
}

/// <summary>OpenAL's source, buffer and listener calls, on the current context.</summary>
public static class AL
{
    private const string Lib = "libopenal.so.1";

    /// <summary>Creates one source.</summary>
    public static int GenSource() { alGenSources(1, out int s); return s; }

    /// <summary>Creates n sources.</summary>
    public static int[] GenSources(int n)
    {
        var s = new int[n];
        alGenSources(n, s);
        return s;
    }

    /// <summary>Creates one buffer.</summary>
    public static int GenBuffer() { alGenBuffers(1, out int b); return b; }

    /// <summary>Fills a buffer with 16-bit samples at the given rate.</summary>
    public static void BufferData(int buffer, ALFormat format, short[] data, int frequency) =>
        alBufferData(buffer, (int)format, data, data.Length * sizeof(short), frequency);

    /// <summary>Sets a float property of a source.</summary>
    public static void Source(int source, ALSourcef param, float value) => alSourcef(source, (int)param, value);
    /// <summary>Sets an integer property of a source.</summary>
    public static void Source(int source, ALSourcei param, int value) => alSourcei(source, (int)param, value);
    /// <summary>Sets a boolean property of a source.</summary>
    public static void Source(int source, ALSourceb param, bool value) => alSourcei(source, (int)param, value ? 1 : 0);
    /// <summary>Sets a vector property of a source.</summary>
    public static void Source(int source, ALSource3f param, float x, float y, float z) =>
        alSource3f(source, (int)param, x, y, z);

    /// <summary>Reads an integer property of a source.</summary>
    public static void GetSource(int source, ALGetSourcei param, out int value) => alGetSourcei(source, (int)param, out value);

    /// <summary>Starts a source from the beginning of its buffer.</summary>
    public static void SourcePlay(int source) => alSourcePlay(source);
    /// <summary>Stops a source.</summary>
    public static void SourceStop(int source) => alSourceStop(source);
    /// <summary>Deletes one source.</summary>
    public static void DeleteSource(int source) => alDeleteSources(1, new[] { source });
    /// <summary>Deletes the sources.</summary>
    public static void DeleteSources(int[] sources) => alDeleteSources(sources.Length, sources);
    /// <summary>Deletes one buffer that no source holds.</summary>
    public static void DeleteBuffer(int buffer) => alDeleteBuffers(1, new[] { buffer });
    /// <summary>Sets how gain falls with distance.</summary>
    public static void DistanceModel(ALDistanceModel model) => alDistanceModel((int)model);
    /// <summary>Sets a vector property of the listener.</summary>
    public static void Listener(ALListener3f param, float x, float y, float z) => alListener3f((int)param, x, y, z);
    /// <summary>Sets an array property of the listener.</summary>
    public static void Listener(ALListenerfv param, float[] values) => alListenerfv((int)param, values);

    [DllImport(Lib)] private static extern void alGenSources(int n, out int source);
    [DllImport(Lib)] private static extern void alGenSources(int n, [Out] int[] sources);
    [DllImport(Lib)] private static extern void alGenBuffers(int n, out int buffer);
    [DllImport(Lib)] private static extern void alBufferData(int buffer, int format, short[] data, int size, int freq);
    [DllImport(Lib)] private static extern void alSourcef(int source, int param, float value);
    [DllImport(Lib)] private static extern void alSourcei(int source, int param, int value);
    [DllImport(Lib)] private static extern void alSource3f(int source, int param, float x, float y, float z);
    [DllImport(Lib)] private static extern void alGetSourcei(int source, int param, out int value);
    [DllImport(Lib)] private static extern void alSourcePlay(int source);
    [DllImport(Lib)] private static extern void alSourceStop(int source);
    [DllImport(Lib)] private static extern void alDeleteSources(int n, int[] sources);
    [DllImport(Lib)] private static extern void alDeleteBuffers(int n, int[] buffers);
    [DllImport(Lib)] private static extern void alDistanceModel(int model);
    [DllImport(Lib)] private static extern void alListener3f(int param, float x, float y, float z);
    [DllImport(Lib)] private static extern void alListenerfv(int param, float[] values);
}
