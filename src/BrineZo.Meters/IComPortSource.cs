/*
 * Supplies a read-only list of candidate port names to look at.
 */
namespace BrineZo.Meters;

public interface IComPortSource
{
    IReadOnlyList<string> CandidatePorts();
}
