using System.Text.RegularExpressions;
using FM.UI;
using SI.Bindable;
using static SI.Bindable.Bindings;
using SI.Core;
using UnityEngine;

namespace FMKCBridge;

/// <summary>
/// The club's badge number and brand colours, for the pattern generator.
///
/// A node under the game's data is set to the club's reference, and the game fills in
/// ObjectLookupData and PrimaryColor/SecondaryColor/TertiaryColor for it.
/// </summary>
internal static class ClubBadge
{
    private const uint IdKey = 1970170212u;
    private const uint NumberKey = 1766802228u;

    private static readonly string[] ColourPaths = ["PrimaryColor", "SecondaryColor", "TertiaryColor"];
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    /// <summary>The badge number and the club's colours.</summary>
    public sealed class Info
    {
        public long Number;
        public UnityEngine.Color[] Colours = [];
    }

    /// <summary>Reads the number and whatever colours the game holds for the club. Throws when the game's data isn't there to read.</summary>
    public static async Task<Info> Read(uint clubId)
    {
        // The club's index is looked up before the main-thread work, which is given only that
        // index.
        var index = await GameKits.ClubIndex(clubId);
        var reading = new Reading(clubId);
        try
        {
            await MainThread.Run(() => reading.Start(index));
            // Done completes only after the number and all three colours have arrived; past 3
            // seconds WaitAsync throws a TimeoutException.
            return await reading.Done.Task.WaitAsync(Timeout);
        }
        finally
        {
            // Bindings and the node are removed on success, timeout or failure alike, and on the
            // main thread.
            await MainThread.Run(reading.Stop);
        }
    }

    /// <summary>
    /// One read, on the main thread, through a node of its own under the game's data.
    /// </summary>
    private sealed class Reading
    {
        private readonly uint _clubId;
        /// <summary>
        /// Continuations run asynchronously, so callers resuming on completion don't run inside the
        /// game's binding callback.
        /// </summary>
        public readonly TaskCompletionSource<Info> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly List<(Key, ValueChangedCallback)> _binds = [];
        private BindingSubsystem? _data;
        private Key? _node;

        private long? _number;
        private readonly Color[] _colours = new Color[ColourPaths.Length];
        private readonly bool[] _have = new bool[ColourPaths.Length];

        public Reading(uint clubId) => _clubId = clubId;

        public int Start(int index)
        {
            _data = GameSubsystems.Get<BindingSubsystem>() ?? throw new InvalidOperationException("the game's data isn't available");
            // A new node for each read.
            var node = $"FMKCBridge.Badge{++_generation}";
            _node = new Key(NativeBindings.Set(_data, node, TypedValue.Create(new ClubReference(index))));

            Bind($"{node}.ObjectLookupData", OnLookup);
            for (var i = 0; i < ColourPaths.Length; i++)
            {
                var at = i;
                Bind($"{node}.{ColourPaths[i]}", value => OnColour(at, value));
            }
            return 0;
        }

        private void OnLookup(TypedValue? value)
        {
            var reference = value is null || value.IsNull ? null : BindableWidgetUtils.GetDynamicReference(value);
            if (reference is null) return; // not filled in yet

            // A reference that is filled in but names another club fails the whole read.
            if (!reference.TryGetValue(IdKey, out var id) || id?.AsString() != _clubId.ToString())
                throw new InvalidOperationException($"the game's club reference isn't club {_clubId}");

            if (reference.TryGetValue(NumberKey, out var uid) && long.TryParse(uid?.AsString(), out var number))
            { _number = number; Check(); }
        }

        private void OnColour(int at, TypedValue? value)
        {
            // Anything that isn't RGBA text (a null, or empty) means the value hasn't been filled in yet.
            var text = value is not null && !value.IsNull ? value.AsString() ?? "" : "";
            // Only the red, green and blue parts are used; alpha is always set to 255.
            if (Regex.Match(text, @"RGBA\((\d+), (\d+), (\d+)") is not { Success: true } m) return;
            _colours[at] = new Color32(byte.Parse(m.Groups[1].Value), byte.Parse(m.Groups[2].Value), byte.Parse(m.Groups[3].Value), 255);
            _have[at] = true;
            Check();
        }

        private void Check()
        {
            // Nothing completes until every colour and the number have arrived.
            if (_number is null || _have.Any(h => !h)) return;
            Done.TrySetResult(new Info { Number = _number.Value, Colours = (Color[])_colours.Clone() });
        }

        private void Bind(string path, Action<TypedValue?> received)
        {
            ValueChangedCallback callback = new Action<Key, TypedValue>((_, value) =>
            {
                // Values that come in after completion are ignored, and an exception from a
                // handler fails the read.
                try { if (!Done.Task.IsCompleted) received(value); }
                catch (Exception e) { Done.TrySetException(e); }
            });
            _binds.Add((new Key(NativeBindings.Bind(_data!, path, callback)), callback));
        }

        public int Stop()
        {
            foreach (var (key, callback) in _binds)
                try { var k = key; _data!.Unbind(ref k, callback); } catch { }
            _binds.Clear();
            if (_node is { } node)
            {
                try { var k = node; _data!.Remove(ref k); } catch { }
                _node = null;
            }
            return 0;
        }
    }

    private static int _generation;
}
