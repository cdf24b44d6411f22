/*
 * Describes the two fixed LED layouts of a status meter and turns a status into a WLED segment
 * array. Star-face segments are shortened so only the lit stars show, while lip segments keep
 * their full span and light only when the accent is on and the status isn't Off. Layouts are found
 * by edition or by LED count.
 */
using System.Text.Json.Nodes;

namespace BrineZo.Core.Wled;

public readonly record struct SegmentRange(int Id, int Start, int Stop);

public sealed record MeterLayout(Edition Edition, int LedCount, IReadOnlyList<SegmentRange> StarFaces, IReadOnlyList<SegmentRange> Lips)
{
    public const int StarsPerFace = 6;

    public static MeterLayout Doorway { get; } = new(
        Edition.Doorway,
        42,
        [ new SegmentRange(0, 0, 6), new SegmentRange(1, 6, 12) ],
        [ new SegmentRange(2, 12, 17), new SegmentRange(3, 17, 22) ]);

    public static MeterLayout Desk { get; } = new(
        Edition.Desk,
        21,
        [ new SegmentRange(0, 0, 6) ],
        [ new SegmentRange(1, 6, 11) ]);

    public static MeterLayout? For(Edition edition) => edition switch
    {
        Edition.Desk => Desk,
        Edition.Doorway => Doorway,
        _ => null,
    };

    /// <summary>
    /// A count of 42 picks Doorway and 21 picks Desk; any other count gives null.
    /// </summary>
    public static MeterLayout? ForLedCount(int ledCount) =>
        ledCount == Doorway.LedCount ? Doorway :
        ledCount == Desk.LedCount ? Desk :
        null;

    /// <summary>How many of a face's <see cref="StarsPerFace"/> stars are lit for a status.</summary>
    public static int Stars(Status status) => status switch
    {
        >= Status.Free and <= Status.DoNotDisturb => (int)status,
        Status.Camera => StarsPerFace,
        _ => 0,
    };

    /// <summary>The WLED <c>seg</c> array painting this status.</summary>
    public JsonArray Segments(Status status, bool accentLight)
    {
        // Free through DoNotDisturb light as many stars as their numeric value, Camera lights all
        // six, and any other status lights none.
        var lit = Stars(status);
        var array = new JsonArray();

        // Each face's stop becomes start plus the lit count, so with three stars lit Doorway's
        // face 1 spans 6 to 9.
        foreach (var (id, start, stop) in StarFaces)
            array.Add(new JsonObject
            {
                ["id"] = id,
                ["start"] = start,
                ["stop"] = start + lit,
                ["on"] = lit > 0,
            });

        foreach (var (id, start, stop) in Lips)
            array.Add(new JsonObject
            {
                ["id"] = id,
                ["start"] = start,
                ["stop"] = stop,
                ["on"] = accentLight && status != Status.Off,
            });

        return array;
    }
}
