/*
 * Renders a 16-bar level soundtrack as 16-bit mono samples at 44100 Hz. LevelTrack picks tempo,
 * scale, root note, chord progression and drum pattern from the level index, then layers drums,
 * bass, pad, arpeggio and, in bars 8 to 15, random lead notes into one float buffer. Every voice
 * adds into that buffer through Mod, so a note that runs past the end wraps onto the start. Finish
 * then scales to the peak and soft-clips to shorts. One Random drives both the drum noise and the
 * lead choices, so a given seed and level reproduce the same track only while the order of voice
 * calls stays unchanged.
 */
namespace FPS2.Audio;

public static class Music
{
    const int SR = 44100;

    /// <summary>
    /// Each row holds semitone offsets above the root for the seven scale degrees. ScaleMidi
    /// indexes a row by degree modulo its length.
    /// </summary>
    static readonly int[][] Scales =
    {
        new[]{0,2,3,5,7,8,10},
        new[]{0,1,3,5,7,8,10},
        new[]{0,2,3,5,7,9,10},
        new[]{0,2,3,5,7,8,11},
        new[]{0,2,4,5,7,9,11},
    };
    /// <summary>
    /// Root notes as MIDI numbers, fed to Hz (69 maps to 440 Hz, so 33 gives 55 Hz).
    /// </summary>
    static readonly int[] Roots = { 33, 31, 36, 29, 38, 34 };
    /// <summary>
    /// Chord-root scale degrees, one per bar. With 16 bars and 8 entries, each progression plays
    /// twice.
    /// </summary>
    static readonly int[][] Progressions =
    {
        new[]{0,0,5,5,6,6,0,4},
        new[]{0,3,4,0,5,6,0,0},
        new[]{0,6,5,4,0,6,5,0},
        new[]{0,0,3,3,6,6,4,4},
    };

