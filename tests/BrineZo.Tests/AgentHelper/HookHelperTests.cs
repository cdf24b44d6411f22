using System.Text;
using BrineZo.Core.Agents;
using BrineZo.Tests.Core;
using Microsoft.Extensions.Time.Testing;
using Helper = BrineZo.AgentHelper.Program;

namespace BrineZo.Tests.AgentHelper;

/// <summary>bm-agent as a hook runs it: the hook's JSON on stdin moves the session the App reads.</summary>
public sealed class HookHelperTests : IDisposable
{
    private readonly TempFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void A_prompt_then_a_permission_request_read_as_working_then_waiting()
    {
        var folder = _dir.File("agents");
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        AgentState Hook(string hookEvent)
        {
            var json = $$"""{"session_id":"s1","hook_event_name":"{{hookEvent}}"}""";
            Assert.Equal(0, Helper.Run(["hook", "claude", AgentProtocol.Marker], new MemoryStream(Encoding.UTF8.GetBytes(json)), folder, time));
            return Assert.Single(AgentFolder.Read(folder, time.GetUtcNow(), tidy: false).Sessions).State;
        }

        Assert.Equal(AgentState.Working, Hook("UserPromptSubmit"));
        Assert.Equal(AgentState.Waiting, Hook("PermissionRequest"));
    }
}
