using System.Text.Json;
using System.Windows;
using AvalonDock.Layout;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Data;
using Talletix.Mcp.Resources;
using Talletix.Panels;
using Talletix.Scripting;

namespace Talletix;

/// <summary>
/// Script editor documents (workspace files and scratchpads), restoring the saved layout and tabs,
/// and the scripting-support file export.
/// </summary>
public partial class MainWindow
{
    private int _scratchpadCount;

    /// <summary>Opens a script file in an editor tab, or activates its tab when it is open already.</summary>
    private void OpenScriptFile(string filePath)
    {
        var key = Path.GetFullPath(filePath);
        if (_openScriptDocuments.TryGetValue(key, out var open))
        {
            open.IsActive = true;
            return;
        }

        var editor = CreateScriptEditor();
        editor.LoadScript(new ScriptFile(key), _currentWorkspace);
        AddScriptDocument(key, Path.GetFileName(key), editor);
        _checklistService.SetFlag("Checklist_ScriptEditorOpened");
    }

    private void OpenNewScratchpad() => OpenScratchpadWithContent("Scratchpad", null);

    /// <summary>Opens an unsaved JavaScript scratchpad; content, when given, replaces the template.</summary>
    private void OpenScratchpadWithContent(string title, string? content)
    {
        var number = ++_scratchpadCount;
        var editor = CreateScriptEditor();
        editor.NewScratchpad($"scratchpad{number}.js", _currentWorkspace);
        if (content != null)
            editor.Editor.Text = content;
        AddScriptDocument("scratchpad_" + number, title, editor);
        _checklistService.SetFlag("Checklist_ScriptEditorOpened");
    }

    private StandaloneScriptEditor CreateScriptEditor() => new()
    {
        AppSettings = _appSettings,
        GetScriptContext = () => _scriptContextFactory.Create(),
        TaskManager = _scriptTaskManager,
        EngineRegistry = _services.GetRequiredService<ScriptLanguageEngineRegistry>(),
        NotificationService = _notificationService,
        PromiseTimeoutMinutes = _scriptTaskManager.PromiseTimeoutMinutes,
    };

    /// <summary>
    /// Adds the editor as a document of the first document pane. Closing asks to save unsaved
    /// changes; a saved file's name becomes the tab title.
    /// </summary>
    private void AddScriptDocument(string key, string title, StandaloneScriptEditor editor)
    {
        var document = new LayoutDocument { Title = title, ContentId = key, Content = editor, CanClose = true };
        editor.FileSaved += (_, _) => document.Title = editor.ScriptFile?.Name ?? title;
        document.Closing += (_, e) => e.Cancel = !editor.PromptSaveIfDirty();
        document.Closed += (_, _) =>
        {
            editor.StopExecution();
            _openScriptDocuments.Remove(key);
        };
        FindDocumentPane()?.Children.Add(document);
        document.IsActive = true;
        _openScriptDocuments[key] = document;
    }

    /// <summary>
    /// Restores the saved layout and browser tabs from the workspace state file; without one, or
    /// when that fails, the panes still get their content and a blank tab opens.
    /// </summary>
    private async void LoadWorkspaceState()
    {
        _workspaceSyncService.Initialize(DockingManager, GetContentForContentId, RegisterAnchorable);
        try
        {
            // Null on the first start: the window's own layout stays and a blank tab opens.
            var workspaceState = WorkspaceManager.Load();
            _loadedWorkspaceState = workspaceState;
            if (workspaceState != null)
                _workspaceSyncService.ApplyToLayout(workspaceState);
            RefreshAnchorableReferences();
            EnsurePaneContent();
            var tabs = workspaceState?.Tabs ?? [];
            await RestoreTabsFromStateAsync(tabs);
            _tabSyncService.SetPaneAssignments(tabs
                .Where(t => !string.IsNullOrEmpty(t.Id))
                .GroupBy(t => t.Id)
                .ToDictionary(g => g.Key, g => g.First().DocumentPaneIndex));
        }
        catch (Exception ex)
        {
            AppendToConsole("WARN", "[Workspace] Saved layout could not be restored: " + ex.Message);
            EnsurePaneContent();
            try { await RestoreTabsFromStateAsync([]); }
            catch (Exception tabError) { AppendToConsole("ERROR", "[Browser] " + tabError.Message); }
        }
        _tabSyncService.SyncToLayout();
    }

