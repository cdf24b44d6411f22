/*
 * What WifiSetup.ProvisionAsync reports: PortBusy when the port won't open, Connected when
 * provisioning succeeds.
 */
namespace BrineZo.Meters;

public enum WifiSetupOutcome
{
    Connected = 0,
    CouldNotConnect = 1,
    NoAnswer = 2,
    InvalidInput = 3,
    PortBusy = 4,
}
