using System;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using BrineZo.Core;
using BrineZo.Core.Settings;

namespace BrineZo.App.Services;

/// <summary>Resolves a styling token from the application's resources at the point of use, so a widget picks up the current color rather than the one it was created with.</summary>
public static class Tokens
{
    /// <summary>
    /// Throws rather than falling back to a default when the token is missing, including when no
    /// Application exists yet.
    /// </summary>
    public static Color Color(string token) =>
        Application.Current?.TryGetResource($"Bm{token}Color", null, out var v) == true && v is Color c ? c : throw new InvalidOperationException($"Missing color token Bm{token}Color.");

    /// <summary>A new brush on each call, built from the token's current color.</summary>
    public static IBrush Brush(string token) => new SolidColorBrush(Color(token));

    /// <summary>
    /// Same lookup rule as Color: a missing icon resource is an error, not a blank.
    /// </summary>
    public static Geometry Icon(string name) =>
        Application.Current?.TryGetResource($"BmIcon{name}", null, out var v) == true && v is Geometry g ? g : throw new InvalidOperationException($"Missing icon BmIcon{name}.");

    public static Color FromHex(string hex) => Avalonia.Media.Color.Parse(hex);
}
