/*
 * Downloads, verifies and installs application updates in three stages. CheckAsync fetches a
 * signed manifest and checks its RSA signature against an embedded public key. It then stages each
 * changed file under a per-version cache folder after size and SHA-256 checks, and records the
 * manifest as pending.json. StartPending copies the running install to a fresh helper folder and
 * launches that copy with the install path and the current process id. Apply runs in that copy: it
 * waits for the parent to exit, copies staged files over the install with backups, rolls back on
 * error and relaunches the application.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
namespace Msg.WindowsClient;
internal static class UpdateService {
    internal sealed record SignedManifest(string Payload, string Signature);
    internal sealed record Manifest(string Version, List<FileEntry> Files);
    internal sealed record FileEntry(string Path, string Sha256, long Size);
    static readonly string Root = Environment.GetEnvironmentVariable("DORRIDEX_UPDATE_ROOT") ?? "https://downloads.example/downloads/windows/";
    static readonly string Cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorriDex", "Updates");
    static readonly string Pending = Path.Combine(Cache, "pending.json");
    /// <summary>
    /// Allows one check at a time; a second CheckAsync call made while one runs returns null at
    /// once instead of waiting.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1);
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Rejects backslashes, colons and empty, "." or ".." segments first, then confirms that the
    /// resolved full path still lies under root. The separator appended to root keeps a sibling
    /// such as "C:\app2\x" from passing for root "C:\app".
    /// </summary>
    static string SafePath(string root, string relative) {
      if(string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || relative.Contains(':') || relative.Split('/').Any(p => p is "" or "." or "..")) throw new InvalidDataException("Invalid update path");
      var candidate = Path.GetFullPath(Path.Combine(root, relative));
      if(!candidate.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update outside directory");
      return candidate;
    }
    /// <summary>
    /// Compares the size before hashing, so a file of the wrong length is ruled out without being
    /// read; the hex digest is compared case-insensitively.
    /// </summary>
    static bool Matches(string path, FileEntry file) {
      if(!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
      using var stream = File.OpenRead(path);
      return Convert.ToHexString(SHA256.HashData(stream)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
    public static async Task<string?> CheckAsync() {
      if(!await Gate.WaitAsync(0)) return null;
      try {
        // The timestamp value changes every second, so each check requests a distinct URL.
        var signed = await Http.GetFromJsonAsync<SignedManifest>(Root + "latest.json?ts=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds()) ?? throw new InvalidDataException();
        using var key = RSA.Create();
        using var resource = typeof(App).Assembly.GetManifestResourceStream("Msg.WindowsClient.update-public-key.pem")!;
        using var reader = new StreamReader(resource);
        key.ImportFromPem(await reader.ReadToEndAsync());
        var payload = Convert.FromBase64String(signed.Payload);
        // The signature covers the raw decoded payload bytes, and the payload is only parsed as a
        // manifest after it verifies.
        if(!key.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("Invalid update signature");
        var manifest = JsonSerializer.Deserialize<Manifest>(payload) ?? throw new InvalidDataException();
        if(!Version.TryParse(manifest.Version, out var version) || version <= typeof(App).Assembly.GetName().Version || manifest.Files.Count is < 1 or > 1000) return null;
        // Paths that differ only in case throw, because they would name the same file under the
        // case-insensitive comparison used here.
        if(manifest.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Files.Count) throw new InvalidDataException();
        var stage = Path.Combine(Cache, manifest.Version);
        Directory.CreateDirectory(stage);
        foreach(var file in manifest.Files) {
          if(file.Size is < 0 or > 200_000_000 || file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit)) throw new InvalidDataException();
          string current = SafePath(AppContext.BaseDirectory, file.Path), destination = SafePath(stage, file.Path);
          // Skips a file that already matches in the install or was staged by an earlier run, so a
          // repeated check does not download it again.
          if(Matches(current, file) || Matches(destination, file)) continue;
          Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
          // Escapes each path segment on its own so that the slashes stay as URL separators.
          using var response = await Http.GetAsync(Root + manifest.Version + "/" + string.Join('/', file.Path.Split('/').Select(Uri.EscapeDataString)), HttpCompletionOption.ResponseHeadersRead);
          response.EnsureSuccessStatusCode();
          var temporary = destination + ".download";
          await using(var output = File.Create(temporary))
          await using(var input = await response.Content.ReadAsStreamAsync()) {
            var buffer = new byte[81920]; long received = 0; int count;
            // Counting bytes stops a response that runs past the declared size partway through,
            // rather than after it has all been written.
            while((count = await input.ReadAsync(buffer)) > 0) { received += count; if(received > file.Size) throw new InvalidDataException(); await output.WriteAsync(buffer.AsMemory(0, count)); }
          }
          // Downloads go to a ".download" side file, so the staged path only ever receives content
          // that passed the checksum.
          if(!Matches(temporary, file)) throw new InvalidDataException("Update checksum mismatch");
          File.Move(temporary, destination, true);
        }
        Directory.CreateDirectory(Cache);
        // Writes to a temporary file and then moves it, so readers of pending.json never see a
        // half-written manifest.
        await File.WriteAllTextAsync(Pending + ".tmp", JsonSerializer.Serialize(manifest));
        File.Move(Pending + ".tmp", Pending, true);
        return manifest.Version;
      } catch(Exception ex) { Log(ex); return null; }
      finally { Gate.Release(); }
    }
    /// <summary>
    /// Returns false when no update is pending or when any step fails; failures are logged.
    /// </summary>
    public static bool StartPending(bool background = false) {
      if(!File.Exists(Pending)) return false;
      try {
        var helperDir = Path.Combine(Cache, "helper-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(helperDir);
        // Copies the whole install, so the helper runs from its own files while Apply overwrites
        // the originals.
        foreach(var file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories)) {
          var target = Path.Combine(helperDir, Path.GetRelativePath(AppContext.BaseDirectory, file));
          Directory.CreateDirectory(Path.GetDirectoryName(target)!);
          File.Copy(file, target);
        }
        var startInfo = new ProcessStartInfo(Path.Combine(helperDir, "Msg.WindowsClient.exe")) { UseShellExecute = false, CreateNoWindow = true };
        startInfo.ArgumentList.Add("--apply-update");
        startInfo.ArgumentList.Add(AppContext.BaseDirectory);
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        if(background) startInfo.ArgumentList.Add("--background");
        Process.Start(startInfo);
        return true;
      } catch(Exception ex) { Log(ex); return false; }
    }
    public static void Apply(string targetRoot, int parentPid, bool background = false) {
      var changed = new List<(string Target, string? Backup)>();
      try {
        // An ArgumentException here means the parent has already exited; otherwise the method
        // waits up to 60 seconds and aborts if the parent is still running.
        try { using var parent = Process.GetProcessById(parentPid); if(!parent.WaitForExit(60000)) throw new IOException("Application still running"); } catch(ArgumentException) {}
        var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Pending))!;
        var stage = Path.Combine(Cache, manifest.Version);
        var backup = Path.Combine(Cache, "backup-" + Guid.NewGuid().ToString("N"));
        // A first pass confirms that every file is either current or staged before anything in the
        // install is touched.
        foreach(var file in manifest.Files) if(!Matches(SafePath(targetRoot, file.Path), file) && !Matches(SafePath(stage, file.Path), file)) throw new InvalidDataException("Incomplete update");
        foreach(var file in manifest.Files) {
          var target = SafePath(targetRoot, file.Path);
          if(Matches(target, file)) continue;
          string? previous = null;
          // Backs up an existing target; a new file gets a null backup, so rollback deletes it
          // instead.
          if(File.Exists(target)) { previous = SafePath(backup, file.Path); Directory.CreateDirectory(Path.GetDirectoryName(previous)!); File.Copy(target, previous); }
          // Recorded before the overwrite, so a copy that fails partway is still rolled back.
          changed.Add((target, previous));
          Directory.CreateDirectory(Path.GetDirectoryName(target)!);
          File.Copy(SafePath(stage, file.Path), target, true);
        }
        // Renaming the manifest to applied.json keeps the update from being applied again.
        File.Move(Pending, Path.Combine(Cache, "applied.json"), true);
      } catch(Exception ex) {
        // Restores in reverse order; a failed restore is logged and the remaining restores
        // continue.
        foreach(var item in changed.AsEnumerable().Reverse()) {
          try { if(item.Backup is not null) File.Copy(item.Backup, item.Target, true); else File.Delete(item.Target); } catch(Exception cleanup) { Log(cleanup); }
        }
        Log(ex);
        // Moving the manifest to failed.json stops StartPending from retrying this update.
        if(File.Exists(Pending)) File.Move(Pending, Path.Combine(Cache, "failed.json"), true);
      } finally {
        // Relaunches from the install folder whether the update succeeded or failed, and passes
        // the background flag through.
        Process.Start(new ProcessStartInfo(Path.Combine(targetRoot, "Msg.WindowsClient.exe")) { UseShellExecute = true, Arguments = background ? "--background" : "" });
      }
    }
    /// <summary>
    /// Swallows its own errors, so a logging failure cannot replace the exception that is being
    /// handled.
    /// </summary>
    static void Log(Exception? error) { try { Directory.CreateDirectory(Cache); File.AppendAllText(Path.Combine(Cache, "update.log"), DateTime.UtcNow + " " + error + Environment.NewLine); } catch {} }
}
