/*
 * Turns a club's badge into PNG bytes by having the game's logo loader draw it on the main thread,
 * reading the drawn texture back and trimming its transparent border. Png hands out one cached
 * task per team id. LoadPng gets the style and colours from Badge and renders through Render, Load
 * and Read. It then compares sampled pixels with a render for NoLogoTeamId to flag the generic
 * badge, and finally crops and encodes. Read restores the active render texture and frees its
 * temporaries whatever happens.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BepInEx.Unity.IL2CPP.Utils;
using SI.Core;
using SI.Marshalling;
using FM27Plugins;
using UnityEngine;
using FM.Graphics.Utility;

namespace FMKCBridge;

static class ClubLogos
{
	/// <summary>
	/// A club badge as PNG bytes, and whether it is the game's generic badge.
	/// </summary>
	public sealed record ClubLogo(byte[] Png, bool Generic);

	private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
	/// <summary>
	/// Successful and still running tasks stay for the life of the process.
	/// </summary>
	private static readonly Dictionary<long, Task<ClubLogo>> Cache = new Dictionary<long, Task<ClubLogo>>();
	/// <summary>
	/// Keeps each callback handed to the game referenced until it fires and removes itself.
	/// </summary>
	private static readonly HashSet<Il2CppSystem.Action<Logo>> Pending = new HashSet<Il2CppSystem.Action<Logo>>();

	private const int MaxSize = 512;
	private const long NoLogoTeamId = int.MaxValue;
	private const int SameBadgeTolerance = 2;
	/// <summary>
	/// Only every eighth row and column of the reference render is drawn and compared.
	/// </summary>
	private const int ReferenceStep = 8;

	public static Task<ClubLogo> Png(long teamId)
	{
		lock (Cache)
		{
			// A faulted or cancelled task is replaced, so the next call retries the load; the lock
			// makes concurrent callers for one team share a single task.
			if (!Cache.TryGetValue(teamId, out Task<ClubLogo> task) || task.IsFaulted ||
				task.IsCanceled)
			{
				Cache[teamId] = task = LoadPng(teamId);
			}
			return task;
		}
	}

	private static async Task<ClubLogo> LoadPng(long teamId)
	{
		try
		{
			var (badge, colours) = await Badge(teamId);
			var (width, height, rgba) = await Render(teamId, badge, colours).WaitAsync(Timeout);
			// The comparison runs before cropping, so the sizes can line up with the reference
			// render, which is never cropped.
			bool generic = await IsGenericBadge(teamId, badge, colours, width, height, rgba);
			(width, height, rgba) = Cropped(width, height, rgba);
			return new ClubLogo(PngEncoder.Encode(width, height, rgba), generic);
		}
		catch (Exception ex)
		{
			PluginLog.Warn($"logo {teamId}: {ex}");
			// Rethrowing faults the cached task, which Png replaces on the next request.
			throw;
		}
	}

	// A badge that matches the one the game draws for a club without a logo of its own,
	// with the same style and colours, is the generic badge.
	private static async Task<bool> IsGenericBadge(long teamId, long badge, Color[] colours,
		int width, int height, byte[] rgba)
	{
		try
		{
			var (w, h, other) =
				await Render(NoLogoTeamId, badge, colours, ReferenceStep).WaitAsync(Timeout);
			if (w != width || h != height)
			{
				return false;
			}
			for (int y = 0; y < h; y += ReferenceStep)
			{
				for (int x = 0; x < w; x += ReferenceStep)
				{
					// Mirrors Read's flip: texture row y was stored at row h-1-y, and with the
					// step these are the only rows the reference render filled.
					int i = ((h - 1 - y) * w + x) * 4;
					for (int c = i; c < i + 4; c++)
					{
						// Any channel on any sampled pixel differing by more than 2 means a
						// different badge, e.g. 200 against 203.
						if (Math.Abs(rgba[c] - other[c]) > SameBadgeTolerance)
						{
							return false;
						}
					}
				}
			}
			return true;
		}
		catch (Exception ex)
		{
			PluginLog.Warn($"generic badge for {teamId}: {ex.Message}");
			// A failed reference render counts as not generic rather than failing the logo.
			return false;
		}
	}

	// The club's badge style and colours, else its home kit colours, else plain colours.
	public static async Task<(long badge, Color[] colours)> Badge(long teamId)
	{
		try
		{
			var info = await ClubBadge.Read((uint)teamId);
			return (info.Number, info.Colours);
		}
		catch (Exception ex)
		{
			PluginLog.Warn($"badge {teamId}: {ex.Message}");
		}
		try
		{
			// Only the home kit's colours are used, in the background, foreground and outline
			// order that Load passes to the loader.
			var colours = (await GameKits.Club((uint)teamId))?.Colours?.GetValueOrDefault("home");
			if (colours is not null)
			{
				return (0, new[] { colours.Background, colours.Foreground, colours.Outline }
					.Select(ToColour).ToArray());
			}
		}
		catch (InvalidOperationException)
		{
			// Fall through to the plain colours below.
		}
		return (0, new[] { Color.white, Color.black, Color.gray });
	}

	private static Color ToColour(string hex)
	{
		uint v = GameKits.Colour(hex);
		// For example, 0x336699 gives red 0x33, green 0x66 and blue 0x99, fully opaque; the byte
		// casts drop any higher bits.
		return new Color32((byte)(v >> 16), (byte)(v >> 8), (byte)v, 255);
	}

	/// <summary>
	/// One club's logo, as tightly packed row-major RGBA bytes, top row first.
	/// </summary>
	public static async Task<(int width, int height, byte[] rgba)> Render(long teamId,
		long style, Color[] colours, int step = 1)
	{
		// The outer await waits for Load to run on the main thread, and the inner one waits for
		// the game's callback to deliver the pixels.
		return await await MainThread.Run(() => Load(teamId, style, colours, step));
	}

	private static Task<(int, int, byte[])> Load(long teamId, long style, Color[] colours,
		int step)
	{
		var done = new TaskCompletionSource<(int, int, byte[])>(
			TaskCreationOptions.RunContinuationsAsynchronously);
		// Declared first so the lambda can remove its own delegate from Pending.
		Il2CppSystem.Action<Logo> callback = null;
		callback = new System.Action<Logo>(logo =>
		{
			Pending.Remove(callback);
			try
			{
				done.TrySetResult(Pixels(logo, step));
			}
			catch (Exception ex)
			{
				done.TrySetException(ex);
			}
		});
		Pending.Add(callback);
		MainThread.Instance.StartCoroutine(LogoLoader.LoadTeamLogoAsync(
			teamId, style, colours[0], colours[1], colours[2], callback));
		return done.Task;
	}

	private static (int width, int height, byte[] rgba) Pixels(Logo logo, int step)
	{
		var texture = logo?.GetTexture();
		if (texture == null)
		{
			throw new InvalidOperationException("the game has no logo for this club");
		}
		return Read(texture, logo.Scale, logo.Offset, step);
	}

	public static (int width, int height, byte[] rgba) Read(Texture texture, Vector2 scale,
		Vector2 offset, int step = 1)
	{
		// A logo without a usable scale is drawn whole.
		if (scale.x <= 0f || scale.y <= 0f)
		{
			scale = Vector2.one;
			offset = Vector2.zero;
		}
		float srcWidth = texture.width * scale.x;
		float srcHeight = texture.height * scale.y;
		// For example, a 1024 by 768 source area gives a shrink of 0.5 and a 512 by 384 target;
		// smaller areas keep their size.
		float shrink = Math.Min(1f, MaxSize / Math.Max(srcWidth, srcHeight));
		int width = Math.Max(1, Mathf.RoundToInt(srcWidth * shrink));
		int height = Math.Max(1, Mathf.RoundToInt(srcHeight * shrink));
		var target = RenderTexture.GetTemporary(width, height, 0,
			RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
		var saved = RenderTexture.active;
		var readback = new Texture2D(width, height, TextureFormat.RGBA32, false);
		try
		{
			UnityEngine.Graphics.Blit(texture, target, scale, offset);
			RenderTexture.active = target;
			readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
			// The texture counts rows from the bottom; the bytes are stored top row first.
			var rgba = new byte[width * height * 4];
			// With a step above 1, only every step-th row and column is filled, and the rest stays
			// zero, that is, transparent.
			for (int y = 0; y < height; y += step)
			{
				int row = ((height - 1 - y) * width) * 4;
				for (int x = 0; x < width; x += step)
				{
					var c = (Color32)readback.GetPixel(x, y);
					int i = row + x * 4;
					rgba[i] = c.r;
					rgba[i + 1] = c.g;
					rgba[i + 2] = c.b;
					rgba[i + 3] = c.a;
				}
			}
			return (width, height, rgba);
		}
		finally
		{
			RenderTexture.active = saved;
			RenderTexture.ReleaseTemporary(target);
			UnityEngine.Object.Destroy(readback);
		}
	}

	private static (int width, int height, byte[] rgba) Cropped(int w, int h, byte[] rgba)
	{
		int left = w, bottom = h, right = -1, top = -1;
		for (int y = 0; y < h; y++)
		{
			for (int x = 0; x < w; x++)
			{
				if (rgba[(y * w + x) * 4 + 3] != 0)
				{
					left = Math.Min(left, x);
					right = Math.Max(right, x);
					bottom = Math.Min(bottom, y);
					top = Math.Max(top, y);
				}
			}
		}
		int width = right - left + 1;
		int height = top - bottom + 1;
		// A fully transparent image, or one with no transparent margin, comes back unchanged.
		if (right < 0 || (width == w && height == h))
		{
			return (w, h, rgba);
		}
		var cropped = new byte[width * height * 4];
		for (int y = 0; y < height; y++)
		{
			// For example, a 4 by 4 image whose opaque pixels lie in columns 1 to 2 of rows 1 to 2
			// copies two 8-byte rows, the first from byte offset 20.
			Buffer.BlockCopy(rgba, ((bottom + y) * w + left) * 4, cropped, y * width * 4, width * 4);
		}
		return (width, height, cropped);
	}
}
