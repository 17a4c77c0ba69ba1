using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using System;
using System.IO;

namespace VallaVex;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        // Per-user WebView2 user-data folder. Without this, WebView2 picks
        // %LOCALAPPDATA%\<our-exe-name>.exe\EBWebView\ which lives next to our
        // install files. MSIX clean-uninstall then refuses to delete that
        // folder (it's an external neighbour of package-owned files inside
        // the package's file-type association), and the leftover empty
        // directory blocks future installs from that path. WEBVIEW2_USER_DATA_FOLDER
        // tells the runtime to use our own subdirectory under the per-user
        // ApplicationData folder (%AppData%\VallaVex\WebView2), which is
        // outside the install location and uninstall cleans it up cleanly.
        // Setting it here, before CreateBuilder, ensures it's in place before
        // WebView2's bootstrap reads it.
        var userData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "VallaVex", "WebView2");
        // CreateDirectory does nothing if the folder already exists, so running this on every
        // launch is harmless; it throws if the path can't be created, which stops startup.
        Directory.CreateDirectory(userData);
        // Sets the variable only for this process, so each launch has to set it again before any
        // WebView2 starts.
        Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", userData);

        // The handler body is empty, so this mapping currently changes no WebView setting.
        Microsoft.Maui.Handlers.WebViewHandler.Mapper.AppendToMapping("SelnoLiaWebViewConfig", (handler, _) =>
        {
        });

        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        // The second argument is the alias that XAML and code use as FontFamily.
        builder.ConfigureFonts(fonts =>
        {
            fonts.AddFont("Oswald-VariableFont_wght.ttf", "Oswald");
            fonts.AddFont("JetBrainsMono-VariableFont_wght.ttf", "JetBrainsMono");
            fonts.AddFont("Inter-VariableFont.ttf", "Inter");
        });

        return builder.Build();
    }
}
