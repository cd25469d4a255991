namespace TelreLia.Core.Media.TestPatterns;

/// <summary>Picture drawn by <see cref="VideoTestPatternGenerator"/>.</summary>
public enum VideoTestPatternKind
{
    /// <summary>SMPTE bars: 75% colour bars, reverse castellations and a pluge row.</summary>
    SmpteBars,

    /// <summary>Eight full-height 100% bars, white to black.</summary>
    ColorBars,

    /// <summary>The frame number in large digits over a moving bar, for checking motion and drops.</summary>
    FrameCounter,
}
