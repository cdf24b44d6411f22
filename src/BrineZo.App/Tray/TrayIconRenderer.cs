using System.Buffers.Binary;
using System.Runtime.InteropServices;
using BrineZo.Core;

namespace BrineZo.App.Tray;

/// <summary>
/// Draws the tray glyph: the meter's outline with six bars, as many lit as the level's number,
/// all lit in the flash colours' first for the flash, none for off. Written straight into a
/// 32-bit .ico, so it needs no drawing library and looks the same on every system.
/// </summary>
public static partial class TrayIconRenderer
{
    private const int Bars = 6;

    /// <summary>The small-icon size at the system's DPI; 32 where the system can't say.</summary>
    public static int TrayIconSize()
    {
        if (!OperatingSystem.IsWindows()) return 32;
        try { return GetSystemMetricsForDpi(SmCxSmIcon, GetDpiForSystem()); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return 16; }
    }

    /// <summary>An .ico holding one <paramref name="size"/>-pixel image of the look.</summary>
    public static byte[] IcoBytes(TrayLook look, int size)
    {
        var pixels = new uint[size * size];   // 0xAARRGGBB, top row first
        var alpha = look.Muted ? 0x66u : 0xFFu;
        var color = (alpha << 24) | ((uint)look.Color.R << 16) | ((uint)look.Color.G << 8) | look.Color.B;
        var dim = (alpha / 3 << 24) | 0x9AA1AFu;
        var lit = look.Shown switch { Status.Off => 0, Status.Camera => Bars, var s => (int)s };

        // The frame: a one-pixel-per-16 outline inset by an eighth of the size.
        int inset = size / 8, stroke = Math.Max(1, size / 16), left = inset, right = size - inset, top = inset / 2, bottom = size - inset / 2;
        for (var y = top; y < bottom; y++)
            for (var x = left; x < right; x++)
                if (x < left + stroke || x >= right - stroke || y < top + stroke || y >= bottom - stroke)
                    pixels[y * size + x] = look.Shown == Status.Off ? dim : color;

        // Six bars stacked from the bottom inside the frame, each one row-gap apart.
        int innerTop = top + 2 * stroke, innerBottom = bottom - 2 * stroke, pitch = Math.Max(2, (innerBottom - innerTop) / Bars);
        for (var bar = 0; bar < Bars; bar++)
        {
            var y1 = innerBottom - bar * pitch;
            for (var y = Math.Max(innerTop, y1 - pitch + 1); y < y1; y++)
                for (var x = left + 2 * stroke; x < right - 2 * stroke; x++)
                    pixels[y * size + x] = bar < lit ? color : dim;
        }
        return Ico(pixels, size);
    }

    /// <summary>ICONDIR, one ICONDIRENTRY, then a BITMAPINFOHEADER image: BGRA rows bottom up and
    /// an all-clear AND mask (the alpha channel decides).</summary>
    private static byte[] Ico(uint[] pixels, int size)
    {
        var maskRow = (size + 31) / 32 * 4;
        var image = 40 + size * size * 4 + maskRow * size;
        var ico = new byte[6 + 16 + image];
        var span = ico.AsSpan();
        BinaryPrimitives.WriteUInt16LittleEndian(span[2..], 1);          // type: icon
        BinaryPrimitives.WriteUInt16LittleEndian(span[4..], 1);          // one image
        span[6] = span[7] = (byte)(size >= 256 ? 0 : size);               // 0 means 256
        BinaryPrimitives.WriteUInt16LittleEndian(span[10..], 1);         // planes
        BinaryPrimitives.WriteUInt16LittleEndian(span[12..], 32);        // bits per pixel
        BinaryPrimitives.WriteInt32LittleEndian(span[14..], image);
        BinaryPrimitives.WriteInt32LittleEndian(span[18..], 22);         // where the image starts
        var dib = span[22..];
        BinaryPrimitives.WriteInt32LittleEndian(dib, 40);
        BinaryPrimitives.WriteInt32LittleEndian(dib[4..], size);
        BinaryPrimitives.WriteInt32LittleEndian(dib[8..], size * 2);      // colour rows and mask rows
        BinaryPrimitives.WriteUInt16LittleEndian(dib[12..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(dib[14..], 32);
        BinaryPrimitives.WriteInt32LittleEndian(dib[20..], size * size * 4);
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
                BinaryPrimitives.WriteUInt32LittleEndian(dib[(40 + ((size - 1 - y) * size + x) * 4)..], pixels[y * size + x]);
        return ico;
    }

    private const int SmCxSmIcon = 49;

    [LibraryImport("user32.dll")]
    private static partial int GetSystemMetricsForDpi(int index, uint dpi);

    [LibraryImport("user32.dll")]
    private static partial uint GetDpiForSystem();
}
