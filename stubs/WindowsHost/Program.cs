// Stand-in for MAUI's Windows platform host, which this machine does not have (the host is not
// rebuilt): a UI thread, an in-memory SecureStorage, a Launcher that prints the address it is asked
// to open, the boot through MauiProgram.CreateMauiApp(), the page on top shown as text, and the
// user's input taken as typed commands.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using Microsoft.UI.Input;
using VallaVex;

namespace WindowsHost;

public static class Program
{
    static readonly MemorySecureStorage Storage = new();
    static UiThread? _ui;
    static TextWriter _output = Console.Out;

    static Program()
    {
        DispatcherProvider.SetCurrent(new UiDispatcherProvider());
        SetDefault(typeof(SecureStorage), Storage);
        SetDefault(typeof(Launcher), new PrintingLauncher());
    }

    static void SetDefault(Type api, object implementation) =>
        api.GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [implementation]);

    /// <summary>Starts the app at its licence gate, as Windows does.</summary>
    public static void Main() => Run(Console.In, Console.Out);

    /// <summary>
    /// Boots the app on this thread, which becomes its UI thread, and takes commands from
    /// <paramref name="input"/> until <c>quit</c> or its end. <paramref name="firstPage"/>, where
    /// given, opens in place of the App's page.
    /// </summary>
    public static void Run(TextReader input, TextWriter output, Func<Page>? firstPage = null)
    {
        var ui = _ui = new UiThread();
        _output = output;
        var previousContext = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(ui);

        var mauiApp = MauiProgram.CreateMauiApp();
        var application = mauiApp.Services.GetRequiredService<IApplication>();
        var window = (Window)application.CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
        if (firstPage != null)
            window.Page = new NavigationPage(firstPage());
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        var screen = new Screen(window, output);
        screen.Show();

        new Thread(() =>
        {
            for (var line = input.ReadLine(); line != null && line.Trim() != "quit"; line = input.ReadLine())
            {
                var parts = line.Trim().Split(' ', 2);
                var (verb, argument) = (parts[0], parts.Length > 1 ? parts[1] : "");
                if (verb == "wait")
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(argument, CultureInfo.InvariantCulture)));
                else
                    ui.Dispatch(() => screen.Execute(verb, argument));
                ui.Dispatch(screen.Show);
            }
            ui.Stop();
        }) { IsBackground = true }.Start();

        ui.RunUntilStopped(screen.ShowIfPageChanged);
        SynchronizationContext.SetSynchronizationContext(previousContext);
    }

    /// <summary>One loop on the thread that made it, running the work posted to it in order.</summary>
    sealed class UiThread : SynchronizationContext, IDispatcher
    {
        readonly BlockingCollection<Action?> _work = new();
        readonly int _threadId = Environment.CurrentManagedThreadId;

        public bool IsDispatchRequired => Environment.CurrentManagedThreadId != _threadId;

        public override void Post(SendOrPostCallback callback, object? state) => _work.Add(() => callback(state));

        public bool Dispatch(Action action)
        {
            _work.Add(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }

        /// <summary>
        /// Throws, whereas MAUI's platform dispatchers return a working IDispatcherTimer.
        /// </summary>
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException("no dispatcher timer in the host stand-in");

        public void Stop() => _work.Add(null);

        public void RunUntilStopped(Action afterEach)
        {
            for (var work = _work.Take(); work != null; work = _work.Take())
            {
                work();
                afterEach();
            }
        }
    }

    sealed class UiDispatcherProvider : IDispatcherProvider
    {
        public IDispatcher? GetForCurrentThread() => _ui is { IsDispatchRequired: false } ui ? ui : null;
    }

    /// <summary>SecureStorage kept in memory for the process's life: nothing is written to disk.</summary>
    sealed class MemorySecureStorage : ISecureStorage
    {
        readonly ConcurrentDictionary<string, string> _values = new();

        public Task<string?> GetAsync(string key) => Task.FromResult(_values.GetValueOrDefault(key));

        public Task SetAsync(string key, string value)
        {
            _values[key] = value;
            return Task.CompletedTask;
        }

        public bool Remove(string key) => _values.TryRemove(key, out _);

        public void RemoveAll() => _values.Clear();
    }

    /// <summary>
    /// Only prints the address and reports success; MAUI's Launcher asks the operating system to
    /// open it.
    /// </summary>
    sealed class PrintingLauncher : ILauncher
    {
        public Task<bool> OpenAsync(Uri uri)
        {
            _output.WriteLine($"Launcher opens {uri}");
            return Task.FromResult(true);
        }

        /// <summary>
        /// These three throw here, whereas MAUI's Launcher answers them.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => throw new NotSupportedException();
        public Task<bool> OpenAsync(OpenFileRequest request) => throw new NotSupportedException();
        public Task<bool> TryOpenAsync(Uri uri) => throw new NotSupportedException();
    }

    /// <summary>The page on top as text, and the user's commands on it.</summary>
    sealed class Screen(Window window, TextWriter output)
    {
        static readonly MethodInfo SendTapped =
            typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Page? _shown;

        Page Top => window.Page is NavigationPage navigation ? navigation.CurrentPage : window.Page!;

        public void ShowIfPageChanged()
        {
            if (Top != _shown)
                Show();
        }

        public void Show()
        {
            _shown = Top;
            output.WriteLine($"=== {_shown.GetType().Name} ===");
            foreach (var element in Visible(_shown))
            {
                var name = string.IsNullOrEmpty(element.StyleId) ? "" : element.StyleId + ": ";
                var text = element switch
                {
                    Label { Text.Length: > 0 } label => name + label.Text,
                    Entry entry => $"[{name}{(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}]",
                    Button button => $"<{name}{button.Text}>" + (button.IsEnabled ? "" : " (disabled)"),
                    CheckBox box => $"[{(box.IsChecked ? "x" : " ")}] {element.StyleId}",
                    WebView { Source: HtmlWebViewSource html } => "WebView: " + html.Html,
                    WebView { Source: UrlWebViewSource url } => "WebView: " + url.Url,
                    _ => null,
                };
                if (text != null)
                    output.WriteLine(text);
            }
            output.WriteLine();
        }

        static IEnumerable<Element> Visible(Element element)
        {
            if (element is VisualElement { IsVisible: false })
                yield break;
            yield return element;
            foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
                foreach (var descendant in Visible(child))
                    yield return descendant;
        }

        T? Find<T>(Func<T, bool> match) where T : Element =>
            Visible(Top).OfType<T>().FirstOrDefault(match);

        public void Execute(string verb, string argument)
        {
            switch (verb)
            {
                case "type" when Find<Entry>(e => e.StyleId == argument.Split(' ')[0]) is { } entry:
                    entry.Text = argument.Split(' ', 2) is [_, var text] ? text : "";
                    break;
                case "click" when Find<Button>(b => b.StyleId == argument || b.Text == argument) is { IsEnabled: true } button:
                    button.SendClicked();
                    break;
                case "tap" when Find<View>(v => v.StyleId == argument || v is Label { Text: var text } && text == argument) is { } view:
                    for (Element? e = view; e != null; e = e.Parent)
                        if (e is View tappable && tappable.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
                        {
                            SendTapped.Invoke(tap, [tappable, null]);
                            return;
                        }
                    output.WriteLine($"nothing to tap at {argument}");
                    break;
                case "check" when Find<CheckBox>(c => c.StyleId == argument) is { } box:
                    box.IsChecked = !box.IsChecked;
                    break;
                case "back":
                    window.Page!.SendBackButtonPressed();
                    break;
                case "capslock" when argument is "on" or "off":
                    InputKeyboardSource.CapsLockOn = argument == "on";
                    break;
                default:
                    output.WriteLine($"cannot {verb} {argument} here; commands: type NAME TEXT, click NAME|TEXT, tap TEXT, check NAME, back, capslock on|off, wait SECONDS, quit");
                    break;
            }
        }
    }
}
