namespace BrineZo.App.Reports;

/// <summary>A source that reports the AI coding agents source as not available.</summary>
public sealed class NoAgentReportSource : IAgentReportSource
{
    /// <summary>
    /// The note passes the Sentence pattern in AgentReportJson, so its wording must stay within
    /// letters, spaces and simple punctuation.
    /// </summary>
    public AgentReport Read() => AgentReport.NotAvailable("The AI coding agents source isn't in this version.");
}
