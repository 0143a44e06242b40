/*
 * Drives the messenger window. The view binds to its properties and commands, and each command
 * runs an async method that calls the API client and fills the observable Chats and Messages
 * collections. Login copies the server URL to the client, signs in and then loads chats, and
 * selecting a chat loads its messages. A counter raised by every message load lets late replies be
 * dropped and lets a send tell whether the view still shows the target chat. Exceptions in these
 * flows are shown in a message box instead of being passed on.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Msg.WindowsClient.Models;
using Msg.WindowsClient.Services;

namespace Msg.WindowsClient.ViewModels;

public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly MessengerApiClient _api = new();
    /// <summary>
    /// Copied into the client only at login, so edits made after that take effect at the next
    /// login.
    /// </summary>
    private string _serverUrl = "https://api.messenger.example";
    private string _email = "";
    private string _password = "";
    private string _newMessage = "";
    private bool _isAuthenticated;
    private bool _isSending;
    /// <summary>
    /// Raised by each message load and compared with a captured value to detect that a newer load
    /// has started.
    /// </summary>
    private int _messagesLoad;
    private ChatDto? _selectedChat;

    public ObservableCollection<ChatDto> Chats { get; } = new();
    public ObservableCollection<MessageDto> Messages { get; } = new();
    public MainViewModel()
    {
        // AsyncCommand always reports that it can execute, so the send method guards against
        // overlapping runs itself.
        LoginCommand = new AsyncCommand(LoginAsync);
        RefreshChatsCommand = new AsyncCommand(LoadChatsAsync);
        SendMessageCommand = new AsyncCommand(SendMessageAsync);
    }

    public string ServerUrl { get => _serverUrl; set => Set(ref _serverUrl, value); }
    public string Email { get => _email; set => Set(ref _email, value); }
    public string Password { get => _password; set => Set(ref _password, value); }
    public string NewMessage { get => _newMessage; set => Set(ref _newMessage, value); }
    public bool IsAuthenticated { get => _isAuthenticated; private set => Set(ref _isAuthenticated, value); }

    public ChatDto? SelectedChat
    {
        get => _selectedChat;
        // Loading starts only when the selection actually changes to a non-null chat. It is
        // fire-and-forget; only the latest load fills Messages.
        set { if (Set(ref _selectedChat, value) && value is not null) _ = LoadMessagesAsync(); }
    }

    public ICommand LoginCommand { get; }
    public ICommand RefreshChatsCommand { get; }
    public ICommand SendMessageCommand { get; }

    private async Task LoginAsync()
    {
        try
        {
            _api.ServerUrl = ServerUrl;
            // If login fails, IsAuthenticated stays unchanged and the error is shown.
            await _api.LoginAsync(Email, Password);
            IsAuthenticated = true;
            await LoadChatsAsync();
        }
        catch (Exception exception) { Error(exception); }
    }

    private async Task LoadChatsAsync()
    {
        try
        {
            var chats = await _api.GetChatsAsync();
            Chats.Clear();
            // A chat with a null title is replaced by a copied record with a fixed placeholder
            // title; the server's record is not changed.
            foreach (ChatDto chat in chats) Chats.Add(chat with { Title = chat.Title ?? "Без названия" });
        }
        catch (Exception exception) { Error(exception); }
    }

    private async Task LoadMessagesAsync()
    {
        if (SelectedChat is null) return;
        // Example: selecting chat A and then chat B quickly gives loads 1 and 2. If A's reply
        // arrives last, 1 no longer matches 2 and that reply is dropped.
        int load = ++_messagesLoad;
        try
        {
            // SelectedChat is read before the await, so the id belongs to the selection that
            // started this load.
            var messages = await _api.GetMessagesAsync(SelectedChat.Id);
            if (load != _messagesLoad) return;
            Messages.Clear();
            // The server list is added in reverse, so its last item comes first in Messages.
            foreach (MessageDto message in messages.AsEnumerable().Reverse()) Messages.Add(message);
        }
        catch (Exception exception) { Error(exception); }
    }

    private async Task SendMessageAsync()
    {
        // Does nothing while a send is running, when no chat is selected, or when the text is
        // blank.
        if (_isSending || SelectedChat is null || string.IsNullOrWhiteSpace(NewMessage)) return;
        _isSending = true;
        // Captures the load counter before the await so that a later chat switch can be detected
        // afterwards.
        int load = _messagesLoad;
        try
        {
            // The message returned by the server is appended only after the send succeeds, and
            // only while Messages still shows the chat it was sent to. On failure NewMessage is
            // kept, so the text is not lost.
            MessageDto sent = await _api.SendMessageAsync(SelectedChat.Id, NewMessage.Trim());
            if (load == _messagesLoad) Messages.Add(sent);
            NewMessage = "";
        }
        catch (Exception exception) { Error(exception); }
        finally { _isSending = false; }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Returns false and raises no event when the value is equal. Records compare by value, so
    /// reselecting an equal chat does not reload its messages.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    /// <summary>
    /// Shows only the exception message, without its type or inner exceptions.
    /// </summary>
    private static void Error(Exception e)
        => MessageBox.Show(e.Message, "MSG", MessageBoxButton.OK, MessageBoxImage.Error);
}

internal sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> _execute;
    public AsyncCommand(Func<Task> execute) => _execute = execute;
    /// <summary>
    /// The accessors do nothing, so the view never re-queries CanExecute.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    /// <summary>
    /// async void: an exception escaping _execute would not reach the caller, but the three wrapped
    /// methods catch every exception themselves.
    /// </summary>
    public async void Execute(object? parameter) => await _execute();
}
