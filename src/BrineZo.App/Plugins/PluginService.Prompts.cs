using BrineZo.Core;
using BrineZo.Core.Plugins;
using BrineZo.Core.Settings;
using Microsoft.Extensions.Logging;

namespace BrineZo.App.Plugins;

/// <summary>
/// The prompt loop: one question at a time, oldest request first, until none is waiting. Allow
/// saves a token's hash and the approved entry, and the requester's next poll collects the token;
/// Deny, closing the prompt or its cancellation refuses, and puts the id (and the program, when it
/// isn't a shared script host) under the deny cool-down.
/// </summary>
public sealed partial class PluginService
{
    async Task PromptLoopAsync()
    {
        while (true)
        {
            Request? request;
            PluginsSection plugins;
            LevelLabels labels;
            lock (_lock)
            {
                request = _requests.Values.Where(r => r.State == RegistrationState.Pending && !r.Approving).MinBy(r => r.At);
                // Cleared under the same lock Register sets it under, so a request queued now
                // starts a new loop.
                if (request is null) { _promptRunning = false; return; }
                plugins = _settings.Plugins;
                labels = _settings.Labels.ToLabels();
            }

            var entry = request.Entry;
            var path = request.Program?.Path;
            var prompt = new PluginPrompt(entry.Id, entry.Name, path, Publisher(request.Program),
                plugins.Approved.FirstOrDefault(p => p.Id == entry.Id)?.Name,
                FirstParty.IsExpected(entry.Id, path!) == false,
                !PluginCategories.IsOn(plugins, PluginCategories.Of(entry.Id)),
                labels, entry.Signals, entry.Wants);
            bool allowed;
            try { allowed = await _approver.AskAsync(prompt, request.Cancel.Token); }
            catch (Exception ex)
            {
                if (ex is not OperationCanceledException) _log.LogError(ex, "Asking about plugin {Plugin} failed", entry.Id);
                allowed = false;
            }

            lock (_lock)
            {
                // Withdrawn, expired or refused by the API turning off while the prompt was open.
                if (request.State != RegistrationState.Pending) continue;
                if (allowed) request.Approving = true;
                else
                {
                    var now = _time.GetTimestamp();
                    request.Finish(RegistrationState.Denied, now);
                    _cooldown[entry.Id] = now;
                    var exe = request.Program is null ? UnknownProgram : IsScriptHost(request.Program) ? null : request.Program.Path;
                    if (exe is not null) _programCooldown[exe] = now;
                }
            }
            if (allowed) await ApproveAsync(request);
            _log.LogInformation("Plugin {Plugin}: {Answer}", entry.Id, allowed ? "allowed" : "denied");
        }
    }

    async Task ApproveAsync(Request request)
    {
        var token = PluginTokens.NewToken();
        try
        {
            if (BeforeApprovalSaved is { } before) await before();
            Tokens.Add(request.Entry.Id, token);
            var approved = request.Entry with { ApprovedAt = _time.GetUtcNow() };
            // The same id approved again replaces the entry (and, above, its token).
            await _controller.UpdateSettingsAsync(s => s with
            {
                Plugins = s.Plugins with { Approved = [.. s.Plugins.Approved.Where(p => p.Id != approved.Id), approved] },
            });
            lock (_lock)
            {
                request.Token = token;
                request.Finish(RegistrationState.Approved, _time.GetTimestamp());
                request.Approving = false;
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Saving the approval of plugin {Plugin} failed", request.Entry.Id);
            lock (_lock)
            {
                request.Approving = false;
                request.Finish(RegistrationState.Denied, _time.GetTimestamp());
            }
        }
    }
}
