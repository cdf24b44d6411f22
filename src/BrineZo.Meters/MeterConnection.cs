/*
 * Three connection states for a meter; Connecting is the zero default.
 */
namespace BrineZo.Meters;

public enum MeterConnection
{
    Connecting = 0,
    Connected = 1,
    Offline = 2,
}
