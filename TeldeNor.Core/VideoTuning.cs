namespace TeldeNor.Core;

// Picture settings the host encodes with: a level from 0 to 100 and a
// lossless switch.
public readonly record struct VideoTuning(int Level, bool Lossless)
{
    /// <summary>
    /// At level 65 this gives a 2005-pixel long edge, JPEG quality 77, 15 frames per second and the
    /// Balanced preset.
    /// </summary>
    public static VideoTuning Default { get; } = new(65, false);

    // Longest edge of the encoded frame in pixels.
    public int LongEdge => Lossless ? 2560 : 900 + Level * 17;

    // Level 0..100 maps to JPEG quality 45..95.
    public int JpegQuality => 45 + Level / 2;

    // Frames per second: from 20 down to 12 as the level rises, 4 when lossless.
    public int TargetFramesPerSecond => Lossless ? 4 : 20 - Level * 8 / 100;

    // The nearest of the three older quality presets.
    public Quality Legacy =>
        Lossless ? Quality.Sharp : Level >= 45 ? Quality.Balanced : Quality.Fast;

    /// <summary>
    /// Any mode not listed, including values outside the enum, gets the last label.
    /// </summary>
    public static string Label(PictureMode mode) => mode switch
    {
        PictureMode.Stretch => "Растянуть",
        PictureMode.Fill    => "Заполнить",
        PictureMode.Pixels  => "1:1",
        _                   => "Вписать",
    };
}
