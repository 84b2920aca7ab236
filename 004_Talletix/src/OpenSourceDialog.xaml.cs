/*
 * Shows a dialog that lists bundled third-party libraries with their version, license and project
 * link. The list is built again each time the window is created. Clicking a link opens its address
 * with the shell's default handler, and the close button simply closes the window.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace Talletix;

public partial class OpenSourceDialog : Window
{
    public OpenSourceDialog()
    {
        InitializeComponent();
        // Binds the library list as the items source, with one OpenSourceEntry per row supplying
        // Name, Version, License and Url.
        LibraryList.ItemsSource = GetLibraries();
    }

    /// <summary>
    /// Returns a new list on every call through a collection expression, so adding a library only
    /// needs one more line here.
    /// </summary>
    private static List<OpenSourceEntry> GetLibraries() =>
    [
        new("AvalonEdit",              "6.3.1",        "MIT",                  "https://github.com/icsharpcode/AvalonEdit"),
        new("AvalonDock",              "4.72.1",       "MS-PL",                "https://github.com/Dirkster99/AvalonDock"),
        new("Esprima",                 "3.0.5",        "BSD-3-Clause",         "https://github.com/sebastienros/esprima-dotnet"),
        new("Jint",                    "4.6.3",        "BSD-2-Clause",         "https://github.com/sebastienros/jint"),
        new("LiteDB",                  "5.0.21",       "MIT",                  "https://github.com/litedb-org/LiteDB"),
        new("LiteQueue",               "1.3.0",        "MIT",                  "https://www.nuget.org/packages/LiteQueue"),
        new("LuaCSharp",               "0.5.1",        "MIT",                  "https://github.com/nuskey8/Lua-CSharp"),
        new("Lucene.NET",              "4.8.0-beta",   "Apache-2.0",           "https://github.com/apache/lucenenet"),
        new("Markdig",                 "0.45.0",       "BSD-2-Clause",         "https://github.com/xoofx/markdig"),
        new("MdXaml",                  "1.27.0",       "MIT",                  "https://github.com/whistyun/MdXaml"),
        new("Microsoft.Web.WebView2",  "1.0.3065",     "BSD",                  "https://www.nuget.org/packages/Microsoft.Web.WebView2"),
        new("ModelContextProtocol",    "1.1.0",        "MIT",                  "https://github.com/modelcontextprotocol/csharp-sdk"),
        new("Newtonsoft.Json",         "13.0.3",       "MIT",                  "https://github.com/JamesNK/Newtonsoft.Json"),
        new("OllamaSharp",             "5.4.16",       "MIT",                  "https://github.com/awaescher/OllamaSharp"),
        new("ReverseMarkdown",         "5.2.0",        "MIT",                  "https://github.com/mysticmind/reversemarkdown-net"),
        new("Robots.Txt.Parser",       "1.0.0-rc8",    "MIT",                  "https://www.nuget.org/packages/Robots.Txt.Parser"),
        new("SkiaSharp",               "3.119.2",      "MIT",                  "https://github.com/mono/SkiaSharp"),
        new("System.Reactive",         "6.1.0",        "MIT",                  "https://github.com/dotnet/reactive"),
        new("Tesseract",               "5.2.0",        "Apache-2.0",           "https://github.com/charlesw/tesseract"),
    ];

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute = true is needed on .NET Core and later, because otherwise Process.Start
        // tries to run the URL as an executable file and fails.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        // Marks the navigation as handled so the hyperlink does not also try to navigate inside
        // the window.
        e.Handled = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

/// <summary>
/// An immutable positional record with value equality, holding one listed library's details.
/// </summary>
public record OpenSourceEntry(string Name, string Version, string License, string Url);
