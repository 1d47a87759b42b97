/*
 * Plays sound through OpenAL once Init has opened the default device and made a context current.
 * Until then, and after a failed Init, Enabled stays false and every public call returns without
 * touching OpenAL. Init creates a fixed pool of 24 effect sources that share one distance falloff,
 * plus a separate looping, listener-relative source for music. Effect buffers made by MakeBuffer
 * are recorded so Dispose can delete them. PlayUi and PlayAt pick a pool source through
 * FreeSource, which takes one in rotation when all are busy.
 */
using OpenTK.Audio.OpenAL;
using OpenTK.Mathematics;

namespace FPS2.Audio;

/// <summary>
/// Thin OpenAL wrapper: a small pool of one-shot sources for effects, a dedicated
/// looping source for the score, spatial positions for in-world sounds, and
/// 2D (listener-relative) playback for UI. Gracefully no-ops if no device exists.
/// </summary>
public sealed class AudioEngine : IDisposable
{
    private ALDevice _device = ALDevice.Null;
    private ALContext _context = ALContext.Null;
    /// <summary>
    /// Empty until Init succeeds.
    /// </summary>
    private int[] _sources = Array.Empty<int>();
    /// <summary>
    /// Rotation counter, used only when every pool source is playing; see FreeSource.
    /// </summary>
    private int _rr;

    private int _musicSource;
    /// <summary>
    /// The music buffer is kept out of _buffers: PlayMusic replaces it and Dispose deletes it on
    /// its own.
    /// </summary>
    private int _musicBuffer;
    private readonly List<int> _buffers = new();

    public bool Enabled { get; private set; }

    public bool Init()
    {
        try
        {
            _device = ALC.OpenDevice(null);
            if (_device == ALDevice.Null) { Console.WriteLine("Audio: no device; sound disabled."); return false; }
            _context = ALC.CreateContext(_device, (int[]?)null);
            ALC.MakeContextCurrent(_context);
            _sources = AL.GenSources(24);
            // With InverseDistanceClamped, gain is ReferenceDistance / (ReferenceDistance +
            // RolloffFactor * (d - ReferenceDistance)), with d clamped to [5, 45]. A sound 10
            // units away plays at 5 / (5 + 5) = 0.5, and anything past 45 units stays at 5 / 45,
            // about 0.11, instead of fading further.
            AL.DistanceModel(ALDistanceModel.InverseDistanceClamped);
            foreach (var s in _sources)
            {
                AL.Source(s, ALSourcef.ReferenceDistance, 5.0f);
                AL.Source(s, ALSourcef.MaxDistance, 45.0f);
                AL.Source(s, ALSourcef.RolloffFactor, 1.0f);
            }
            _musicSource = AL.GenSource();
            // Being relative with the default zero position, the music stays at the listener and
            // is not attenuated by distance.
            AL.Source(_musicSource, ALSourceb.SourceRelative, true);
            AL.Source(_musicSource, ALSourceb.Looping, true);
            Enabled = true;
            Console.WriteLine("Audio: OpenAL ready.");
            return true;
        }
        catch (Exception ex)
        {
            // Walk the whole inner-exception chain so the real cause is visible
            // (e.g. DllNotFoundException nested inside a TypeInitializationException).
            var chain = new List<string>();
            for (Exception? e = ex; e != null; e = e.InnerException)
                chain.Add(e.GetType().Name + ": " + e.Message);
            Console.WriteLine("Audio disabled: " + string.Join(" -> ", chain));
            Enabled = false;
            return false;
        }
    }

    /// <summary>
    /// Uploads samples as mono 16-bit at 44100 Hz. When audio is off it returns 0, which Play and
    /// FreeBuffer treat as nothing to do.
    /// </summary>
    public int MakeBuffer(short[] pcm)
    {
        if (!Enabled) return 0;
        int b = AL.GenBuffer();
        AL.BufferData(b, ALFormat.Mono16, pcm, 44100);
        _buffers.Add(b);
        return b;
    }

    public void PlayMusic(short[] pcm, float gain = 0.5f)
    {
        if (!Enabled) return;
        // The old buffer is detached before it is deleted, because OpenAL will not delete a buffer
        // still attached to a source.
        AL.SourceStop(_musicSource);
        AL.Source(_musicSource, ALSourcei.Buffer, 0);
        if (_musicBuffer != 0) { AL.DeleteBuffer(_musicBuffer); _musicBuffer = 0; }
        _musicBuffer = AL.GenBuffer();
        AL.BufferData(_musicBuffer, ALFormat.Mono16, pcm, 44100);
        AL.Source(_musicSource, ALSourcei.Buffer, _musicBuffer);
        AL.Source(_musicSource, ALSourcef.Gain, gain);
        AL.SourcePlay(_musicSource);
    }

