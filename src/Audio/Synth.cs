/*
 * Synthesises one-shot sound effects as 16-bit mono samples at 44100 Hz. Each public method
 * allocates a float buffer of fixed length and layers decaying sines, pitch sweeps and filtered
 * noise into it. Finish then fades the buffer edges and soft-clips it with tanh. Unlike the music
 * voices, these layers clip their writes at the buffer end instead of wrapping. Methods that take
 * a seed derive their Random from it, and the others use fixed seeds or no noise, so the same
 * inputs always give the same samples.
 */
namespace FPS2.Audio;

public static class Synth
{
    public const int SampleRate = 44100;

    /// <summary>
    /// Class ids 0 to 4 and 8 to 11 have their own layer recipes. Any other id, including 5 to 7,
    /// falls to the default low sweep. The shared jitter scales every pitch in a shot.
    /// </summary>
    public static short[] WeaponFire(int classId, int seed)
    {
        var rng = new Random(seed * 131 + classId + 7);
        // NextSingle returns a value in [0, 1), so jitter lies in [0.85, 1.2).
        float jitter = 0.85f + rng.NextSingle() * 0.35f;
        float[] buf;
        switch (classId)
        {
            case 0:
                buf = Buf(0.18f);
                Noise(buf, 0f, 0.10f, 0.8f, 0.035f, 0.5f, rng);
                Sine(buf, 0f, 0.10f, 150f * jitter, 0.5f, 0.045f);
                Noise(buf, 0f, 0.02f, 1f, 0.006f, 0.85f, rng);
                break;
            case 1:
                buf = Buf(0.12f);
                Noise(buf, 0f, 0.07f, 0.6f, 0.025f, 0.6f, rng);
                Sine(buf, 0f, 0.06f, 200f * jitter, 0.4f, 0.03f);
                Noise(buf, 0f, 0.012f, 0.9f, 0.004f, 0.9f, rng);
                break;
            case 2:
                buf = Buf(0.5f);
                Noise(buf, 0f, 0.4f, 1f, 0.12f, 0.25f, rng);
                Sine(buf, 0f, 0.30f, 95f * jitter, 0.7f, 0.15f);
                Noise(buf, 0f, 0.02f, 1f, 0.006f, 0.8f, rng);
                break;
            case 3:
                buf = Buf(0.3f);
                Noise(buf, 0f, 0.16f, 0.9f, 0.055f, 0.4f, rng);
                Sine(buf, 0f, 0.12f, 115f * jitter, 0.6f, 0.08f);
                Noise(buf, 0f, 0.02f, 0.85f, 0.012f, 0.85f, rng);
                break;
            case 4:
                buf = Buf(0.32f);
                Sweep(buf, 0f, 0.28f, 1200f * jitter, 320f * jitter, 0.55f, true, 0.12f, 22f);
                Sine(buf, 0f, 0.18f, 620f * jitter, 0.2f, 0.12f);
                Noise(buf, 0f, 0.06f, 0.25f, 0.03f, 0.7f, rng);
                break;
            case 8:
                buf = Buf(0.85f);
                Sweep(buf, 0f, 0.6f, 900f * jitter, 110f * jitter, 0.7f, true, 0.25f, 18f);
                Sine(buf, 0f, 0.55f, 68f * jitter, 0.55f, 0.38f);
                Noise(buf, 0f, 0.4f, 0.5f, 0.2f, 0.3f, rng);
                break;
            case 9:
                buf = Buf(0.45f);
                Sweep(buf, 0f, 0.22f, 2400f * jitter, 380f * jitter, 0.5f, true, 0.08f, 34f);
                Sine(buf, 0f, 0.18f, 150f * jitter, 0.3f, 0.12f);
                Noise(buf, 0f, 0.03f, 0.9f, 0.01f, 0.85f, rng);
                break;
            case 10:
                buf = Buf(0.14f);
                Noise(buf, 0f, 0.08f, 0.75f, 0.03f, 0.55f, rng);
                Sine(buf, 0f, 0.07f, 165f * jitter, 0.5f, 0.04f);
                Noise(buf, 0f, 0.014f, 1f, 0.005f, 0.9f, rng);
                break;
            case 11:
                buf = Buf(0.6f);
                Noise(buf, 0f, 0.5f, 1f, 0.16f, 0.22f, rng);
                Sine(buf, 0f, 0.36f, 80f * jitter, 0.85f, 0.2f);
                Noise(buf, 0f, 0.025f, 1f, 0.008f, 0.8f, rng);
                break;
            default:
                buf = Buf(0.75f);
                Sweep(buf, 0f, 0.5f, 130f * jitter, 48f * jitter, 0.9f, false, 0.32f, 0f);
                Noise(buf, 0f, 0.5f, 0.7f, 0.28f, 0.16f, rng);
                Sine(buf, 0f, 0.6f, 44f * jitter, 0.6f, 0.4f);
                break;
        }
        return Finish(buf);
    }

