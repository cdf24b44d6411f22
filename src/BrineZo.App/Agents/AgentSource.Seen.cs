using System.Globalization;
using System.Text;
using BrineZo.Core.Agents;
using Microsoft.Extensions.Logging;

namespace BrineZo.App.Agents;

/// <summary>
/// Keeps which tools have been heard from, and since when each forgotten tool counts again, in
/// seen.txt in the agents folder, so a restart neither forgets a tool nor counts old sessions again.
/// One line per fact: <c>seen &lt;tool&gt;</c> or <c>since &lt;tool&gt; &lt;round-trip time&gt;</c>.
/// </summary>
public sealed partial class AgentSource
{
    /// <summary>More lines than this are not read; two tools make four at most.</summary>
    const int MaxSeenLines = 64;

    string SeenFile => Path.Combine(Paths.AgentsFolder, SeenFileName);

    void LoadSeen()
    {
        try
        {
            var bytes = AgentFolder.ReadSmall(SeenFile, 4096);
            if (bytes is null) return;
            lock (_seen)
                foreach (var line in Encoding.UTF8.GetString(bytes).Split('\n').Take(MaxSeenLines))
                {
                    var parts = line.Trim().Split(' ');
                    // A tool name that doesn't come back unchanged from CleanTool isn't one.
                    if (parts.Length < 2 || AgentProtocol.CleanTool(parts[1]) != parts[1]) continue;
                    if (parts is ["seen", var tool]) _seen.Add(tool);
                    else if (parts is ["since", var forgotten, var at] && DateTimeOffset.TryParseExact(at, "O",
                                 CultureInfo.InvariantCulture, DateTimeStyles.None, out var since))
                        _since[forgotten] = since;
                }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _log.LogWarning("Couldn't read {File} ({Error})", SeenFileName, ex.GetType().Name);
        }
    }

    void SaveSeen()
    {
        lock (_seen)
        {
            var text = new StringBuilder();
            foreach (var tool in _seen.Order(StringComparer.Ordinal)) text.Append("seen ").Append(tool).Append('\n');
            foreach (var (tool, at) in _since.OrderBy(s => s.Key, StringComparer.Ordinal))
                text.Append("since ").Append(tool).Append(' ').Append(at.ToString("O", CultureInfo.InvariantCulture)).Append('\n');
            var temp = SeenFile + ".tmp";
            try
            {
                // Written aside and moved over, so a reader never meets half a file.
                Directory.CreateDirectory(Paths.AgentsFolder);
                File.WriteAllText(temp, text.ToString());
                File.Move(temp, SeenFile, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.LogWarning("Couldn't write {File} ({Error})", SeenFileName, ex.GetType().Name);
            }
        }
    }
}
