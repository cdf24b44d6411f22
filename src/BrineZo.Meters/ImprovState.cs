/*
 * Improv states stored as one byte and numbered from 1, so the zero default is not a named state.
 */
namespace BrineZo.Meters;

public enum ImprovState : byte
{
    AuthorizationRequired = 1,
    Authorized = 2,
    Provisioning = 3,
    Provisioned = 4,
}
