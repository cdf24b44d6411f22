/*
 * Why Improv provisioning failed; WifiSetup keeps NoAnswer and InvalidInput as their own outcomes
 * and reports every other reason as CouldNotConnect.
 */
namespace BrineZo.Meters;

public enum ImprovFailure
{
    UnableToConnect = 0,
    NotAuthorized = 1,
    Rejected = 2,
    NoAnswer = 3,
    InvalidInput = 4,
}
