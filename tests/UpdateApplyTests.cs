using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Msg.WindowsClient.Tests;

public sealed class UpdateApplyTests : IDisposable
{
    static readonly string DataHome = Path.Combine(Path.GetTempPath(), "msg-update-tests-" + Guid.NewGuid().ToString("N"));
    static readonly string Cache = Path.Combine(DataHome, "DorriDex", "Updates");
    const string Version = "2.0.0.0";
    static readonly string Stage = Path.Combine(Cache, Version);
    readonly string _work = Path.Combine(Path.GetTempPath(), "msg-update-work-" + Guid.NewGuid().ToString("N"));
    readonly string _install;

    // The update cache lives under LocalApplicationData, which follows XDG_DATA_HOME here; it is
    // pointed away from the user's profile before UpdateService is first touched. The folder must
    // exist, or LocalApplicationData is empty and the cache becomes relative.
    static UpdateApplyTests()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    public UpdateApplyTests()
    {
        if (Directory.Exists(Cache)) Directory.Delete(Cache, true);
        Directory.CreateDirectory(Cache);
        _install = Directory.CreateDirectory(Path.Combine(_work, "app")).FullName;
        // Stands in for the restarted application: records the arguments it was started with.
        var exe = Path.Combine(_install, "Msg.WindowsClient.exe");
        File.WriteAllText(exe, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{Path.Combine(_work, "started.tmp")}'\nmv '{Path.Combine(_work, "started.tmp")}' '{Path.Combine(_work, "started.txt")}'\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose() => Directory.Delete(_work, true);

    static UpdateService.FileEntry Entry(string path, string content) =>
        new(path, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))), Encoding.UTF8.GetByteCount(content));

    static void Write(string root, string path, string content)
    {
        var full = Path.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
    }

    static void Pending(params UpdateService.FileEntry[] files) =>
        File.WriteAllText(Path.Combine(Cache, "pending.json"), JsonSerializer.Serialize(new UpdateService.Manifest(Version, files.ToList())));

    // The restart is started without waiting for it, so its record is awaited here.
    string Started()
    {
        var started = Path.Combine(_work, "started.txt");
        for (var waited = 0; !File.Exists(started) && waited < 10000; waited += 50) Thread.Sleep(50);
        return File.ReadAllText(started).Trim();
    }

    [Fact]
    public void AppliesStagedFilesAndRestartsInBackground()
    {
        Write(_install, "app.dll", "old");
        Write(_install, "same.txt", "same");
        Write(Stage, "app.dll", "new");
        Write(Stage, "lang/ru.txt", "added");
        Pending(Entry("app.dll", "new"), Entry("lang/ru.txt", "added"), Entry("same.txt", "same"));

        UpdateService.Apply(_install, int.MaxValue, background: true);

        Assert.Equal("new", File.ReadAllText(Path.Combine(_install, "app.dll")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(_install, "lang", "ru.txt")));
        Assert.Equal("same", File.ReadAllText(Path.Combine(_install, "same.txt")));
        Assert.False(File.Exists(Path.Combine(Cache, "pending.json")));
        Assert.Equal(Version, JsonSerializer.Deserialize<UpdateService.Manifest>(File.ReadAllText(Path.Combine(Cache, "applied.json")))!.Version);
        Assert.Equal("--background", Started());
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("hash")]
    [InlineData("climbs")]
    public void RefusedUpdateLeavesInstallUntouched(string fault)
    {
        Write(_install, "app.dll", "old");
        Write(Stage, "lang/ru.txt", "added");
        if (fault == "hash") Write(Stage, "app.dll", "tampered");
        var path = fault == "climbs" ? "lang/../app.dll" : "app.dll";
        if (fault == "climbs") Write(Stage, "app.dll", "new");
        Pending(Entry("lang/ru.txt", "added"), Entry(path, "new"));

        UpdateService.Apply(_install, int.MaxValue);

        Assert.Equal("old", File.ReadAllText(Path.Combine(_install, "app.dll")));
        Assert.False(Directory.Exists(Path.Combine(_install, "lang")));
        Assert.False(File.Exists(Path.Combine(Cache, "pending.json")));
        Assert.True(File.Exists(Path.Combine(Cache, "failed.json")));
        Assert.Equal("", Started());
    }
}
