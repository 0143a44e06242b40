using System.Net;
using System.Net.Sockets;
using System.Text;
using Msg.WindowsClient.ViewModels;
using Xunit;

namespace Msg.WindowsClient.Tests;

public sealed class MainViewModelTests : IDisposable
{
    readonly HttpListener _server = new();
    readonly string _url;
    int _sends;

    // A loopback messenger API: chat "a" answers its messages after 300 ms, chat "b" at once, and
    // a send takes 600 ms.
    public MainViewModelTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_url);
        _server.Start();
        _ = Task.Run(async () =>
        {
            while (_server.IsListening) { var context = await _server.GetContextAsync(); _ = Task.Run(() => Answer(context)); }
        });
    }

    public void Dispose() => _server.Close();

    async Task Answer(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        var (delay, body) = path switch
        {
            "/v1/auth/login" => (0, """{"accessToken":"t","refreshToken":"r","user":{"id":"u","email":"e","displayName":"U"}}"""),
            "/v1/chats" => (0, """[{"id":"a","title":"A","type":"direct"},{"id":"b","title":"B","type":"direct"}]"""),
            _ when context.Request.HttpMethod == "POST" => (600 * Interlocked.Increment(ref _sends), Message("sent")),
            _ => (path.Contains("/a/") ? 300 : 0, $"[{Message(path.Split('/')[3])}]"),
        };
        await Task.Delay(delay);
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    static string Message(string content) =>
        $$$"""{"id":"{{{content}}}","content":"{{{content}}}","createdAt":"2026-01-01T00:00:00Z","author":{"id":"u","displayName":"U"}}""";

    async Task<MainViewModel> SignedIn()
    {
        var model = new MainViewModel { ServerUrl = _url };
        model.LoginCommand.Execute(null);
        for (var waited = 0; model.Chats.Count < 2 && waited < 5000; waited += 50) await Task.Delay(50);
        return model;
    }

    [Fact]
    public async Task LaterSelectionKeepsItsMessagesWhenAnEarlierLoadEndsLast()
    {
        var model = await SignedIn();

        model.SelectedChat = model.Chats[0];
        model.SelectedChat = model.Chats[1];
        await Task.Delay(800);

        Assert.Equal("b", Assert.Single(model.Messages).Content);
    }

    [Fact]
    public async Task SendGoesOnceAndStaysOutOfAChatSwitchedTo()
    {
        var model = await SignedIn();
        model.SelectedChat = model.Chats[0];
        await Task.Delay(500);

        model.NewMessage = "hello";
        model.SendMessageCommand.Execute(null);
        model.SendMessageCommand.Execute(null);
        model.SelectedChat = model.Chats[1];
        for (var waited = 0; model.NewMessage != "" && waited < 5000; waited += 50) await Task.Delay(50);
        await Task.Delay(700);

        Assert.Equal(1, _sends);
        Assert.Equal("b", Assert.Single(model.Messages).Content);
    }
}
