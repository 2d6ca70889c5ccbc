using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using UnityEngine;

namespace FMKCBridge;

/// <summary>
/// The Unity main-thread hook: runs work handed over from other threads, then the reload and the
/// buttons, once a frame.
/// </summary>
internal sealed class MainThread : MonoBehaviour
{
    public static MainThread Instance;
    public static GameReload Reload;
    public static ClubButton Button;

    private static readonly ConcurrentQueue<Action> Work = new();

    public MainThread(IntPtr pointer) : base(pointer) { }

    /// <summary>Runs the work on the main thread; the task completes, or faults, once it has run.</summary>
    public static Task<T> Run<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Work.Enqueue(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    private void Update()
    {
        while (Work.TryDequeue(out var work)) work();
        Reload?.Tick();
        Button?.Tick();
    }
}
