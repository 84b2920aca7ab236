namespace Talletix.Panels;

/// <summary>Kinds of node in the workflow flow graph; each kind has its own colour.</summary>
public enum FlowNodeType { Trigger, Script, Queue, Worker, Tool, View }

/// <summary>State of one step segment of a playback run.</summary>
public enum StepSegmentStatus { Pending, Running, Success, Failed, Skipped }

/// <summary>How a script file is used in the workspace, as the usage analyzer classifies it.</summary>
public enum ScriptUsageRoleKind { Unclassified, ManualEntrypoint, EventScript, QueueWorker, ToolBacked, ReviewAction, Diagnostic, Internal }

/// <summary>Where the scripting-support export writes its outputs. Names match the dialog's tags.</summary>
public enum ScriptingSupportDestination { Clipboard, AppFolder, CurrentWorkspace }

/// <summary>The files the scripting-support export can produce.</summary>
public enum ScriptingSupportOutput { TypeScriptDefinitions, LuaGuide, JanetGuide, ApiManifest, WorkspaceInstructions, TsConfig, BuildScript, PackageJson }

/// <summary>Which part of the queue console gets focus when it opens.</summary>
public enum QueueConsoleInitialFocus { Auto, Pending, Attention, DeadLetter }

/// <summary>The ledger item list's quick filters; several may be combined.</summary>
[Flags]
public enum WorkflowLedgerItemQuickFilter { None = 0, Running = 1, Leased = 2, RetryReady = 4, Problems = 8, Terminal = 16 }