    /// <summary>
    /// The level is clamped to an index of 0 or more, so level 0 and level 1 sound the same. The
    /// tables cycle with different periods; for example, level 7 gives index 6, which selects scale
    /// 1, root 0, progression 2 and drum pattern 2.
    /// </summary>
    public static short[] LevelTrack(int level, int seed)
    {
        int lvIdx = Math.Max(0, level - 1);
        // The multiplications bind tighter than the XOR and wrap on overflow in the default
        // unchecked context. Both seed and level affect every random choice.
        var rng = new Random(seed * 73856093 ^ level * 19349663);
        // Tempo steps by 7 BPM over a six-level cycle, from 122 to 157 BPM.
        int bpm = 122 + (lvIdx % 6) * 7;
        double secPerBeat = 60.0 / bpm;
        int[] scale = Scales[lvIdx % Scales.Length];
        int rootMidi = Roots[lvIdx % Roots.Length];
        int[] prog = Progressions[lvIdx % Progressions.Length];
        int drumId = lvIdx % 4;

        // Converts a position in beats to a sample offset. At 122 BPM, beat 1 is about 21,689
        // samples.
        double Smp(double beat) => beat * secPerBeat * SR;

        const int bars = 16;
        // Sixteen bars of four beats each. At 122 BPM this is about 31.5 s, or roughly 1,388,066
        // samples.
        int totalFrames = (int)Math.Round(bars * 4 * secPerBeat * SR);
        var buf = new float[totalFrames];

        for (int bar = 0; bar < bars; bar++)
        {
            // The second half of the track gets louder pad and arpeggio parts plus the random
            // lead.
            bool high = bar >= 8;
            int deg = prog[bar % prog.Length];
            double barStart = bar * 4;
            for (int b = 0; b < 4; b++)
            {
                double t = barStart + b;
                // The drums are rendered before the random lead notes in each bar, so they draw
                // from rng first.
                Groove(buf, drumId, b, Smp, t, secPerBeat, rng);
            }

            float bassFreq = Hz(ScaleMidi(rootMidi, scale, deg));
            // Eighth-note bass line with alternating accents. On odd bars the last eighth jumps up
            // an octave.
            for (int i = 0; i < 8; i++)
            {
                double t = barStart + i * 0.5;
                float amp = i % 2 == 0 ? 0.34f : 0.24f;
                float f = (i == 7 && bar % 2 == 1) ? bassFreq * 2 : bassFreq;
                Pluck(buf, Smp(t), 0.42, f, amp, Wave.Saw, 0.28f, 0.02f);
            }

            float padAmp = high ? 0.10f : 0.075f;
            // Stacks degrees 0, 2 and 4 above the bar's degree, two octaves up, into a triad that
            // lasts the whole bar.
            foreach (int off in new[]{0,2,4})
            {
                Pad(buf, Smp(barStart), secPerBeat*4, Hz(ScaleMidi(rootMidi+24, scale, deg+off)), padAmp, Wave.Tri, 0.06f, 0.12f);
            }

            float arpAmp = high ? 0.16f : 0.13f;
            // Sixteenth-note arpeggio over degrees 0, 2, 4 and 6. The second group of four in each
            // half-bar sits an octave higher.
            for (int i = 0; i < 16; i++)
            {
                int relDeg = new[]{0,2,4,6}[i%4];
                int oct = 24 + (i%8 >= 4 ? 12 : 0);
                float f = Hz(ScaleMidi(rootMidi + oct, scale, deg + relDeg));
                Pluck(buf, Smp(barStart + i*0.25), 0.16, f, arpAmp, Wave.Square, 0.09f, 0.004f);
            }

            if (high)
            {
                for (int h = 0; h < 4; h++)
                {
                    // Each beat in a high bar has a 62% chance of a lead note at degree deg+5
                    // through deg+11, an octave above the root.
                    if (rng.NextDouble() < 0.62)
                    {
                        int hdeg = deg + 7 + rng.Next(-2, 5);
                        float hf = Hz(ScaleMidi(rootMidi + 12, scale, hdeg));
                        double hdur = (rng.NextDouble() < 0.35 ? 1.0 : 0.5) * secPerBeat;
                        Lead(buf, Smp(barStart + h), hdur, hf, 0.17f, Wave.Saw, 5.5f);
                    }
                }
            }
        }

        return Finish(buf);
    }

    /// <summary>
    /// Adds one beat of drums at beat position t. Patterns 0 and 2 kick on every beat, and pattern
    /// 2 adds an off-beat kick at +0.75 on beats 0 and 2. Patterns 0 to 2 put snares on beats 1 and
    /// 3, while the default pattern has a single snare on beat 2. Hats fall on eighths, or on
    /// sixteenths for pattern 2.
    /// </summary>
    static void Groove(float[] b, int drumId, int beat, Func<double,double> smp, double t, double secPerBeat, Random rng)
    {
        switch (drumId)
        {
            case 0:
                Kick(b, smp(t));
                if (beat == 1 || beat == 3) Snare(b, smp(t), rng);
                for (int h = 0; h < 2; h++) Hat(b, smp(t+h*0.5), h==0?0.5f:0.35f, rng);
                break;
            case 1:
                if (beat == 0 || beat == 2) Kick(b, smp(t));
                if (beat == 1) Kick(b, smp(t+0.5));
                if (beat == 1 || beat == 3) Snare(b, smp(t), rng);
                for (int h = 0; h < 2; h++) Hat(b, smp(t+h*0.5), 0.4f, rng);
                break;
            case 2:
                Kick(b, smp(t));
                if (beat == 0 || beat == 2) Kick(b, smp(t+0.75));
                if (beat == 1 || beat == 3) Snare(b, smp(t), rng);
                for (int h = 0; h < 4; h++) Hat(b, smp(t+h*0.25), h%2==0?0.42f:0.26f, rng);
                break;
            default:
                if (beat == 0 || beat == 2) Kick(b, smp(t));
                if (beat == 2) Snare(b, smp(t), rng);
                for (int h = 0; h < 2; h++) Hat(b, smp(t+h*0.5), 0.4f, rng);
                break;
        }
    }

