/*
 * Which transport a meter link uses; Wifi is the zero default.
 */
namespace BrineZo.Meters;

public enum LinkKind
{
    Wifi = 0,
    Usb = 1,
}
