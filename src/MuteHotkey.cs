/*
 * Keeps one global hotkey registered on the main window's handle and calls the toggle action when
 * Windows reports it. The binding is loaded from a JSON file at construction, edited in a modal
 * capture dialog and written back by Save. Registrations alternate between two ids, so a new
 * combination is registered before the old one is released, and a failed register or write leaves
 * the previous binding active.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Msg.WindowsClient;

sealed class MuteHotkey : IDisposable
{
    const uint NoRepeat = 0x4000;
    const int FirstId = 71;
    const int SecondId = 72;
    readonly HwndSource _source; readonly Action _toggle;
    readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorriDex", "mute-hotkey.json");
    Binding _binding = new(3, 0x4D); // Ctrl+Alt+M by default
    /// <summary>
    /// Id of the live registration, FirstId or SecondId, or 0 when nothing is registered.
    /// </summary>
    int _registered;

    [DllImport("user32.dll")] static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(nint window, int id);

    public MuteHotkey(HwndSource source, Action toggle)
    {
        _source = source; _toggle = toggle;
        // A missing, unreadable or invalid file keeps the default binding.
        try { if (File.Exists(_path) && JsonSerializer.Deserialize<Binding>(File.ReadAllText(_path)) is { } saved && Valid(saved)) _binding = saved; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        _source.AddHook(OnMessage);
        // If registration fails, _registered stays 0 and the dialog reports the binding as
        // unavailable.
        if (_binding.Key != 0 && RegisterHotKey(_source.Handle, FirstId, _binding.Modifiers | NoRepeat, _binding.Key)) _registered = FirstId;
    }

    /// <summary>
    /// Accepts the disabled pair (0,0), or a nonzero Alt/Ctrl/Shift mask with a letter, digit or
    /// F1–F11; for example, (2, 0x7B) and any mask containing bit 8 are rejected.
    /// </summary>
    static bool Valid(Binding binding) =>
        binding == new Binding(0, 0) ||
        (binding.Modifiers is > 0 and <= 7 && binding.Key is (>= 0x41 and <= 0x5A) or (>= 0x30 and <= 0x39) or (>= 0x70 and <= 0x7B)
         && binding.Key != 0x7B);

    nint OnMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // 0x0312 is WM_HOTKEY, and wParam carries the id, so only the current registration
        // triggers the toggle.
        if (message == 0x0312 && _registered != 0 && wParam.ToInt64() == _registered) { handled = true; _toggle(); }
        return 0;
    }

    string? Save(Binding next)
    {
        // Saving the active binding again does nothing, unless it failed to register, in which
        // case it is retried.
        if (next == _binding && _registered != 0) return null;
        // For example, with FirstId live, the new combination is registered as SecondId while
        // FirstId still holds the old one.
        var candidate = _registered == FirstId ? SecondId : FirstId;
        if (next.Key != 0 && !RegisterHotKey(_source.Handle, candidate, next.Modifiers | NoRepeat, next.Key)) return "Windows не смогла назначить сочетание. Возможно, оно уже занято.";
        // The temp file is moved over the target, so a failed write leaves the existing file
        // untouched.
        try { Directory.CreateDirectory(Path.GetDirectoryName(_path)!); File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(next)); File.Move(_path + ".tmp", _path, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (next.Key != 0) UnregisterHotKey(_source.Handle, candidate);
            return "Не удалось сохранить настройки. Старое сочетание не изменилось.";
        }
        // The old id is released only after both the new registration and the file write
        // succeeded.
        if (_registered != 0) UnregisterHotKey(_source.Handle, _registered);
        _binding = next; _registered = next.Key == 0 ? 0 : candidate;
        return null;
    }

    /// <summary>
    /// Codes from 0x70 are function keys, so 0x70 shows as F1 and 0x7A as F11; other keys print as
    /// their character.
    /// </summary>
    static string Display(Binding binding) => binding.Key == 0 ? "Отключён" :
        (((binding.Modifiers & 2) != 0 ? "Ctrl+" : "") + ((binding.Modifiers & 1) != 0 ? "Alt+" : "") + ((binding.Modifiers & 4) != 0 ? "Shift+" : "") +
         (binding.Key >= 0x70 ? $"F{binding.Key - 0x6F}" : ((char)binding.Key).ToString()));

    public void Configure(Window owner)
    {
        var status = new TextBlock { Text = _binding.Key != 0 && _registered == 0
            ? $"{Display(_binding)} недоступен"
            : "Сейчас: " + Display(_binding), TextWrapping = TextWrapping.Wrap };
        var capture = new TextBox { IsReadOnly = true, Margin = new(0, 8, 0, 8), Text = "Нажмите новое сочетание" };
        var save = new Button { Content = "Сохранить", IsEnabled = false };
        var disable = new Button { Content = "Отключить", Margin = new(6, 0, 0, 0) };
        var cancel = new Button { Content = "Отмена", IsCancel = true, Margin = new(6, 0, 0, 0) };
        Binding? candidate = null;
        var dialog = new Window { Owner = owner, Title = "Хоткей микрофона — Гараж", Width = 430, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // A null message means success and closes the dialog; otherwise the error replaces the
        // status text.
        void accept(Binding binding) { var message = Save(binding); if (message is null) dialog.Close(); else status.Text = message; }
        capture.PreviewKeyDown += (_, e) =>
        {
            // Tab and Escape pass through, so focus can move and Escape still reaches the cancel
            // button.
            if (e.Key is Key.Tab or Key.Escape) return;
            e.Handled = true;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift) return;
            // WPF modifier bits match the hotkey flags: Alt 1, Ctrl 2, Shift 4.
            var next = new Binding((uint)Keyboard.Modifiers, (uint)KeyInterop.VirtualKeyFromKey(key));
            if (next.Key == 0 || !Valid(next)) { status.Text = "Используйте Ctrl, Alt или Shift с буквой, цифрой или F1–F11."; candidate = null; save.IsEnabled = false; return; }
            candidate = next; capture.Text = Display(next); save.IsEnabled = true;
        };
        save.Click += (_, _) => { if (candidate != null) accept(candidate); };
        disable.Click += (_, _) => accept(new(0, 0));
        dialog.Content = new StackPanel { Margin = new(16), Children = { status, capture, new StackPanel { Orientation = Orientation.Horizontal, Children = { save, disable, cancel } } } };
        dialog.Loaded += (_, _) => capture.Focus();
        dialog.ShowDialog();
    }

    public void Dispose()
    {
        if (_registered != 0) UnregisterHotKey(_source.Handle, _registered);
        _source.RemoveHook(OnMessage);
    }

    public sealed record Binding(uint Modifiers, uint Key);
}