    public void SetMusicGain(float gain)
    {
        if (!Enabled) return;
        AL.Source(_musicSource, ALSourcef.Gain, gain);
    }

    public void StopMusic()
    {
        if (!Enabled) return;
        AL.SourceStop(_musicSource);
    }

    public void FreeBuffer(int buffer)
    {
        if (!Enabled || buffer == 0) return;
        // A pool source keeps the buffer it last played attached even once stopped, and OpenAL
        // will not delete an attached buffer, so any such source is stopped and emptied first.
        foreach (var s in _sources)
        {
            AL.GetSource(s, ALGetSourcei.Buffer, out int held);
            if (held == buffer) { AL.SourceStop(s); AL.Source(s, ALSourcei.Buffer, 0); }
        }
        _buffers.Remove(buffer);
        AL.DeleteBuffer(buffer);
    }

    public void SetListener(Vector3 pos, Vector3 forward, Vector3 up)
    {
        if (!Enabled) return;
        AL.Listener(ALListener3f.Position, pos.X, pos.Y, pos.Z);
        // OpenAL orientation is an array of 2 vectors: at[3], up[3] (6 floats).
        float[] o = { forward.X, forward.Y, forward.Z, up.X, up.Y, up.Z };
        AL.Listener(ALListenerfv.Orientation, o);
    }

    /// <summary>
    /// UI sounds are relative at the origin, so they play at the listener wherever it stands.
    /// PlayAt places the source in world space and applies the falloff set in Init.
    /// </summary>
    public void PlayUi(int buffer, float gain = 1f, float pitch = 1f) => Play(buffer, gain, pitch, true, Vector3.Zero);
    public void PlayAt(int buffer, Vector3 pos, float gain = 1f, float pitch = 1f) => Play(buffer, gain, pitch, false, pos);

    private void Play(int buffer, float gain, float pitch, bool relative, Vector3 pos)
    {
        if (!Enabled || buffer == 0) return;
        int s = FreeSource();
        // The source is stopped first because OpenAL does not allow changing the buffer of a
        // playing source. Stopping also cuts off whatever a taken source was still playing.
        AL.SourceStop(s);
        AL.Source(s, ALSourcei.Buffer, buffer);
        // Relative mode and position are reset on every play because pool sources alternate
        // between UI and world sounds.
        AL.Source(s, ALSourceb.SourceRelative, relative);
        AL.Source(s, ALSource3f.Position, pos.X, pos.Y, pos.Z);
        AL.Source(s, ALSourcef.Gain, gain);
        AL.Source(s, ALSourcef.Pitch, pitch);
        AL.SourcePlay(s);
    }

    /// <summary>
    /// Returns the first pool source not in the Playing state, so initial, paused or stopped ones
    /// qualify. When all 24 are playing, the counter rotates through them: with _rr at 25, the
    /// source at index 1 is taken and its sound is cut off.
    /// </summary>
    private int FreeSource()
    {
        foreach (var s in _sources)
        {
            AL.GetSource(s, ALGetSourcei.SourceState, out int st);
            if ((ALSourceState)st != ALSourceState.Playing)
                return s;
        }
        return _sources[_rr++ % _sources.Length];
    }

    public void Dispose()
    {
        // Nothing was created when Init failed, so there is nothing to release.
        if (!Enabled) return;
        try
        {
            // Sources are deleted before buffers, since a buffer still attached to a source cannot
            // be deleted.
            if (_sources.Length > 0) AL.DeleteSources(_sources);
            if (_musicSource != 0) { AL.SourceStop(_musicSource); AL.DeleteSource(_musicSource); }
            if (_musicBuffer != 0) AL.DeleteBuffer(_musicBuffer);
            foreach (var b in _buffers) AL.DeleteBuffer(b);
            // The context is released as current before it is destroyed.
            ALC.MakeContextCurrent(ALContext.Null);
            if (_context != ALContext.Null) ALC.DestroyContext(_context);
            if (_device != ALDevice.Null) ALC.CloseDevice(_device);
        }
        catch { /* shutdown path; ignore */ }
    }
}
