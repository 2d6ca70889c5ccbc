using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Configuration;

namespace FM27Plugins;

/// Self-updater of the plugin: binds the [Update] settings (AutoUpdate — on; UpdateUrl — empty for
/// the default server, or a local test server), checks in the background for a signed newer version,
/// and swaps it into BepInEx/plugins, taking effect when the game is restarted.
public static class Updater
{
    private static readonly string Name = typeof(Updater).Assembly.GetName().Name;   // = this plugin's assembly name
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEfIrgGUrFrNOSqRhKNxcRmJNxEM0at/DCUM4ZFUsOUT3WZ7Zkt1zi7SKfcP0ZyyaLjqcfJbnVDE+QmLxq59CNDw==";
    private static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(20);   // let the game's early work go first
    private static readonly TimeSpan Deadline = TimeSpan.FromMinutes(3);      // the update check's total budget (manifest + download, or the whole call when there's nothing to update); past it the update is skipped until the next game start
    private const long MaxSize = 20L * 1024 * 1024, MaxManifestSize = 16L * 1024;   // caps on what a download may be
    private static readonly string Dll = typeof(Updater).Assembly.Location;   // where BepInEx loaded us: <gamefolder>/BepInEx/plugins/<dll>

    // Set when a downloaded update has been swapped into BepInEx/plugins/<dll>; takes effect at the
    // next game start (the DLL can't be replaced while the game has it loaded).
    public static volatile string Installed;