    public static short[] MonsterHit(int seed)
    {
        var rng = new Random(seed + 11);
        var buf = Buf(0.16f);
        Sine(buf, 0f, 0.10f, 200f, 0.5f, 0.05f);
        Noise(buf, 0f, 0.10f, 0.5f, 0.05f, 0.5f, rng);
        return Finish(buf);
    }

    public static short[] MonsterDeath(int seed)
    {
        var rng = new Random(seed + 23);
        var buf = Buf(0.6f);
        Sweep(buf, 0f, 0.5f, 300f, 80f, 0.6f, true, 0.3f, 14f);
        Noise(buf, 0f, 0.4f, 0.45f, 0.28f, 0.3f, rng);
        return Finish(buf);
    }

    public static short[] MonsterAttack(int seed)
    {
        var rng = new Random(seed + 31);
        var buf = Buf(0.28f);
        Sweep(buf, 0f, 0.24f, 700f, 420f, 0.5f, true, 0.16f, 30f);
        Noise(buf, 0f, 0.08f, 0.2f, 0.04f, 0.5f, rng);
        return Finish(buf);
    }

    public static short[] PlayerHurt()
    {
        var rng = new Random(101);
        var buf = Buf(0.35f);
        Sweep(buf, 0f, 0.3f, 260f, 150f, 0.6f, false, 0.2f, 6f);
        Noise(buf, 0f, 0.15f, 0.25f, 0.08f, 0.4f, rng);
        return Finish(buf);
    }

    public static short[] Explosion()
    {
        var rng = new Random(202);
        var buf = Buf(0.85f);
        Noise(buf, 0f, 0.60f, 1f, 0.3f, 0.14f, rng);
        Sine(buf, 0f, 0.70f, 50f, 1f, 0.35f);
        Noise(buf, 0f, 0.02f, 1f, 0.008f, 0.8f, rng);
        // Reduced gain keeps the loud, full-length layers from being driven as hard into tanh
        // saturation.
        return Finish(buf, gain: 0.8f);
    }

    public static short[] PickupHealth()
    {
        var buf = Buf(0.3f);
        Sine(buf, 0f, 0.12f, 660f, 0.4f, 0.12f);
        // The second tone starts at 0.09 s, while the first is still sounding, giving a rising
        // two-note chime.
        Sine(buf, 0.09f, 0.18f, 990f, 0.4f, 0.14f);
        return Finish(buf);
    }

    public static short[] PickupAmmo()
    {
        var rng = new Random(303);
        var buf = Buf(0.18f);
        Noise(buf, 0f, 0.03f, 0.5f, 0.01f, 0.7f, rng);
        Sine(buf, 0.04f, 0.10f, 1200f, 0.35f, 0.05f);
        Noise(buf, 0.07f, 0.03f, 0.4f, 0.01f, 0.7f, rng);
        return Finish(buf);
    }

    public static short[] Powerup()
    {
        var buf = Buf(1.0f);
        float[] freqs = { 523f, 659f, 784f, 1046f, 1318f, 1568f };
        // Six tones start 75 ms apart and overlap into a rising arpeggio over an upward sweep.
        for (int i = 0; i < freqs.Length; i++)
            Sine(buf, i*0.075f, 0.55f, freqs[i], 0.30f, 0.40f);
        Sweep(buf, 0f, 0.95f, 200f, 1000f, 0.14f, false, 0.70f, 0f);
        Sine(buf, 0.45f, 0.50f, 2093f, 0.12f, 0.30f);
        return Finish(buf);
    }

    public static short[] KeyPickup()
    {
        var buf = Buf(0.55f);
        float[] freqs = { 523f, 659f, 784f, 1046f };
        for (int i = 0; i < freqs.Length; i++)
            Sine(buf, i*0.09f, 0.20f, freqs[i], 0.35f, 0.12f);
        return Finish(buf);
    }

    public static short[] DoorOpen()
    {
        var rng = new Random(404);
        var buf = Buf(1.0f);
        Noise(buf, 0f, 0.90f, 0.5f, 0.6f, 0.12f, rng);
        Sine(buf, 0f, 0.9f, 70f, 0.4f, 0.6f);
        return Finish(buf, gain: 0.7f);
    }

