/*
 * Holds a fixed catalogue of help articles and script examples and serves it to callers as lists,
 * lookups and text searches, reading each item's body from a resource embedded in the running
 * assembly. The two static lists are the only source of items, and every list-returning method
 * builds a new list from them, so callers cannot change the catalogue through a result. Article
 * bodies are read once per id, and example bodies once per id and language, then kept in
 * dictionaries owned by the instance, so a second HelpService reads the resources again. Article
 * search can force bodies to load, while example search looks only at the catalogue fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Talletix.Services
{
	/// <summary>Service for loading and searching in-app help articles and script examples.</summary>
	public class HelpService
	{
		/// <summary>
		/// Static catalogue shared by every HelpService instance and built once, when the class is
		/// first used. Other methods match entries by Id with exact, case-sensitive comparison, and
		/// GetArticle returns the first match, so a repeated Id would hide the later entry. Each
		/// BaseResourceName here is the full manifest resource name, including the .md extension,
		/// unlike the example list further down, which stores names without an extension.
		/// </summary>
		private static readonly List<HelpArticle> _articles = new()
		{
			// Concepts
			new HelpArticle
			{
				// Ids are the keys for GetArticle, LoadArticleContent and the content cache, and
				// other entries point at them through RelatedArticles; for example, "mcp-overview"
				// lists "security-model". Nothing in this class checks those cross-references, so
				// renaming an Id means editing every list that names it. GetArticlesForPane
				// compares RelatedPanes strings exactly, so "searchIndex" and "searchindex" would
				// count as different panes.
				Id = "security-model",
				Title = "Security Model",
				Category = "concepts",
				Description = "How Talletix protects you: tool approval, domain whitelisting, audit logging, secret encryption, and more.",
				BaseResourceName = "Talletix.Help.concepts.security_model.md",
				RelatedPanes = ["secrets", "mcphistory"],
				RelatedArticles = ["mcp-overview", "set-up-mcp", "dashboard-api", "automation-mode"]
			},
			new HelpArticle
			{
				Id = "workspaces",
				Title = "Workspaces",
				Category = "concepts",
				Description = "Organize scripts, data stores, queues, and search indexes in self-contained project folders.",
				BaseResourceName = "Talletix.Help.concepts.workspaces.md",
				RelatedPanes = ["workspace", "searchIndex", "store", "queues", "queueprocessor"],
				RelatedArticles = ["create-workspace", "scripting", "workflows-concept"]
			},
			new HelpArticle
			{
				Id = "scripting",
				Title = "Scripting",
				Category = "concepts",
				Description = "Write JavaScript, Lua, or Janet scripts to control the browser, collect data, and automate workflows.",
				BaseResourceName = "Talletix.Help.concepts.scripting.md",
				RelatedPanes = ["console", "taskmanager"],
				RelatedArticles = ["write-first-script", "workspaces"]
			},
			new HelpArticle
			{
				Id = "mcp-overview",
				Title = "MCP Integration",
				Category = "concepts",
				Description = "Connect AI tools like Claude Code to control the browser via the Model Context Protocol.",
				BaseResourceName = "Talletix.Help.concepts.mcp_overview.md",
				RelatedPanes = ["mcphistory", "llminsight", "terminal"],
				RelatedArticles = ["set-up-mcp", "dashboard-api", "ai-setup-guide", "security-model"]
			},
			// How-to
			new HelpArticle
			{
				Id = "write-first-script",
				Title = "Write Your First Script",
				Category = "how-to",
				Description = "Step-by-step guide to writing and running your first browser automation script.",
				BaseResourceName = "Talletix.Help.how_to.write_first_script.md",
				RelatedPanes = ["console"],
				RelatedArticles = ["scripting", "create-workspace"]
			},
			new HelpArticle
			{
				Id = "create-workspace",
				Title = "Create a Workspace",
				Category = "how-to",
				Description = "Set up a workspace folder to organize scripts, store data, and configure event triggers.",
				BaseResourceName = "Talletix.Help.how_to.create_workspace.md",
				RelatedPanes = ["workspace"],
				RelatedArticles = ["workspaces", "write-first-script"]
			},
			new HelpArticle
			{
				Id = "set-up-mcp",
				Title = "Set Up MCP",
				Category = "how-to",
				Description = "Enable the MCP server and connect Claude Code or other AI clients to control the browser.",
				BaseResourceName = "Talletix.Help.how_to.set_up_mcp.md",
				RelatedPanes = ["mcphistory", "terminal"],
				RelatedArticles = ["mcp-overview", "dashboard-api", "security-model", "ai-setup-guide"]
			},
			new HelpArticle
			{
				Id = "dashboard-api",
				Title = "Dashboard API",
				Category = "how-to",
				Description = "Expose read-only Talletix status, worker, queue, run, and SSE updates to private-network observers.",
				BaseResourceName = "Talletix.Help.how_to.dashboard_api.md",
				RelatedPanes = ["workspace", "queues", "queueprocessor", "taskmanager"],
				RelatedArticles = ["mcp-overview", "set-up-mcp", "security-model", "workflow-management", "queue-workers"]
			},
			new HelpArticle
			{
				Id = "automation-mode",
				Title = "Automation Mode",
				Category = "how-to",
				Description = "Launch Talletix for automated tests with isolated WebView2 state, CDP, and token-protected test-control endpoints.",
				BaseResourceName = "Talletix.Help.how_to.automation_mode.md",
				RelatedPanes = ["terminal"],
				RelatedArticles = ["dashboard-api", "browser-basics", "multi-tab-workflows", "set-up-mcp"]
			},
			new HelpArticle
			{
				Id = "ai-setup-guide",
				Title = "AI Setup Guide",
				Category = "how-to",
				Description = "Choose between CLI AI tools in the terminal or running local LLMs with Ollama or LlamaSharp.",
				BaseResourceName = "Talletix.Help.how_to.ai_setup_guide.md",
				RelatedPanes = ["llminsight", "terminal"],
				RelatedArticles = ["mcp-overview", "set-up-mcp"]
			},
			// Browser basics
			new HelpArticle
			{
				Id = "browser-basics",
				Title = "Browser Basics",
				Category = "concepts",
				Description = "Navigate pages, read content, interact with elements, and manage tabs from scripts.",
				BaseResourceName = "Talletix.Help.concepts.browser_basics.md",
				RelatedPanes = [],
				RelatedArticles = ["write-first-script", "scripting"]
			},
			new HelpArticle
			{
				Id = "wait-strategies",
				Title = "Wait Strategies",
				Category = "how-to",
				Description = "Wait for elements, DOM changes, or network requests before interacting with the page.",
				BaseResourceName = "Talletix.Help.how_to.wait_strategies.md",
				RelatedPanes = ["console"],
				RelatedArticles = ["scripting", "write-first-script"]
			},
			new HelpArticle
			{
				Id = "event-triggers",
				Title = "Event Triggers",
				Category = "how-to",
				Description = "Auto-run scripts when pages load, tabs open, or URLs match a pattern.",
				BaseResourceName = "Talletix.Help.how_to.event_triggers.md",
				RelatedPanes = ["workspace", "taskmanager"],
				RelatedArticles = ["workspaces", "scripting", "workflows-concept"]
			},
			new HelpArticle
			{
				Id = "multi-tab-workflows",
				Title = "Multi-Tab Workflows",
				Category = "how-to",
				Description = "Open multiple tabs, switch between them, and coordinate cross-tab automation.",
				BaseResourceName = "Talletix.Help.how_to.multi_tab_workflows.md",
				RelatedPanes = [],
				RelatedArticles = ["scripting", "write-first-script"]
			},
			// Data & Queues
			new HelpArticle
			{
				Id = "store-basics",
				Title = "Store Basics",
				Category = "how-to",
				Description = "Save, retrieve, and search JSON documents in the workspace document store.",
				BaseResourceName = "Talletix.Help.how_to.store_basics.md",
				RelatedPanes = ["store", "workspace"],
				RelatedArticles = ["workspaces", "create-workspace"]
			},
			new HelpArticle
			{
				Id = "queue-basics",
				Title = "Queue Basics",
				Category = "how-to",
				Description = "Batch process work items with enqueue, dequeue, commit, and retry.",
				BaseResourceName = "Talletix.Help.how_to.queue_basics.md",
				RelatedPanes = ["queues", "workspace"],
				RelatedArticles = ["queue-workers", "workspaces"]
			},
			new HelpArticle
			{
				Id = "queue-workers",
				Title = "Queue Workers",
				Category = "how-to",
				Description = "Process queue items in parallel with concurrent browser tab workers.",
				BaseResourceName = "Talletix.Help.how_to.queue_workers.md",
				RelatedPanes = ["queues", "queueprocessor", "taskmanager"],
				RelatedArticles = ["queue-basics", "workspaces", "workflows-concept"]
			},
			new HelpArticle
			{
				Id = "search-index",
				Title = "Search Index",
				Category = "how-to",
				Description = "Full-text search with Lucene: index content, query with boolean operators, wildcards, and fuzzy matching.",
				BaseResourceName = "Talletix.Help.how_to.search_index.md",
				RelatedPanes = ["searchIndex", "workspace"],
				RelatedArticles = ["workspaces", "store-basics"]
			},
			// Browser scripting
			new HelpArticle
			{
				Id = "error-handling",
				Title = "Error Handling",
				Category = "how-to",
				Description = "The [result, err] tuple pattern, common error categories, and script cancellation.",
				BaseResourceName = "Talletix.Help.how_to.error_handling.md",
				RelatedPanes = ["console"],
				RelatedArticles = ["write-first-script", "debugging-scripts"]
			},
			new HelpArticle
			{
				Id = "debugging-scripts",
				Title = "Debugging Scripts",
				Category = "how-to",
				Description = "Set breakpoints, step through code, inspect variables, and evaluate expressions.",
				BaseResourceName = "Talletix.Help.how_to.debugging_scripts.md",
				RelatedPanes = ["console", "taskmanager"],
				RelatedArticles = ["error-handling", "write-first-script"]
			},
			new HelpArticle
			{
				Id = "network-capture",
				Title = "Network Capture",
				Category = "how-to",
				Description = "Capture HTTP traffic, search by URL and status, read response bodies, and wait for requests.",
				BaseResourceName = "Talletix.Help.how_to.network_capture.md",
				RelatedPanes = ["history"],
				RelatedArticles = ["wait-strategies", "page-inspection"]
			},
			new HelpArticle
			{
				Id = "page-inspection",
				Title = "Page Inspection",
				Category = "how-to",
				Description = "Read page structure, extract text, get element attributes, and convert HTML to Markdown.",
				BaseResourceName = "Talletix.Help.how_to.page_inspection.md",
				RelatedPanes = ["console"],
				RelatedArticles = ["network-capture", "wait-strategies", "error-handling"]
			},
			new HelpArticle
			{
				Id = "console",
				Title = "Console",
				Category = "how-to",
				Description = "View script output, system messages, and error logs in the Console pane.",
				BaseResourceName = "Talletix.Help.how_to.console.md",
				RelatedPanes = ["console"],
				RelatedArticles = ["write-first-script", "error-handling"]
			},
			new HelpArticle
			{
				Id = "command-palette",
				Title = "Command Palette",
				Category = "how-to",
				Description = "Find and run any command instantly with Ctrl+K search.",
				BaseResourceName = "Talletix.Help.how_to.command_palette.md",
				RelatedPanes = [],
				RelatedArticles = ["browser-basics"]
			},
			new HelpArticle
			{
				Id = "history",
				Title = "History",
				Category = "how-to",
				Description = "Browse navigation timeline and captured HTTP traffic in the History pane.",
				BaseResourceName = "Talletix.Help.how_to.history.md",
				RelatedPanes = ["history"],
				RelatedArticles = ["network-capture", "browser-basics"]
			},
			new HelpArticle
			{
				Id = "screenshots",
				Title = "Screenshots",
				Category = "how-to",
				Description = "Capture the viewport, a specific element, or the full scrollable page from scripts.",
				BaseResourceName = "Talletix.Help.how_to.screenshots.md",
				RelatedPanes = ["console"],
				RelatedArticles = ["page-inspection"]
			},
			new HelpArticle
			{
				Id = "robots-compliance",
				Title = "Robots.txt Compliance",
				Category = "how-to",
				Description = "How Talletix respects robots.txt rules for scripted automation.",
				BaseResourceName = "Talletix.Help.how_to.robots_compliance.md",
				RelatedPanes = ["console"],
				RelatedArticles = ["security-model"]
			},
			new HelpArticle
			{
				Id = "layout-and-panes",
				Title = "Layout & Panes",
				Category = "how-to",
				Description = "Arrange browser tabs in split panes, control panel visibility, and simulate viewports.",
				BaseResourceName = "Talletix.Help.how_to.layout_and_panes.md",
				RelatedPanes = [],
				RelatedArticles = ["multi-tab-workflows", "browser-basics"]
			},
			new HelpArticle
			{
				Id = "llm-scripting",
				Title = "LLM Scripting",
				Category = "how-to",
				Description = "Send prompts to AI models, analyze images with vision, and list installed models from scripts.",
				BaseResourceName = "Talletix.Help.how_to.llm_scripting.md",
				RelatedPanes = ["llminsight"],
				RelatedArticles = ["ai-setup-guide"]
			},
			new HelpArticle
			{
				Id = "http-intercept",
				Title = "HTTP Intercept",
				Category = "how-to",
				Description = "Intercept, inspect, modify, and mock HTTP requests before they leave the browser.",
				BaseResourceName = "Talletix.Help.how_to.http_intercept.md",
				RelatedPanes = ["intercept"],
				RelatedArticles = ["http-client", "network-capture", "http-requests"]
			},
			new HelpArticle
			{
				Id = "http-client",
				Title = "HTTP Client",
				Category = "how-to",
				Description = "Replay and modify captured HTTP requests with the built-in HTTP client.",
				BaseResourceName = "Talletix.Help.how_to.http_client.md",
				RelatedPanes = ["httpclient"],
				RelatedArticles = ["http-intercept", "network-capture", "http-requests"]
			},
			new HelpArticle
			{
				Id = "http-requests",
				Title = "HTTP Requests & Secrets",
				Category = "how-to",
				Description = "Call REST APIs, send POST data, and use encrypted secrets for authentication.",
				BaseResourceName = "Talletix.Help.how_to.http_requests.md",
				RelatedPanes = ["secrets"],
				RelatedArticles = ["security-model", "network-capture", "http-intercept", "http-client"]
			},
			new HelpArticle
			{
				Id = "text-to-speech",
				Title = "Text-to-Speech",
				Category = "how-to",
				Description = "Read text aloud using Windows Speech Synthesis with configurable voice and speed.",
				BaseResourceName = "Talletix.Help.how_to.text_to_speech.md",
				RelatedPanes = ["console"],
				RelatedArticles = ["llm-scripting"]
			},
			new HelpArticle
			{
				Id = "ocr",
				Title = "OCR",
				Category = "how-to",
				Description = "Extract text from images and non-DOM content using optical character recognition.",
				BaseResourceName = "Talletix.Help.how_to.ocr.md",
				RelatedPanes = ["console"],
				RelatedArticles = ["screenshots", "page-inspection"]
			},
			new HelpArticle
			{
				Id = "clipboard-and-utilities",
				Title = "Clipboard & Utilities",
				Category = "how-to",
				Description = "Copy text, store script variables, and visually highlight elements on the page.",
				BaseResourceName = "Talletix.Help.how_to.clipboard_and_utilities.md",
				RelatedPanes = ["console"],
				RelatedArticles = ["page-inspection", "debugging-scripts"]
			},
			new HelpArticle
			{
				Id = "secrets-management",
				Title = "Secrets Management",
				Category = "how-to",
				Description = "Store encrypted API keys and tokens, use them in scripts, and understand MCP security restrictions.",
				BaseResourceName = "Talletix.Help.how_to.secrets_management.md",
				RelatedPanes = ["secrets"],
				RelatedArticles = ["security-model", "http-requests", "postgres-basics", "mongodb-basics", "s3-basics"]
			},
			new HelpArticle
			{
				Id = "task-manager",
				Title = "Task Manager",
				Category = "how-to",
				Description = "Monitor running scripts, view per-task logs, search across tasks, and diagnose worker, MCP, and event-triggered executions.",
				BaseResourceName = "Talletix.Help.how_to.task_manager.md",
				RelatedPanes = ["taskmanager"],
				RelatedArticles = ["scripting", "debugging-scripts", "event-triggers", "queue-workers", "custom-mcp-tools"]
			},
			new HelpArticle
			{
				Id = "custom-mcp-tools",
				Title = "Custom MCP Tools",
				Category = "how-to",
				Description = "Define workspace tools in tools.json that AI clients can call via MCP.",
				BaseResourceName = "Talletix.Help.how_to.custom_mcp_tools.md",
				RelatedPanes = ["workspace", "mcphistory"],
				RelatedArticles = ["mcp-overview", "set-up-mcp", "workspaces", "workflows-concept"]
			},
			new HelpArticle
			{
				Id = "queue-processor",
				Title = "Queue Processor",
				Category = "how-to",
				Description = "Process queue items visually with custom views, columns, keyboard-driven action buttons, and multi-tab review mode.",
				BaseResourceName = "Talletix.Help.how_to.queue_processor.md",
				RelatedPanes = ["queueprocessor", "queues"],
				RelatedArticles = ["queue-basics", "queue-workers", "workflows-concept"]
			},
			new HelpArticle
			{
				Id = "mcp-audit",
				Title = "MCP History",
				Category = "how-to",
				Description = "Browse the audit log of all MCP tool calls, filter errors, and export for review.",
				BaseResourceName = "Talletix.Help.how_to.mcp_audit.md",
				RelatedPanes = ["mcphistory"],
				RelatedArticles = ["mcp-overview", "security-model", "set-up-mcp"]
			},
			new HelpArticle
			{
				Id = "terminal",
				Title = "Terminal",
				Category = "how-to",
				Description = "Use the embedded shell terminal with workspace-aware working directory.",
				BaseResourceName = "Talletix.Help.how_to.terminal.md",
				RelatedPanes = ["terminal"],
				RelatedArticles = ["mcp-overview", "set-up-mcp"]
			},
			new HelpArticle
			{
				Id = "workflows-concept",
				Title = "Workflows",
				Category = "concepts",
				Description = "Organize automation into named workflows with scoped triggers, workers, tools, and views.",
				BaseResourceName = "Talletix.Help.concepts.workflows.md",
				RelatedPanes = ["workspace"],
				RelatedArticles = ["workspaces", "event-triggers", "queue-workers", "custom-mcp-tools"]
			},
			new HelpArticle
			{
				Id = "workflow-management",
				Title = "Workflow Management",
				Category = "how-to",
				Description = "Create, activate, export, and manage named workflows within a workspace.",
				BaseResourceName = "Talletix.Help.how_to.workflow_management.md",
				RelatedPanes = ["workspace"],
				RelatedArticles = ["workflows-concept", "event-triggers", "queue-workers", "custom-mcp-tools"]
			},
			new HelpArticle
			{
				Id = "postgres-basics",
				Title = "PostgreSQL Basics",
				Category = "how-to",
				Description = "Query, insert, and manage PostgreSQL databases from scripts with parameterized queries, schema introspection, and bulk COPY operations.",
				BaseResourceName = "Talletix.Help.how_to.postgres_basics.md",
				RelatedPanes = ["secrets"],
				RelatedArticles = ["secrets-management", "store-basics"]
			},
			new HelpArticle
			{
				Id = "mongodb-basics",
				Title = "MongoDB Basics",
				Category = "how-to",
				Description = "Find, insert, update, and aggregate MongoDB documents from scripts with typed connections and full CRUD support.",
				BaseResourceName = "Talletix.Help.how_to.mongodb_basics.md",
				RelatedPanes = ["secrets"],
				RelatedArticles = ["secrets-management", "store-basics"]
			},
			new HelpArticle
			{
				Id = "elasticsearch-basics",
				Title = "Elasticsearch Basics",
				Category = "how-to",
				Description = "Index documents, manage indices, perform high-throughput bulk operations, and execute raw JSON Query DSL searches against Elasticsearch clusters.",
				BaseResourceName = "Talletix.Help.how_to.elasticsearch_basics.md",
				RelatedPanes = ["secrets"],
				RelatedArticles = ["secrets-management", "store-basics", "mongodb-basics", "postgres-basics"]
			},
			new HelpArticle
			{
				Id = "s3-basics",
				Title = "S3 Storage Basics",
				Category = "how-to",
				Description = "Upload, download, and manage objects in S3-compatible storage (AWS S3, MinIO, Backblaze B2) from scripts.",
				BaseResourceName = "Talletix.Help.how_to.s3_basics.md",
				RelatedPanes = ["secrets"],
				RelatedArticles = ["secrets-management"]
			},
		};

		/// <summary>
		/// Body text already read, keyed by article Id. It is an instance field while the catalogue
		/// is static, so each HelpService keeps its own copy. Only successfully read resources are
		/// stored; the not-found messages are returned without caching, so a missing resource is
		/// looked up again on each call.
		/// </summary>
		private readonly Dictionary<string, string> _contentCache = new();

		/// <summary>
		/// Returns a new list holding the catalogue entries in declaration order, so a caller that
		/// adds, removes or sorts leaves the static list unchanged.
		/// </summary>
		public List<HelpArticle> GetAllArticles() => _articles.ToList();

		/// <summary>
		/// Exact, case-sensitive match on Id. Returns null for an unknown or null id rather than
		/// throwing, and returns the first entry if an Id is repeated.
		/// </summary>
		public HelpArticle? GetArticle(string id) => _articles.FirstOrDefault(a => a.Id == id);

		/// <summary>
		/// Category comparison is exact and case-sensitive, so "How-To" returns an empty list; the
		/// entries use "concepts" and "how-to". Results keep catalogue order.
		/// </summary>
		public List<HelpArticle> GetArticlesByCategory(string category) => _articles.Where(a => a.Category == category).ToList();

		/// <summary>
		/// Returns every article whose RelatedPanes contains contentId exactly. Articles with an
		/// empty RelatedPanes list, such as browser-basics, never appear here. For example,
		/// "secrets" yields security-model, http-requests, secrets-management and the PostgreSQL,
		/// MongoDB, Elasticsearch and S3 entries.
		/// </summary>
		public List<HelpArticle> GetArticlesForPane(string contentId) => _articles.Where(a => a.RelatedPanes.Contains(contentId)).ToList();

		/// <summary>
		/// Case-insensitive substring search over title, description and body text. Because ||
		/// short-circuits, an article's body is loaded only when both its title and its description
		/// miss. Loading also caches the body, so the first search for an uncommon word can read
		/// every article resource once.
		/// </summary>
		public List<HelpArticle> SearchArticles(string query)
		{
			// Null, empty or whitespace-only queries return the whole catalogue. Other queries are
			// not trimmed, so " mcp" with a leading space is matched literally, space included.
			if (string.IsNullOrWhiteSpace(query))
				return _articles.ToList();

			// Id and Category are not searched. For an article whose resource is missing, the text
			// matched is the fallback message from LoadArticleContent, which contains the title
			// and the resource name.
			return _articles.Where(a =>
				a.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
				a.Description.Contains(query, StringComparison.OrdinalIgnoreCase) ||
				LoadArticleContent(a.Id).Contains(query, StringComparison.OrdinalIgnoreCase)
			).ToList();
		}

		/// <summary>
		/// Returns the article's body as one string, or a readable message in place of an exception
		/// when the id or the resource is unknown. Callers can tell a body from a message only by
		/// its content, since both are plain strings.
		/// </summary>
		public string LoadArticleContent(string articleId)
		{
			// The cache is checked before the catalogue lookup, so a repeated id costs one
			// dictionary lookup and no resource access.
			if (_contentCache.TryGetValue(articleId, out var cached))
				return cached;

			// Reached only on a cache miss; the catalogue entry supplies the resource name to
			// open.
			var article = GetArticle(articleId);
			// Unknown ids return a message instead of null, and this result is not cached.
			if (article == null) return $"Article '{articleId}' not found.";

			// GetExecutingAssembly is the assembly containing HelpService, so the help files must
			// be embedded in that same assembly under the exact names in the catalogue.
			var assembly = System.Reflection.Assembly.GetExecutingAssembly();
			// GetManifestResourceStream returns null when no resource has that exact name. The
			// using declarations dispose the stream and the reader when the method returns.
			using var stream = assembly.GetManifestResourceStream(article.BaseResourceName);
			// A missing resource gives a message naming the article and the resource it looked
			// for, which shows a mismatch between the catalogue and the embedded files. The
			// message is not cached, so later calls try again.
			if (stream == null) return $"Content not found for '{article.Title}'. Resource: {article.BaseResourceName}";
			using var reader = new StreamReader(stream);
			// A StreamReader built without an explicit encoding reads as UTF-8 and honours a
			// byte-order mark if the file has one.
			var content = reader.ReadToEnd();
			// Stored under the article Id, the same key checked at the top, so the next call for
			// this id returns this string.
			_contentCache[articleId] = content;
			return content;
		}

		// ── Examples ─────────────────────────────────────────────

		private static readonly List<ScriptExample> _examples = new()
		{
			new ScriptExample
			{
				// Example Ids and resource names are written independently: the Id uses hyphens
				// and the resource name underscores. The Id need not follow the title either; for
				// example, watch-prices is titled Watch DOM Changes. BaseResourceName has no
				// extension because LoadExampleContent and GetAvailableLanguages append the
				// language code. Difficulty and EstimatedTime are plain display strings, and
				// Prerequisites values such as workspace, llm or postgres are stored but not
				// interpreted anywhere in this class.
				Id = "hello-console",
				Title = "Hello Console",
				Category = "getting-started",
				Description = "Log messages, read the current URL, and list open tabs.",
				Difficulty = "beginner",
				EstimatedTime = "2 min",
				BaseResourceName = "Talletix.Help.examples.hello_console",
				Prerequisites = []
			},
			new ScriptExample
			{
				Id = "open-a-page",
				Title = "Open a Page",
				Category = "getting-started",
				Description = "Navigate to a URL and wait for the page to load.",
				Difficulty = "beginner",
				EstimatedTime = "2 min",
				BaseResourceName = "Talletix.Help.examples.open_a_page",
				Prerequisites = []
			},
			new ScriptExample
			{
				Id = "click-and-type",
				Title = "Click and Type",
				Category = "browser",
				Description = "Click buttons, type into fields, and read page content.",
				Difficulty = "beginner",
				EstimatedTime = "3 min",
				BaseResourceName = "Talletix.Help.examples.click_and_type",
				Prerequisites = []
			},
			new ScriptExample
			{
				Id = "take-a-screenshot",
				Title = "Take a Screenshot",
				Category = "browser",
				Description = "Capture the viewport or a specific element as a PNG.",
				Difficulty = "beginner",
				EstimatedTime = "2 min",
				BaseResourceName = "Talletix.Help.examples.take_a_screenshot",
				Prerequisites = []
			},
			new ScriptExample
			{
				Id = "save-to-store",
				Title = "Save to Store",
				Category = "data",
				Description = "Persist JSON documents in the workspace store and search them.",
				Difficulty = "intermediate",
				EstimatedTime = "3 min",
				BaseResourceName = "Talletix.Help.examples.save_to_store",
				Prerequisites = ["workspace"]
			},
			new ScriptExample
			{
				Id = "queue-and-process",
				Title = "Queue and Process",
				Category = "queues",
				Description = "Enqueue work items and process them with commit/abort flow.",
				Difficulty = "intermediate",
				EstimatedTime = "5 min",
				BaseResourceName = "Talletix.Help.examples.queue_and_process",
				Prerequisites = ["workspace"]
			},
			new ScriptExample
			{
				Id = "parallel-workers",
				Title = "Parallel Workers",
				Category = "queues",
				Description = "Process queue items concurrently with multiple browser tabs.",
				Difficulty = "advanced",
				EstimatedTime = "5 min",
				BaseResourceName = "Talletix.Help.examples.parallel_workers",
				Prerequisites = ["workspace"]
			},
			new ScriptExample
			{
				Id = "ask-the-llm",
				Title = "Ask the LLM",
				Category = "ai",
				Description = "Send prompts to a local LLM and use it to analyze page content.",
				Difficulty = "intermediate",
				EstimatedTime = "3 min",
				BaseResourceName = "Talletix.Help.examples.ask_the_llm",
				Prerequisites = ["llm"]
			},
			new ScriptExample
			{
				Id = "capture-network",
				Title = "Capture Network Traffic",
				Category = "network",
				Description = "Monitor HTTP requests made by the browser during navigation.",
				Difficulty = "intermediate",
				EstimatedTime = "3 min",
				BaseResourceName = "Talletix.Help.examples.capture_network",
				Prerequisites = []
			},
			new ScriptExample
			{
				Id = "scrape-and-store",
				Title = "Scrape and Store",
				Category = "advanced",
				Description = "Extract data from pages, save to the store, and index for search.",
				Difficulty = "advanced",
				EstimatedTime = "5 min",
				BaseResourceName = "Talletix.Help.examples.scrape_and_store",
				Prerequisites = ["workspace"]
			},
			new ScriptExample
			{
				Id = "scrape-to-postgres",
				Title = "Scrape to PostgreSQL",
				Category = "data",
				Description = "Navigate to a page, extract data, and INSERT into PostgreSQL.",
				Difficulty = "intermediate",
				EstimatedTime = "3 min",
				BaseResourceName = "Talletix.Help.examples.scrape_to_postgres",
				Prerequisites = ["postgres"]
			},
			new ScriptExample
			{
				Id = "mongodb-crud",
				Title = "MongoDB CRUD",
				Category = "data",
				Description = "Insert, find, update, and delete MongoDB documents in one script.",
				Difficulty = "intermediate",
				EstimatedTime = "3 min",
				BaseResourceName = "Talletix.Help.examples.mongodb_crud",
				Prerequisites = ["mongodb"]
			},
			new ScriptExample
			{
				Id = "s3-upload-download",
				Title = "S3 Upload & Download",
				Category = "data",
				Description = "Upload content, list objects, download, and generate presigned URLs.",
				Difficulty = "intermediate",
				EstimatedTime = "3 min",
				BaseResourceName = "Talletix.Help.examples.s3_upload_download",
				Prerequisites = ["s3"]
			},
			new ScriptExample
			{
				Id = "elasticsearch-products",
				Title = "Elasticsearch Products",
				Category = "data",
				Description = "Create a products index, add documents, retrieve one, and search with Query DSL.",
				Difficulty = "intermediate",
				EstimatedTime = "3 min",
				BaseResourceName = "Talletix.Help.examples.elasticsearch_products",
				Prerequisites = ["elasticsearch"]
			},
			new ScriptExample
			{
				Id = "bulk-import",
				Title = "Bulk Import with COPY",
				Category = "data",
				Description = "Load hundreds of rows into PostgreSQL in milliseconds using COPY.",
				Difficulty = "advanced",
				EstimatedTime = "3 min",
				BaseResourceName = "Talletix.Help.examples.bulk_import",
				Prerequisites = ["postgres"]
			},
			new ScriptExample
			{
				Id = "dom-interactions",
				Title = "DOM Interactions",
				Category = "browser",
				Description = "Click, type, extract content, count elements, and run page scripts.",
				Difficulty = "beginner",
				EstimatedTime = "3 min",
				BaseResourceName = "Talletix.Help.examples.dom_interactions",
				Prerequisites = []
			},
			new ScriptExample
			{
				Id = "multi-tab-scrape",
				Title = "Multi-Tab Scrape",
				Category = "browser",
				Description = "Open multiple tabs, navigate each, and extract data in parallel.",
				Difficulty = "intermediate",
				EstimatedTime = "3 min",
				BaseResourceName = "Talletix.Help.examples.multi_tab_scrape",
				Prerequisites = []
			},
			new ScriptExample
			{
				Id = "schema-explorer",
				Title = "Schema Explorer",
				Category = "data",
				Description = "Discover tables, columns, indexes, and constraints in a PostgreSQL database.",
				Difficulty = "beginner",
				EstimatedTime = "2 min",
				BaseResourceName = "Talletix.Help.examples.schema_explorer",
				Prerequisites = ["postgres"]
			},
			new ScriptExample
			{
				Id = "http-and-parse",
				Title = "HTTP & Parse JSON",
				Category = "network",
				Description = "Fetch external APIs, parse JSON responses, and POST data.",
				Difficulty = "intermediate",
				EstimatedTime = "3 min",
				BaseResourceName = "Talletix.Help.examples.http_and_parse",
				Prerequisites = []
			},
			new ScriptExample
			{
				Id = "watch-prices",
				Title = "Watch DOM Changes",
				Category = "browser",
				Description = "React to live DOM mutations like price or score updates using event triggers.",
				Difficulty = "intermediate",
				EstimatedTime = "3 min",
				BaseResourceName = "Talletix.Help.examples.watch_prices",
				Prerequisites = ["workspace"]
			},
			new ScriptExample
			{
				Id = "peg-parsing",
				Title = "Text Extraction (PEG vs Regex)",
				Category = "advanced",
				Description = "Extract structured data from messy text. Showcases Janet's unique PEG engine vs. standard Regex in JS/Lua.",
				Difficulty = "advanced",
				EstimatedTime = "4 min",
				BaseResourceName = "Talletix.Help.examples.peg_parsing",
				Prerequisites = []
			},
		};

		/// <summary>
		/// Example source text already read, keyed by example Id and language joined with an
		/// underscore, e.g. "open-a-page_js". Like the article cache, it belongs to one instance
		/// and holds only successful reads.
		/// </summary>
		private readonly Dictionary<string, string> _exampleContentCache = new();

		/// <summary>
		/// Returns a new list in declaration order, so callers cannot change the static examples
		/// list through it.
		/// </summary>
		public List<ScriptExample> GetAllExamples() => _examples.ToList();

		/// <summary>
		/// Exact, case-sensitive Id match. Returns null for an unknown id, and the first entry if
		/// an Id is repeated.
		/// </summary>
		public ScriptExample? GetExample(string id) => _examples.FirstOrDefault(e => e.Id == id);

		/// <summary>
		/// Exact, case-sensitive category match. The examples use getting-started, browser, data,
		/// queues, ai, network and advanced.
		/// </summary>
		public List<ScriptExample> GetExamplesByCategory(string category) => _examples.Where(e => e.Category == category).ToList();

		/// <summary>
		/// Unlike SearchArticles, this matches Category as well as Title and Description, and it
		/// never reads the example source, so it touches no embedded resources. A query of "data"
		/// returns every example in the data category plus any whose title or description contains
		/// that word.
		/// </summary>
		public List<ScriptExample> SearchExamples(string query)
		{
			// Null, empty or whitespace-only queries return every example; other queries are used
			// untrimmed.
			if (string.IsNullOrWhiteSpace(query))
				return _examples.ToList();

			// Each condition is a case-insensitive substring test, so "MONGO" finds mongodb-crud
			// through its title.
			return _examples.Where(e =>
				e.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
				e.Description.Contains(query, StringComparison.OrdinalIgnoreCase) ||
				e.Category.Contains(query, StringComparison.OrdinalIgnoreCase)
			).ToList();
		}

		/// <summary>
		/// Returns the example source for one language, or a line starting with // that says why
		/// none is available. The language defaults to "js". The switch below names "js", "lua" and
		/// "janet", but any string is tried as a resource extension.
		/// </summary>
		public string LoadExampleContent(string exampleId, string language = "js")
		{
			// The key combines id and language so that each language version of an example is
			// cached separately. The lookup happens before the catalogue is checked, so a cached
			// entry skips GetExample entirely.
			var cacheKey = $"{exampleId}_{language}";
			if (_exampleContentCache.TryGetValue(cacheKey, out var cached))
				return cached;

			var example = GetExample(exampleId);
			// Unknown ids return a message written as a // comment line, and that message is not
			// cached.
			if (example == null) return $"// Example '{exampleId}' not found.";

			// Example resource names carry no extension in BaseResourceName; the language is
			// appended here, e.g. "Talletix.Help.examples.open_a_page" + "js" gives
			// "Talletix.Help.examples.open_a_page.js". The language string therefore has to match the
			// embedded file's extension exactly.
			var resourceName = $"{example.BaseResourceName}.{language}";
			// This is the same assembly used in LoadArticleContent, so example files must be
			// embedded alongside the help articles.
			var assembly = System.Reflection.Assembly.GetExecutingAssembly();
			// Null here means the assembly has no resource whose name is this example's base name
			// followed by this language code.
			using var stream = assembly.GetManifestResourceStream(resourceName);
			if (stream == null)
			{
				// Maps the three known codes to display names for the message. Any other code is
				// shown as given, so "py" produces "not yet available in py".
				var langName = language switch
				{
					"js" => "JavaScript",
					"lua" => "Lua",
					"janet" => "Janet",
					_ => language
				};
				// This message is not cached, so every call for a missing language repeats the
				// resource lookup.
				return $"// This example is not yet available in {langName}. Feel free to contribute it!";
			}
			using var reader = new StreamReader(stream);
			var content = reader.ReadToEnd();
			// Only text that was actually read is cached, under the id_language key built above.
			_exampleContentCache[cacheKey] = content;
			return content;
		}

		/// <summary>
		/// Probes which of the three language files exist for an example and returns their codes in
		/// the fixed order js, lua, janet. An unknown id and an example with no embedded files both
		/// give an empty list.
		/// </summary>
		public List<string> GetAvailableLanguages(string exampleId)
		{
			var example = GetExample(exampleId);
			if (example == null) return new List<string>();

			// This list must stay in step with the codes LoadExampleContent names in its switch; a
			// language added only there would never be offered here.
			var languages = new List<string> { "js", "lua", "janet" };
			var available = new List<string>();
			var assembly = System.Reflection.Assembly.GetExecutingAssembly();

			// Each code is turned into a full resource name the same way as in LoadExampleContent,
			// e.g. the peg_parsing base name plus ".lua".
			foreach (var lang in languages)
			{
				var resourceName = $"{example.BaseResourceName}.{lang}";
				// Opening the stream only checks that the resource exists. Nothing is read, and
				// the using declaration disposes the stream at the end of each loop pass. These
				// probes do not fill the content cache.
				using var stream = assembly.GetManifestResourceStream(resourceName);
				if (stream != null) available.Add(lang);
			}

			// For example, an example embedded only as .js and .janet returns ["js", "janet"].
			return available;
		}
	}
}
