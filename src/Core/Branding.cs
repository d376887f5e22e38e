using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelbeVio.Core;

/// <summary>A program logója.</summary>
public static class Branding
{
    public static ImageSource Logo { get; } = Load();

    /// <summary>
    /// Loaded once on first use. Freezing makes the bitmap read-only and usable from any thread.
    /// </summary>
    private static ImageSource Load()
    {
        // A logó képéből csak a jelzés részét vágjuk ki.
        var src = new CroppedBitmap(new BitmapImage(
            new Uri("pack://application:,,,/Assets/garsaro-logo.jpg")), new Int32Rect(430, 430, 1910, 700));
        src.Freeze();
        return src;
    }
}
