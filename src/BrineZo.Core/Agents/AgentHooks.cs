using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrineZo.Core.Agents;

/// <summary>
/// Installs and removes BrineZo's hook entries in the tools' own config files.
/// Every write goes through ConfigFileEditor.
/// </summary>
public sealed class AgentHooks
{
    private readonly ConfigFileEditor _editor;

    public AgentHooks(AgentPaths paths, ConfigFileEditor? editor = null)
    {
        _editor = editor ?? new ConfigFileEditor(4 * 1024 * 1024);
        Paths = paths;
    }

    public AgentPaths Paths { get; }

    public ConnectResult Connect(string tool, string helper)
    {
        HookSpec spec = Spec(tool);

        HookProblem problem = spec.Check(helper);
        // Nothing is written when the helper fails the spec check.
        if (problem != HookProblem.None)
            return new ConnectResult(EditResult.Unchanged, problem);

        return new ConnectResult(_editor.Edit(Paths.SettingsFile(tool), root => HookConfig.Install(root, spec, helper), createIfMissing: true), HookProblem.None);
    }

    /// <summary>
    /// Removes our entries from the tool's config without creating the file, and deletes our
    /// backup of it when the result is successful.
    /// </summary>
    public DisconnectResult Disconnect(string tool)
    {
        string settings = Paths.SettingsFile(tool);
        bool moved = false;
        // createIfMissing is false, so disconnecting a tool with no settings file never creates
        // one.
        EditResult result = _editor.Edit(settings, root => HookConfig.Remove(root, out moved), createIfMissing: false);

        // The backup is deleted only when this outcome reports success, and "moved" only counts if
        // the edit actually changed the file.
        var outcome = new DisconnectResult(result, moved && result == EditResult.Changed);
        if (outcome.Ok)
            DeleteBackup(tool);
        return outcome;
    }

    private void DeleteBackup(string tool)
    {
        try
        {
            string backup = Paths.SettingsFile(tool) + ".brinezo-backup";
            // Backups that are reparse points, such as symbolic links or junctions, are skipped,
            // so only a plain file at this path is deleted.
            if (File.Exists(backup) &&
                !new FileInfo(backup).Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                File.Delete(backup);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Whether BrineZo's hooks are in this account's config and still pointing at the given helper.
    /// Only the settings file and its folder are touched - no executables are scanned for.
    /// </summary>
    public HookStatus Status(string tool, string helper)
    {
        try
        {
            return StatusOf(tool, helper);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // Reports instead of throwing.
            return HookStatus.Unreadable;
        }
    }

    private HookStatus StatusOf(string tool, string helper)
    {
        string settings = Paths.SettingsFile(tool);

        // Not on this machine at all (its folder is absent) is a different answer from
        // "installed but hooks not connected", which is what a missing settings file means.
        if (!Directory.Exists(Path.GetDirectoryName(settings)))
            return HookStatus.NotInstalled;
        if (!File.Exists(settings))
            return HookStatus.NotConnected;

        var root = ConfigFileEditor.Read(settings);
        if (root is null)
            return HookStatus.Unreadable;

        var spec = Spec(tool);
        if (HookConfig.IsInstalled(root, spec, helper))
            return HookStatus.Connected;

        // It points at something, just not this helper.
        return HookConfig.HelperPaths(root).Count > 0 ? HookStatus.Stale : HookStatus.NotConnected;
    }

    /// <summary>
    /// Keeps an existing connection working after a move or update, without ever creating one.
    /// A connection whose other helpers all still exist is left alone unless this is the installed copy.
    /// </summary>
    public RepairResult Repair(string tool, string helper, bool installedCopy, Func<string, bool>? exists = null)
    {
        try
        {
            return RepairOf(tool, helper, installedCopy, exists ?? File.Exists);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // A locked or malformed config is reported as an outcome rather than thrown.
            return RepairResult.Failed;
        }
    }

    private RepairResult RepairOf(string tool, string helper, bool installedCopy, Func<string, bool> exists)
    {
        string settings = Paths.SettingsFile(tool);
        var root = ConfigFileEditor.Read(settings);
        // Read returning null means either the file is absent (Gone, no connection to keep) or
        // present but unreadable (Failed).
        if (root is null)
            return File.Exists(settings) ? RepairResult.Failed : RepairResult.Gone;

        var spec = Spec(tool);
        if (HookConfig.IsInstalled(root, spec, helper))
            return RepairResult.NothingToDo;

        var helpers = HookConfig.HelperPaths(root);
        // No helper paths means there is no connection, and Repair never creates one.
        if (helpers.Count == 0)
            return RepairResult.Gone;

        // A connection whose helpers can all still be reached is working, and whoever wrote it may be
        // using it, so only the installed copy overwrites it.
        var others = helpers.Where(p => !string.Equals(p, helper, StringComparison.OrdinalIgnoreCase)).ToList();
        // Comparison ignores case, so the same helper path in different casing is not counted as
        // another helper. With no other helpers, this branch never applies and a rewrite follows.
        if (!installedCopy && others.Count > 0 && others.All(exists))
            return RepairResult.NothingToDo;

        // Anything but Changed counts as failure, including Unchanged returned when the helper
        // fails its spec check.
        return Connect(tool, helper).Edit != EditResult.Changed ? RepairResult.Failed : RepairResult.Repaired;
    }

    /// <summary>Removes every BrineZo hook from every tool's config.</summary>
    public void RemoveAll()
    {
        foreach (string tool in Tools)
        {
            try
            {
                Disconnect(tool);
                // The backup is deleted even when Disconnect did not report success, so cleanup
                // still removes it.
                DeleteBackup(tool);
            }
            catch (Exception)
            {
            }
        }
    }

    public static IReadOnlyList<string> Tools { get; } = [AgentProtocol.ClaudeTool, AgentProtocol.CodexTool];

    /// <summary>
    /// Any name other than "codex", including unknown ones, gets the Claude spec.
    /// </summary>
    public static HookSpec Spec(string tool) => tool == AgentProtocol.CodexTool ? HookSpec.Codex : HookSpec.Claude;
}
