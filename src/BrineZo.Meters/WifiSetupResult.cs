using System.Runtime.CompilerServices;









namespace BrineZo.Meters;






/// <summary>
/// Equality compares both fields, so results with the same outcome and address are equal.
/// </summary>
public sealed record WifiSetupResult
{
    private readonly WifiSetupOutcome outcome;
    private readonly string? address;
    /// <summary>
    /// Address stays null when it is unknown.
    /// </summary>
    public WifiSetupResult(WifiSetupOutcome Outcome, string? Address = null)
    {
        this.outcome = Outcome;
        this.address = Address;
    }

    public WifiSetupOutcome Outcome
    {
        get
        {
            return this.outcome;
        }
        // An init accessor may assign the readonly field, so with-expressions can change it.
        init => this.outcome = value;
    }

    public string? Address
    {
        get
        {
            return this.address;
        }
        init => this.address = value;
    }

    public void Deconstruct(out WifiSetupOutcome Outcome, out string? Address)
    {
        Outcome = this.Outcome;
        Address = this.Address;
    }
}