    public static short[] ExitDescend()
    {
        var buf = Buf(0.85f);
        Sweep(buf, 0f, 0.80f, 200f, 800f, 0.5f, false, 0.6f, 0f);
        Sine(buf, 0f, 0.8f, 400f, 0.15f, 0.5f);
        return Finish(buf);
    }

    public static short[] Footstep(int seed)
    {
        var rng = new Random(seed + 55);
        var buf = Buf(0.09f);
        Noise(buf, 0f, 0.07f, 0.3f, 0.03f, 0.3f, rng);
        return Finish(buf, gain: 0.6f);
    }

    // ------- internals -------

    static float[] Buf(float dur) => new float[Math.Max(1, (int)(dur * SampleRate))];

    /// <summary>
    /// s0 is where the tone starts. The end is capped at the buffer length, and writes before index
    /// 0 are skipped. Amplitude decays as exp(-t/tau); for example, tau 0.045 leaves about 37% at
    /// 45 ms.
    /// </summary>
    static void Sine(float[] b, float start, float dur, float freq, float amp, float tau)
    {
        int s0 = (int)(start * SampleRate);
        int e = Math.Min(b.Length, s0 + (int)(dur * SampleRate));
        double ph = 0, inc = 2 * Math.PI * freq / SampleRate;
        for (int i = Math.Max(0, s0); i < e; i++)
        {
            float t = (i - s0) / (float)SampleRate;
            b[i] += (float)Math.Sin(ph) * amp * MathF.Exp(-t / tau);
            ph += inc;
        }
    }

    /// <summary>
    /// The pitch glides exponentially from f0 to f1. For 1200 to 320 Hz, the midpoint is sqrt(1200
    /// × 320), about 620 Hz. Phase is accumulated each sample because the frequency changes, and
    /// vibrato adds ±5%.
    /// </summary>
    static void Sweep(float[] b, float start, float dur, float f0, float f1, float amp, bool square, float tau, float vibratoHz)
    {
        int s0 = (int)(start * SampleRate);
        int e = Math.Min(b.Length, s0 + (int)(dur * SampleRate));
        double ph = 0;
        for (int i = Math.Max(0, s0); i < e; i++)
        {
            float t = (i - s0) / (float)SampleRate;
            float u = t / dur;
            float f = f0 * MathF.Pow(f1 / f0, u);
            if (vibratoHz > 0) f *= 1 + 0.05f * MathF.Sin(MathF.Tau * vibratoHz * t);
            ph += 2 * Math.PI * f / SampleRate;
            float s = square ? (Math.Sin(ph)>=0?1f:-1f) : (float)Math.Sin(ph);
            // With tau of 0 or less, the envelope stays at 1 for the first half and then falls
            // linearly to 0 at the end.
            float env = tau > 0 ? MathF.Exp(-t / tau) : MathF.Min(1f, (dur - t)/dur*2f);
            b[i] += s * amp * env;
        }
    }

    /// <summary>
    /// One-pole low-pass over white noise. An lpCoeff of 1 passes raw noise, and smaller values
    /// give a darker sound. Filter state starts at 0 for each call, while rng keeps advancing
    /// across calls.
    /// </summary>
    static void Noise(float[] b, float start, float dur, float amp, float tau, float lpCoeff, Random rng)
    {
        int s0 = (int)(start * SampleRate);
        int e = Math.Min(b.Length, s0 + (int)(dur * SampleRate));
        float lp = 0;
        for (int i = Math.Max(0, s0); i < e; i++)
        {
            float t = (i - s0) / (float)SampleRate;
            float x = (float)(rng.NextDouble() * 2 - 1);
            lp += lpCoeff * (x - lp);
            b[i] += lp * amp * MathF.Exp(-t / tau);
        }
    }

    static short[] Finish(float[] b, float gain = 0.9f)
    {
        // fade edges to prevent clicks
        int f = Math.Min(64, b.Length / 8);
        // Both ends are multiplied by a ramp from 0 over min(64, length/8) samples. A 100-sample
        // buffer fades over 12 samples, and buffers under 8 samples get no fade.
        for (int i = 0; i < f; i++) { float k = (float)i/f; b[i]*=k; b[b.Length-1-i]*=k; }
        var o = new short[b.Length];
        // Tanh limits the output to below 32000 in magnitude however many layers add up.
        for (int i = 0; i < b.Length; i++) o[i] = (short)(MathF.Tanh(b[i] * gain) * 32000f);
        return o;
    }
}
