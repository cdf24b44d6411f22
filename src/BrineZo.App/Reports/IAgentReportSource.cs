namespace BrineZo.App.Reports;

/// <summary>What a problem report says about the AI coding agents source.</summary>
public interface IAgentReportSource
{
    AgentReport Read();
}
