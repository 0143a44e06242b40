// Stand-in for the release server and the maker's release signing, for trying UpdateService's
// check on this machine. It holds the private half of src/update-public-key.pem; a real release
// is signed with the maker's own key instead.
// Usage: dotnet run --project stubs/UpdateServer -- <version> <folder> [<prefix>]
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: UpdateServer <version> <folder> [<prefix>]");
    return 2;
}
var version = args[0];
var folder = Path.GetFullPath(args[1]);
var prefix = args.Length > 2 ? args[2] : "http://127.0.0.1:5080/downloads/windows/";
var prefixUri = new Uri(prefix);
if (!prefixUri.IsLoopback || !prefix.EndsWith('/'))
{
    Console.Error.WriteLine("The prefix must be a loopback address and end with '/'.");
    return 2;
}

// The manifest in UpdateService's own shape, serialized as System.Text.Json does by default.
var files = new Dictionary<string, string>();
var entries = new List<FileEntry>();
foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
{
    var relative = Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '/');
    using var stream = File.OpenRead(file);
    entries.Add(new(relative, Convert.ToHexString(SHA256.HashData(stream)), stream.Length));
    files[relative] = file;
}
var payload = JsonSerializer.SerializeToUtf8Bytes(new Manifest(version, entries));
using var key = RSA.Create();
key.ImportFromPem(PrivateKey.Pem);
var signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var latest = JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Serving {version} ({entries.Count} files from {folder}) at {prefix}");
while (true)
{
    var context = await listener.GetContextAsync();
    try
    {
        var path = context.Request.Url!.AbsolutePath;
        var rest = path.StartsWith(prefixUri.AbsolutePath, StringComparison.Ordinal) ? path[prefixUri.AbsolutePath.Length..] : null;
        byte[]? body = null;
        if (context.Request.HttpMethod != "GET" || rest is null) { }
        else if (rest == "latest.json") body = latest;
        // Files are read when asked for, so a file changed after the start no longer matches its
        // manifest entry.
        else if (rest.StartsWith(version + "/", StringComparison.Ordinal) &&
                 files.TryGetValue(Uri.UnescapeDataString(rest[(version.Length + 1)..]), out var local))
            body = File.ReadAllBytes(local);
        context.Response.StatusCode = body is null ? 404 : 200;
        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url} {context.Response.StatusCode}");
        if (body is not null) await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
    }
    catch (Exception ex) when (ex is HttpListenerException or IOException)
    {
        Console.Error.WriteLine(ex.Message);
    }
}

sealed record Manifest(string Version, List<FileEntry> Files);
sealed record FileEntry(string Path, string Sha256, long Size);

static class PrivateKey
{
    public const string Pem = """
        -----BEGIN PRIVATE KEY-----
        MIIEvAIBADANBgkqhkiG9w0BAQEFAASCBKYwggSiAgEAAoIBAQCV/SHmJKxvgM7y
        xwrut+qwFfA5y0gMdrvfaL9xTaxmWkKZ93Yji0YlADtrJt/u9KH5iDA4W9hm0sSr
        oHA8ws98yaWxa2prGTOUgeOdXFedMLP3X+HHpGScnmlXxsow1TeuBqeFFpYeaiVQ
        E0bLHyBVDt9Xe/35JqmnlnN+uTc5ArAsFtM+/405JGGJSCT/8r5hqVtdQXcr75EF
        2c0BD2TJAlhKJoFbtZak9SBQMOHero0KYmJAa6yKWNtAJsLfn/LeX+V6nGsq0O5T
        EIh6/oLk2iRZFOKWaYZND3p593VoOy3VXzWoxWBvtJNZkfu6MVk3xZL1U0dFm0/k
        psNtHk65AgMBAAECggEADLhGRhAdYwnlkwt8Av1sLOF5aU9S5YKywVou5R8ZFCeK
        ryfAODi1GslzoI1QD6HltCWfcEIivqqYdPUi25ZKVhr8Pyj8wgclu44N5XAZuooR
        MxUJrt6DTVB2XtQsHLrSUWL9VTEyizMFhc5SskJqIaiEmpTYd6cWm3CsDAbNVvtg
        9xnb83A1J1qgPxYjC3unKlBW4+Ev5AvMvVNsu07JFVl/n7D+9SoC+xYOBECksoYG
        1N+DRzgG/bPcn7AKA+an8vqy2fBaBuxD3Ie/X/wNAv/sgk1E6VfqwLxrWDb09yVE
        I6Dvej+iUn2T2jjsUHLk+24IhGXQfZJMHpvMjalcoQKBgQDPXfM6AugDYAqlvxx5
        aQ0lfIx1s5ZhMpuh3r1gItqO0s0ZI+lQ9lZ6JZ+q5cRWGxoM5NXcWSQ4ClClvG0M
        3F8D3ZFAMAWhyntY6d3pd8vFrSmqM3xfbA1Fr0rUG7BtnJPVBqGhsJOGynRjFpp8
        374/TnZlcMeoKNUhm4ZXUZopIQKBgQC5KkTIcGdnUpoJdiBnAVQUJMNMrdm7odx3
        2viEq7Mw9ciuw10zPo+cxaq/OD60ztZeTuJVQ5xzWAGbeTpDVHTnHtrk5RuXyPWb
        0qMoYMei8Xv0uLCEeReFAPO8z5uMpzESoJiBdj2amwkeW+JtQhx8s9lrjaN97k2G
        /0z9eiJ6mQKBgCm86ELp6NcdEqeP0uRhD6NW8VKThhYkQI0RLx7VhRYwOdXwk3qX
        SoqlXgDg5GbMZ67mtGD4lECvWtIxHeXzyTAW/bBkug15muAnmmHumdY852D5ofP2
        5Kj9Alu1Awrc9ChxgEDyMI912n1DRG8T/c/yNARw8c7YASYVjrGunA/hAoGAarx0
        3d39nU++P4n6b6YSY3I1qjPk+QX64pQ1AbVAHA7yWduAFBQSENrY7FVtwCgi5kYu
        rdvFia/HbWnaLgm3QatFnwB6gWp0OhiXuKThL4poW89C4Xo0FpVP6xz5m4CdBxHQ
        F4CjTkXkYb2xri2X4kKCKD+DaQo/Ynw0U0FeMrECgYAwWQXHZjebvxTzxvjru3lf
        fAAcsyFrlfw0mv3W9HtqPWdOrgNXrSIH3KW7J7JkTe6u54FrVrktuCX4LHb5y2VE
        iSGLjeMt0NaihX/TnZDPPOJASfBA+/2wH2hYEgZxRUPfCJi6mvvKFkVs2iqa07w4
        6FJCsy2d4/1jbHR0GL5yRA==
        -----END PRIVATE KEY-----
        """;
}