    /// <summary>
    /// Writes the chosen scripting-support files (API declarations and guides, the API manifest,
    /// workspace instructions and a TypeScript build scaffold) to the workspace or the app folder,
    /// or copies the one chosen file to the clipboard.
    /// </summary>
    private void GenerateScriptingSupportFiles()
    {
        var dialog = new ScriptingSupportExportDialog(_currentWorkspace != null) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.SelectedOutputs.Count == 0)
            return;

        var files = dialog.SelectedOutputs.Select(ScriptingSupportFile).ToList();
        if (dialog.Destination == ScriptingSupportDestination.Clipboard)
        {
            Clipboard.SetText(files[0].Content);
            AppendToConsole("INFO", $"[Scripting Support] {files[0].Name} copied to the clipboard");
            return;
        }

        var folder = dialog.Destination == ScriptingSupportDestination.CurrentWorkspace && _currentWorkspace != null
            ? _currentWorkspace.RootPath
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripting-support");
        Directory.CreateDirectory(folder);
        foreach (var (name, content) in files)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            AppendToConsole("INFO", "[Scripting Support] Written: " + path);
        }
    }

    private static (string Name, string Content) ScriptingSupportFile(ScriptingSupportOutput output) => output switch
    {
        ScriptingSupportOutput.TypeScriptDefinitions => ("talletix.d.ts", TypeScriptGenerator.GenerateWithFullDocs()),
        ScriptingSupportOutput.LuaGuide => ("talletix-lua-guide.md", ApiGuideGenerator.GenerateLuaGuide()),
        ScriptingSupportOutput.JanetGuide => ("talletix-janet-guide.md", ApiGuideGenerator.GenerateJanetGuide()),
        ScriptingSupportOutput.ApiManifest => ("talletix-api.json", JsonSerializer.Serialize(
            ApiRegistry.GetAllMethods().Select(m => new { name = "g." + m.FullName, signature = m.ToSignatureString(), description = m.Description }),
            new JsonSerializerOptions { WriteIndented = true })),
        ScriptingSupportOutput.WorkspaceInstructions => ("TALLETIX.md",
            "# Talletix workspace\n\nScripts live in scripts/ and run with the global `g` (see talletix.d.ts and the language guides). " +
            "Workflows are folders under workflows/ with their own scripts/, events.json, queues.json, tools.json and views/. " +
            "Write scripts in JavaScript (.js), Lua (.lua) or Janet (.janet); TypeScript sources in src/ build to scripts/ with `npm run build`.\n"),
        ScriptingSupportOutput.TsConfig => ("tsconfig.json",
            "{\n  \"compilerOptions\": { \"target\": \"ES2020\", \"module\": \"none\", \"strict\": true, \"outDir\": \"scripts\", \"rootDir\": \"src\" },\n  \"include\": [\"src/**/*.ts\", \"talletix.d.ts\"]\n}\n"),
        ScriptingSupportOutput.BuildScript => ("build.mjs",
            "import { execSync } from 'node:child_process';\n// Compiles src/*.ts to scripts/*.js with the workspace tsconfig.json.\nexecSync('npx tsc -p tsconfig.json', { stdio: 'inherit' });\n"),
        _ => ("package.json",
            "{\n  \"private\": true,\n  \"scripts\": { \"build\": \"node build.mjs\" },\n  \"devDependencies\": { \"typescript\": \"^5.0.0\" }\n}\n"),
    };
}
