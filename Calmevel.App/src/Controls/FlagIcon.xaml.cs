/*
 * Displays a flag image for a two-letter country code, or a globe glyph when the code has no
 * bundled flag. Every change to Code runs Update, which picks between the two looks. Known codes
 * are read once from the SVG file names in Assets/Flags.
 */
namespace Calmevel.App.Controls;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

public sealed partial class FlagIcon : UserControl
{
    public static readonly DependencyProperty CodeProperty =
        DependencyProperty.Register(nameof(Code), typeof(string), typeof(FlagIcon),
            new PropertyMetadata(null, (d, _) => ((FlagIcon)d).Update()));

    // Bundled flag codes (lowercase); anything not here falls back to the globe glyph.
    private static readonly HashSet<string> KnownCodes = LoadKnown();

    public string Code
    {
        get => (string)GetValue(CodeProperty);
        set => SetValue(CodeProperty, value);
    }

    public FlagIcon() => InitializeComponent();

    private void Update()
    {
        var c = Code?.ToLowerInvariant();
        // Lowercasing first lets "DE" match "de". Input longer than two letters or with
        // non-letters shows the globe.
        if (c is { Length: 2 } && c.All(char.IsAsciiLetterLower) && KnownCodes.Contains(c))
        {
            // Intrinsic wxh 28x21 (4:3) → 4x rasterize for crispness.
            FlagImage.Source = new SvgImageSource(new Uri($"ms-appx:///Assets/Flags/{c}.svg"))
            {
                RasterizePixelWidth = 112,
                RasterizePixelHeight = 84,
            };
            FlagImage.Visibility = Rim.Visibility = Visibility.Visible;
            Globe.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Clearing the source means a hidden image no longer holds the previous flag.
            FlagImage.Source = null;
            FlagImage.Visibility = Rim.Visibility = Visibility.Collapsed;
            Globe.Visibility = Visibility.Visible;
        }
    }

    private static HashSet<string> LoadKnown()
    {
        try
        {
            // The set holds file names exactly as stored. If listing the folder fails, the set is
            // empty and every code shows the globe.
            return Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "Assets", "Flags"), "*.svg")
                .Select(f => Path.GetFileNameWithoutExtension(f))
                .ToHashSet();
        }
        catch { return new(); }
    }
}
