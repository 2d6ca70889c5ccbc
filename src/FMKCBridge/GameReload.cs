using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SI.Bindable;
using SI.Core;
using UnityEngine;

namespace FMKCBridge;

/// <summary>Reloads the game's resources from the given folders, and then redraws the screen. This replaced the game restart.</summary>
public sealed class GameReload
{
    /// <summary>How long the resource map must stay unchanged before the screens are redrawn.</summary>
    private const float Quiet = 0.3f;
    /// <summary>The longest a reload waits before redrawing anyway.</summary>
    private const float Limit = 15f;

    private ResourcesSubsystem _resources;
    private TaskCompletionSource<ReloadResult> _done;
    private float _start, _lastChange;
    private int _lastCount;

    /// <summary>Reload the game's resources from the folders — the game restart that used to show the kit.</summary>
    public Task<ReloadResult> Start(IReadOnlyCollection<string> folders)
    {
        // Only one reload runs at a time; a second call while one is pending returns "busy" at
        // once instead of replacing the first task.
        if (_resources != null) return Task.FromResult(new ReloadResult { Status = "busy", Message = "another reload is still running" });
        var resources = UnityEngine.Object.FindObjectOfType<ResourcesSubsystem>();
        if (resources == null)
            return Task.FromResult(new ReloadResult
            {
                Status = "skipped",
                Message = "the game's resource system isn't there yet; the kit shows after a restart",
            });
        // The count is taken before registering, so any growth the new folders cause counts as a
        // change that Tick waits out.
        _lastCount = resources.m_resourceMap?.Count ?? 0;
        foreach (var folder in folders)
            resources.RegisterLocalPath(folder, null);
        _resources = resources;
        FM27Plugins.GoalkeeperKits.Changed();
        _start = _lastChange = Time.unscaledTime;
        // Continuations run asynchronously so that callers awaiting the task don't run inside Tick
        // before it finishes.
        _done = new TaskCompletionSource<ReloadResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _done.Task;
    }
    /// <summary>Finishes a reload once the resource map has stopped changing.</summary>
    public void Tick()
    {
        if (_resources == null) return;
        float now = Time.unscaledTime;
        int count = _resources.m_resourceMap?.Count ?? 0;       // it grows while the game reads the new files
        if (count != _lastCount) { _lastCount = count; _lastChange = now; }
        // Waits until at least 0.3 s has passed since start and since the last change in map size,
        // but never past 15 s; e.g. a map still growing at 15 s is redrawn anyway.
        if ((now - _start < Quiet || now - _lastChange < Quiet) && now - _start < Limit) return;
        // Cleared before redrawing so that a throwing redraw still frees the reload for the next
        // Start.
        _resources = null;
        var done = _done; _done = null;
        var result = new ReloadResult { Seconds = (float)Math.Round(now - _start, 2) };
        try
        {
            var panels = UnityEngine.Object.FindObjectOfType<PanelManager>();
            if (panels != null) panels.ReloadPanels();          // redraws every panel — widget bindables take their value once
            result.Status = "reloaded";
            result.Message = panels == null ? "registered, but no screens to redraw" : null;
        }
        catch (Exception ex)
        {
            FM27Plugins.PluginLog.Error("reload: redrawing the screens failed: " + ex);
            result.Status = "failed";
            result.Message = ex.Message;                        // the files are registered; the next restart shows them
        }
        // The task always completes once, whether the redraw succeeded or failed.
        done.SetResult(result);
    }
}