    /// <summary>
    /// Two oscillators detuned by a factor of 1.004 are averaged for a thicker tone. The envelope
    /// decays with time constant tau, and a linear ramp scales it over the first attack seconds to
    /// avoid a click.
    /// </summary>
    static void Pluck(float[] b, double start, double durSec, float freq, float amp, Wave w, float tau, float attack)
    {
        int len = b.Length;
        int startF = (int)start;
        int n = (int)(durSec * SR);
        double incA = 2*Math.PI*freq/SR;
        double incB = 2*Math.PI*freq*1.004/SR;
        double ph1=0, ph2=0;
        for (int i=0;i<n;i++)
        {
            float t = i/(float)SR;
            float env = MathF.Exp(-t/tau); if (t<attack) env*=(t/attack);
            float s = 0.5f*(Osc(w,ph1)+Osc(w,ph2))*amp*env;
            b[Mod(startF+i,len)] += s;
            ph1+=incA; ph2+=incB;
        }
    }

    /// <summary>
    /// Like Pluck but with the detune factor 1.006 and a sustained envelope: a linear rise over
    /// attack, a flat middle, and a linear fall over the last release seconds, clamped at 0.
    /// </summary>
    static void Pad(float[] b, double start, double durSec, float freq, float amp, Wave w, float attack, float release)
    {
        int len=b.Length; int startF=(int)start; int n=(int)(durSec*SR);
        double incA=2*Math.PI*freq/SR, incB=2*Math.PI*freq*1.006/SR;
        double ph1=0, ph2=0;
        float totalDur=(float)durSec;
        for (int i=0;i<n;i++)
        {
            float t=i/(float)SR;
            float env=1f;
            if (t<attack) env=t/attack;
            else if (t>totalDur-release) env=MathF.Max(0f,(totalDur-t)/release);
            float s=0.5f*(Osc(w,ph1)+Osc(w,ph2))*amp*env;
            b[Mod(startF+i,len)] += s;
            ph1+=incA; ph2+=incB;
        }
    }

    /// <summary>
    /// Phase is accumulated each sample because the vibrato changes the frequency by ±0.6%. The 12
    /// ms attack and 60 ms release are multiplied together. The result is clamped at 0 because envR
    /// turns negative only if t passes the duration.
    /// </summary>
    static void Lead(float[] b, double start, double durSec, float freq, float amp, Wave w, float vibratoHz)
    {
        int len=b.Length; int startF=(int)start; int n=(int)(durSec*SR);
        float totalDur=(float)durSec;
        double ph=0;
        for (int i=0;i<n;i++)
        {
            float t=i/(float)SR;
            float f=freq*(1f+0.006f*MathF.Sin(MathF.Tau*vibratoHz*t));
            ph+=2*Math.PI*f/SR;
            float envA=MathF.Min(1f,t/0.012f);
            float envR=MathF.Min(1f,(totalDur-t)/0.060f);
            float env=envA*envR;
            float s=Osc(w,ph)*amp*MathF.Max(0f,env);
            b[Mod(startF+i,len)] += s;
        }
    }

    /// <summary>
    /// Sine kick whose pitch drops from 166 Hz toward 46 Hz while its amplitude decays over about
    /// 0.18 s.
    /// </summary>
    static void Kick(float[] b, double start)
    {
        int len=b.Length; int s0=(int)start; int n=(int)(0.18*SR);
        double ph=0;
        for (int i=0;i<n;i++)
        {
            float t=i/(float)SR;
            float f=120f*MathF.Exp(-t*34f)+46f;
            ph+=2*Math.PI*f/SR;
            float env=MathF.Exp(-t/0.075f);
            float s=(float)Math.Sin(ph)*0.95f*env;
            b[Mod(s0+i,len)] += s;
        }
    }