    /// Adds the plugin's [Update] settings to its config and checks for a signed update in the
    /// background — after a short delay and with a deadline (the update check's budget), so a
    /// slow or dead server can never hold anything up.
    /// <c>version</c> is the plugin's own version. <c>page</c> names the folder of the
    /// default update URL the manifest and the download sit in.
    public static void Run(ConfigFile config, string version, string page)
    {
        var defaultUrl = $"https://plugin-updates.example/tools/{page}/fm{FM27Plugin.Game}/";
        var autoUpdate = config.Bind("Update", "AutoUpdate", true, "Download and install new versions of the plugin (signed by ZenraTec); they take effect when the game is restarted").Value;
        var updateUrl = config.Bind("Update", "UpdateUrl", "", $"Where updates come from (latest.json and {Name}-{{version}}.dll); empty = {defaultUrl}. https, or http on 127.0.0.1 / localhost for a local test server. Updates have to be signed either way").Value;
        if (string.IsNullOrEmpty(Dll)) { PluginLog.Warn("update: the plugin's DLL path is unknown; not checking for updates"); return; }
        // Runs even with AutoUpdate off, so a swap finished last session is cleaned up whatever
        // the setting.
        Delete(Dll + ".old"); Delete(Dll + ".new");   // leftovers of the previous swap (the old process has exited by now)
        if (!autoUpdate) return;

        // A base without a trailing slash would lose its last path segment when new Uri(baseUri,
        // "latest.json") resolves against it.
        var baseUrl = string.IsNullOrWhiteSpace(updateUrl) ? defaultUrl : updateUrl.Trim();
        if (!baseUrl.EndsWith('/')) baseUrl += "/";
        // Http is just for a local test server; a remote UpdateUrl must be https (the signature is the trust check later, this is defence in depth)
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri) || (baseUri.Scheme != Uri.UriSchemeHttps && (baseUri.Scheme != Uri.UriSchemeHttp || !baseUri.IsLoopback)))
        { PluginLog.Warn($"update: UpdateUrl {baseUrl} has to be https (or http on 127.0.0.1 / localhost); not checking for updates"); return; }
        // Fire and forget: Check catches everything itself, so nothing escapes into the caller.
        _ = Check(baseUri, version);
    }

    private static async Task Check(Uri baseUri, string version)
    {
        try
        {
            await Task.Delay(StartDelay).ConfigureAwait(false);
            // Created after the start delay, so the 20 seconds don't count against the 3-minute
            // budget.
            using var deadline = new CancellationTokenSource(Deadline);            // covers manifest + download together, and past it the update is simply skipped
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };   // the deadline above is the only timer
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"{Name}/{version}");
            var raw = await Download(http, new Uri(baseUri, "latest.json"), MaxManifestSize, deadline.Token).ConfigureAwait(false);
            var m = JsonSerializer.Deserialize<Manifest>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Version.Parse throws on a malformed plugin version; the catch below turns that into
            // a warning.
            if (!Version.TryParse(m?.Version, out var latest) || latest <= Version.Parse(version)) return;   // nothing newer
            var sha = m.Sha256 ?? "";
            // Size is checked before the signature, and it is also the download cap, so a manifest
            // claiming more than 20 MiB is never fetched. Size itself is not part of the signed
            // message.
            if (m.Size <= 0 || m.Size > MaxSize || !SignatureValid(m.Version, sha, m.Signature))
            { PluginLog.Warn($"update: {m.Version} ignored, its manifest isn't signed or doesn't add up"); return; }
            PluginLog.Info($"update: downloading {m.Version}");
            var bytes = await Download(http, new Uri(baseUri, $"{Name}-{m.Version}.dll"), m.Size, deadline.Token).ConfigureAwait(false);
            // Comparison is against lowercase hex, so the signed sha has to be lowercase or every
            // download is rejected.
            if (Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != sha)
                throw new InvalidDataException("the download doesn't match the signed SHA-256");
            Swap(bytes);
            // Set only after Swap returns, so Installed never names a version that is not on disk.
            Installed = m.Version;
            PluginLog.Info($"update: {m.Version} installed, it takes effect when the game is restarted");
        }
        catch (OperationCanceledException) { PluginLog.Warn($"update: not updated (the server didn't answer within {Deadline.TotalMinutes} minutes)"); }
        catch (Exception e) { PluginLog.Warn($"update: not updated ({e.Message})"); }
    }

    private sealed class Manifest { public string Version { get; set; } public string Sha256 { get; set; } public long Size { get; set; } public string Signature { get; set; } }

    // Message = NAME + "|" + version + "|" + sha256, ECDSA P-256
    private static bool SignatureValid(string version, string sha, string signature)
    {
        using var signer = ECDsa.Create();
        signer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        // The message signed is "<assembly name>|<version>|<sha>", with the version as the
        // manifest's string, not a normalised Version. A missing signature becomes an empty array
        // and fails verification.
        return signer.VerifyData(Encoding.UTF8.GetBytes($"{Name}|{version}|{sha}"), Convert.FromBase64String(signature ?? ""), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }

    private static async Task<byte[]> Download(HttpClient http, Uri uri, long max, CancellationToken cancel)
    {
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var body = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
        using var data = new MemoryStream();
        var buffer = new byte[81920];
        int n;
        while ((n = await body.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
        {
            // Checked before writing, so the buffer never holds more than max bytes. For a
            // manifest that is 16384, whatever length the server claims.
            if (data.Length + n > max) throw new InvalidDataException($"{uri} is bigger than {max} bytes");
            data.Write(buffer, 0, n);
        }
        return data.ToArray();
    }

    private static void Swap(byte[] data)
    {
        File.WriteAllBytes(Dll + ".new", data);
        // The .new file is left behind on failure; the next Run deletes it.
        try { File.Replace(Dll + ".new", Dll, Dll + ".old"); }   // old one to .old, new one in place (NTFS can rename a DLL the game has loaded)
        catch   // leave the install as it was
        {
            // Only restores when the DLL is gone and .old exists, so an untouched install is never
            // overwritten.
            if (!File.Exists(Dll) && File.Exists(Dll + ".old")) File.Move(Dll + ".old", Dll);   // replace step lost with .old in place: put it back
            throw;
        }
    }

    private static void Delete(string path) { try { File.Delete(path); } catch (Exception e) { PluginLog.Warn($"update: couldn't delete {path}: {e.Message}"); } }
}
