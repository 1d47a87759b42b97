using OpenTK.Mathematics;

namespace FPS2.Engine;

/// <summary>
/// Generates the RGB data of the square window icon procedurally (no assets or external
/// programs): a warm orange ring and cross around a warm core, with purple accents.
/// </summary>
public static class IconGen
{
    /// <summary>
    /// Returns size*size*3 bytes of tightly packed RGB, row by row from y = 0, with no alpha
    /// channel. Later steps overwrite earlier ones, so the core dot wins over the cross, the cross
    /// over the ring, and the ring over the background.
    /// </summary>
    public static byte[] Render(int size)
    {
        var data = new byte[size * size * 3];
        // Centering on (size-1)/2 puts the center between the two middle pixels when size is even,
        // which keeps the pattern symmetric.
        float half = (size - 1) * 0.5f;
        float ringRadius = size * 0.34f;
        float ringThickness = size * 0.028f;
        float crossLen = size * 0.30f;
        float crossGap = size * 0.11f;
        float crossThick = size * 0.03f;
        var core = new Vector3(1.0f, 0.45f, 0.12f);   // warm orange
        var accent = new Vector3(0.85f, 0.25f, 1.0f); // purple

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - half, dy = y - half;
                float dist = MathF.Sqrt(dx * dx + dy * dy);
                // These coordinates are normalized so the image edges fall at about ±1, which
                // makes the vignette independent of size.
                float nx = dx / (size * 0.5f), ny = dy / (size * 0.5f);

                // Dark background with a subtle vignette and two purple halos
                float vignette = MathHelper.Clamp(1f - (nx * nx + ny * ny) * 0.7f, 0f, 1f);
                Vector3 c = new Vector3(0.05f, 0.06f, 0.10f) * (0.5f + 0.9f * vignette);
                // Two Gaussian halos sit 0.1*size left and right of center and 0.14*size below it.
                // Each has a sigma of 0.05*size.
                foreach (float side in new[] { -0.1f, 0.1f })
                {
                    float hx = x - (half + side * size);
                    float hy = y - (half + 0.14f * size);
                    float hd = MathF.Sqrt(hx * hx + hy * hy);
                    // Halos add to the color and can push channels above 1. ToByte clamps them.
                    float halo = MathF.Exp(-hd * hd / (2 * MathF.Pow(size * 0.05f, 2)));
                    c += accent * halo * 0.9f;
                }

                // Ring in the core color (by distance from the center)
                float ringD = MathF.Abs(dist - ringRadius);
                if (ringD < ringThickness)
                    c = Vector3.Lerp(c, core, 0.95f);

                // Cross (vertical and horizontal lines with a gap around the core)
                bool hLine = MathF.Abs(dy) < crossThick && MathF.Abs(dx) > crossGap && MathF.Abs(dx) < crossGap + crossLen;
                bool vLine = MathF.Abs(dx) < crossThick && MathF.Abs(dy) > crossGap && MathF.Abs(dy) < crossGap + crossLen;
                if (hLine || vLine)
                    c = Vector3.Lerp(c, core, 0.95f);

                // Central core (warm dot)
                if (dist < size * 0.018f)
                    c = core;

                int i = (y * size + x) * 3;
                data[i + 0] = ToByte(c.X);
                data[i + 1] = ToByte(c.Y);
                data[i + 2] = ToByte(c.Z);
            }
        }
        return data;
    }

    /// <summary>
    /// Truncates rather than rounds, so only an exact 1.0 maps to 255.
    /// </summary>
    static byte ToByte(float v) => (byte)(MathHelper.Clamp(v, 0f, 1f) * 255f);
}