    /// <summary>
    /// Mixes a 190 Hz sine body with one-pole low-passed noise. Each sample consumes one rng value,
    /// so the snare advances the shared generator.
    /// </summary>
    static void Snare(float[] b, double start, Random rng)
    {
        int len=b.Length; int s0=(int)start; int n=(int)(0.14*SR);
        double ph=0; float lp=0;
        for (int i=0;i<n;i++)
        {
            float t=i/(float)SR;
            float env=MathF.Exp(-t/0.060f);
            float x=(float)(rng.NextDouble()*2-1);
            lp+=0.70f*(x-lp);
            ph+=2*Math.PI*190f/SR;
            float body=(float)Math.Sin(ph)*0.35f;
            float wire=lp*0.85f;
            float s=(body+wire)*0.5f*env;
            b[Mod(s0+i,len)] += s;
        }
    }

    /// <summary>
    /// The difference of consecutive noise samples acts as a simple high-pass filter, giving a
    /// short, bright tick.
    /// </summary>
    static void Hat(float[] b, double start, float amp, Random rng)
    {
        int len=b.Length; int s0=(int)start; int n=(int)(0.05*SR);
        float prev=0;
        for (int i=0;i<n;i++)
        {
            float t=i/(float)SR;
            float env=MathF.Exp(-t/0.020f);
            float x=(float)(rng.NextDouble()*2-1);
            float hp=x-prev; prev=x;
            float s=hp*0.3f*amp*env;
            b[Mod(s0+i,len)] += s;
        }
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so negative results are shifted up. For example,
    /// Mod(-3, 7) returns 4.
    /// </summary>
    static int Mod(int i,int n){ i%=n; return i<0?i+n:i; }

    enum Wave { Sine, Square, Saw, Tri }

    /// <summary>
    /// Phase is in radians. Square follows the sign of the sine, and saw and triangle wrap the
    /// phase to a 0-to-1 cycle position first. The triangle rises from -1 to 1 over the first
    /// half-cycle and falls back over the second.
    /// </summary>
    static float Osc(Wave w, double phase)
    {
        switch (w)
        {
            case Wave.Sine: return MathF.Sin((float)phase);
            case Wave.Square: return Math.Sin(phase)>=0?1f:-1f;
            case Wave.Saw:
            {
                double x=phase/(2*Math.PI); x-=Math.Floor(x);
                return (float)(2*x-1);
            }
            default:
            {
                double x=phase/(2*Math.PI); x-=Math.Floor(x);
                return (float)(x < 0.5 ? 4*x-1 : 3-4*x);
            }
        }
    }

    static float Hz(int midi) => 440f*MathF.Pow(2f,(midi-69)/12f);

    /// <summary>
    /// Degrees outside 0 to 6 move by whole octaves. For example, degree 9 gives root + 12 +
    /// scale[2], and degree -1 gives root - 12 + scale[6], because Floor rounds toward negative
    /// infinity.
    /// </summary>
    static int ScaleMidi(int rootMidi,int[] scale,int degree)
    {
        int len=scale.Length;
        int octave=(int)Math.Floor((double)degree/len);
        int idx=Mod(degree,len);
        return rootMidi+octave*12+scale[idx];
    }

    static short[] Finish(float[] raw)
    {
        // Starting above zero keeps the gain finite when the buffer is silent.
        float peak=0.0001f;
        for (int i=0;i<raw.Length;i++) peak=MathF.Max(peak,MathF.Abs(raw[i]));
        // The peak is scaled to 0.82 and then by 1.1, so it reaches tanh(0.902) × 30000, about
        // 21,500. No sample can exceed a magnitude of 30000.
        float g=0.82f/peak;
        var outBuf=new short[raw.Length];
        for (int i=0;i<raw.Length;i++)
            outBuf[i]=(short)(MathF.Tanh(raw[i]*g*1.1f)*30000f);
        return outBuf;
    }
}
