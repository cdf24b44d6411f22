/*
 * Four results of looking for a meter at an address; Invalid is the zero default.
 */
namespace BrineZo.Meters;

public enum AddressOutcome
{
    Invalid = 0,
    NoMeter = 1,
    AlreadyAdded = 2,
    Found = 3,
}
