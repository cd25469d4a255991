namespace TelreLia.Core.Media.TestPatterns;

/// <summary>
/// Draws test-pattern frames in BGRA and stamps each with a <see cref="VideoFrameIdentity"/>
/// (generator id, frame number from 1, capture time), so every frame can be traced downstream.
/// Not thread-safe; callers serialize <see cref="NextBgra"/>.
/// </summary>
public sealed class VideoTestPatternGenerator
{
    private readonly string _generatorId;
    private readonly VideoTestPatternKind _kind;
    /// <summary>Static part of the picture, drawn once and copied into every frame.</summary>
    private readonly byte[] _background;
    private uint _frame;

    /// <param name="generatorId">Name stamped into every frame.</param>
    /// <param name="width">Frame width; at least the stamp's 86 pixels.</param>
    /// <param name="height">Frame height; at least the stamp's 2 pixels.</param>
    /// <param name="kind">Picture to draw.</param>
    public VideoTestPatternGenerator(string generatorId, int width, int height, VideoTestPatternKind kind)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, VideoFrameIdentity.StampWidth);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, VideoFrameIdentity.StampHeight);
        _generatorId = generatorId ?? "";
        Width = width;
        Height = height;
        _kind = kind;
        _background = new byte[width * height * 4];
        switch (kind)
        {
            case VideoTestPatternKind.ColorBars:
                DrawColorBars();
                break;
            case VideoTestPatternKind.FrameCounter:
                Fill(0, 0, width, height, 0x20, 0x20, 0x20);
                break;
            default:
                DrawSmpteBars();
                break;
        }
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>Next frame, a new <c>Width*Height*4</c> array, stamped with <paramref name="utcNow"/>.</summary>
    public byte[] NextBgra(DateTime utcNow)
    {
        var frame = ++_frame;
        var bgra = (byte[])_background.Clone();
        if (_kind == VideoTestPatternKind.FrameCounter)
            DrawCounter(bgra, frame);
        VideoFrameIdentity.Stamp(bgra, Width, Height, _generatorId, frame, utcNow.Ticks);
        return bgra;
    }

    /// <summary>75% bars over the top two thirds, reverse castellations, then -I, white, +Q and a pluge.</summary>
    private void DrawSmpteBars()
    {
        var top = Height * 2 / 3;
        var mid = Height * 3 / 4;
        (byte R, byte G, byte B)[] bars =
        [
            (191, 191, 191), (191, 191, 0), (0, 191, 191), (0, 191, 0),
            (191, 0, 191), (191, 0, 0), (0, 0, 191),
        ];
        (byte R, byte G, byte B)[] castellations =
        [
            (0, 0, 191), (19, 19, 19), (191, 0, 191), (19, 19, 19),
            (0, 191, 191), (19, 19, 19), (191, 191, 191),
        ];
        for (var i = 0; i < 7; i++)
        {
            var x0 = Width * i / 7;
            var x1 = Width * (i + 1) / 7;
            Fill(x0, 0, x1, top, bars[i].R, bars[i].G, bars[i].B);
            Fill(x0, top, x1, mid, castellations[i].R, castellations[i].G, castellations[i].B);
        }

        // Bottom row in units of a seventh of the width: four blocks of 5/4, three pluge steps of
        // 1/3 (below, at and above black), then black.
        (double Units, byte R, byte G, byte B)[] bottom =
        [
            (1.25, 0, 33, 76), (1.25, 255, 255, 255), (1.25, 50, 0, 106), (1.25, 19, 19, 19),
            (1.0 / 3, 9, 9, 9), (1.0 / 3, 19, 19, 19), (1.0 / 3, 29, 29, 29), (1, 19, 19, 19),
        ];
        double at = 0;
        foreach (var (units, r, g, b) in bottom)
        {
            var x0 = (int)Math.Round(Width * at / 7);
            at += units;
            var x1 = (int)Math.Round(Width * at / 7);
            Fill(x0, mid, x1, Height, r, g, b);
        }
    }

    /// <summary>Eight full-height 100% bars: white, yellow, cyan, green, magenta, red, blue, black.</summary>
    private void DrawColorBars()
    {
        (byte R, byte G, byte B)[] bars =
        [
            (255, 255, 255), (255, 255, 0), (0, 255, 255), (0, 255, 0),
            (255, 0, 255), (255, 0, 0), (0, 0, 255), (0, 0, 0),
        ];
        for (var i = 0; i < bars.Length; i++)
            Fill(Width * i / bars.Length, 0, Width * (i + 1) / bars.Length, Height, bars[i].R, bars[i].G, bars[i].B);
    }

    /// <summary>
    /// 3×5 digit glyphs, one row per entry, bit 2 leftmost.
    /// </summary>
    private static readonly byte[][] Digits =
    [
        [7, 5, 5, 5, 7], [2, 6, 2, 2, 7], [7, 1, 7, 4, 7], [7, 1, 7, 1, 7], [5, 5, 7, 1, 1],
        [7, 4, 7, 1, 7], [7, 4, 7, 5, 7], [7, 1, 1, 1, 1], [7, 5, 7, 5, 7], [7, 5, 7, 1, 7],
    ];

    /// <summary>A bar that steps across the width each frame, then the frame number centred.</summary>
    private void DrawCounter(byte[] bgra, uint frame)
    {
        var barWidth = Math.Max(2, Width / 64);
        var barX = (int)(frame * (ulong)barWidth % (ulong)Width);
        Fill(bgra, barX, 0, Math.Min(Width, barX + barWidth), Height, 0, 160, 255);

        var text = frame.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Each glyph is 3 cells wide plus 1 of spacing; the text fills at most 80% of the width
        // and a third of the height.
        var cell = Math.Max(1, Math.Min(Height / 3 / 5, Width * 4 / 5 / (text.Length * 4)));
        var x0 = (Width - (text.Length * 4 - 1) * cell) / 2;
        var y0 = (Height - 5 * cell) / 2;
        for (var c = 0; c < text.Length; c++)
        {
            var glyph = Digits[text[c] - '0'];
            for (var gy = 0; gy < 5; gy++)
                for (var gx = 0; gx < 3; gx++)
                {
                    if ((glyph[gy] & (4 >> gx)) == 0)
                        continue;
                    var px = x0 + (c * 4 + gx) * cell;
                    var py = y0 + gy * cell;
                    Fill(bgra, px, py, px + cell, py + cell, 255, 255, 255);
                }
        }
    }

    private void Fill(int x0, int y0, int x1, int y1, byte r, byte g, byte b) =>
        Fill(_background, x0, y0, x1, y1, r, g, b);

    /// <summary>Fills the opaque rectangle [x0,x1)×[y0,y1), clipped to the frame.</summary>
    private void Fill(byte[] bgra, int x0, int y0, int x1, int y1, byte r, byte g, byte b)
    {
        x0 = Math.Clamp(x0, 0, Width);
        x1 = Math.Clamp(x1, 0, Width);
        y0 = Math.Clamp(y0, 0, Height);
        y1 = Math.Clamp(y1, 0, Height);
        for (var y = y0; y < y1; y++)
        {
            var p = (y * Width + x0) * 4;
            for (var x = x0; x < x1; x++, p += 4)
            {
                bgra[p] = b;
                bgra[p + 1] = g;
                bgra[p + 2] = r;
                bgra[p + 3] = 255;
            }
        }
    }
}
