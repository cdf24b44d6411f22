/*
 * Reports whether automatic start is on and lets callers switch it with SetEnabled.
 */
namespace BrineZo.Core;

public interface IAutoStart
{
    bool IsEnabled { get; }

    void SetEnabled(bool enabled);
}
