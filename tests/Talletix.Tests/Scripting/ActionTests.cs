/*
 * Exercises the action tooling: SQLite-backed sequence storage with URL matching and JSON export,
 * step list editing, Lua generation from steps, and step-by-step playback. Playback runs against a
 * RecordingHost, whose PageScript delegate supplies the page's answers and whose Scripts and Lines
 * are read back afterwards. Each ExecuteNextStepAsync call advances one top-level step of the
 * loaded sequence. The player's State holds the step index, the status and the results for each
 * step.
 */
using Talletix.Actions;
using Talletix.Data;
using Talletix.Scripting;
using Xunit;

namespace Talletix.Tests.Scripting;

public class ActionTests
{
    [Fact]
    public void Sequence_storage_saves_finds_by_url_exports_and_deletes()
    {
        using var temp = new TempFolder();
        // Disposed before reopening, so the second instance can only see what the first wrote to
        // the file.
        using (var storage = new ActionSequenceStorage(temp.File("sequences.db")))
        {
            // Both patterns match cart URLs. The test expects the narrower cart pattern to win for
            // a cart URL and the wide one for any other page on the shop.
            storage.AddSequence(new ActionSequence { Id = "wide", Name = "Any page", UrlPattern = "https://shop.test/*" });
            storage.AddSequence(new ActionSequence { Id = "narrow", Name = "Cart", UrlPattern = "https://shop.test/cart*", Type = SequenceType.Extraction });
        }
        using var reopened = new ActionSequenceStorage(temp.File("sequences.db"));
        Assert.Equal("narrow", reopened.FindMatchingSequence("https://shop.test/cart?id=1")!.Id);
        Assert.Equal("wide", reopened.FindMatchingSequence("https://shop.test/home")!.Id);
        Assert.Null(reopened.FindMatchingSequence("https://other.test/"));
        // UrlDomain is never set on the sequence, yet it comes back as the host of the stored
        // pattern.
        Assert.Equal("shop.test", reopened.Repository.GetById("wide")!.UrlDomain);

        // Exported while both sequences exist. After one is deleted, import returns 2 and the
        // count is back to 2, so import restores the deleted sequence without duplicating the one
        // that stayed.
        var json = reopened.Repository.ExportToJson();
        Assert.True(reopened.DeleteSequence("wide"));
        Assert.Single(reopened.Sequences);
        Assert.Equal(2, reopened.Repository.ImportFromJson(json));
        Assert.Equal(2, reopened.Repository.Count());
    }

    [Fact]
    public void Step_manager_adds_inserts_moves_and_removes()
    {
        var steps = new StepManager();
        var a = new ActionStep { Type = ActionStepType.Click, Selector = "#a" };
        var b = new ActionStep { Type = ActionStepType.Click, Selector = "#b" };
        var c = new ActionStep { Type = ActionStepType.Click, Selector = "#c" };
        steps.Add(a);
        steps.Add(c);
        // AddAfter places b right behind a, giving a, b, c. MoveUp then puts c above b (a, c, b),
        // and removing a leaves c, b.
        steps.AddAfter(a.Id, b);
        Assert.Equal(["#a", "#b", "#c"], steps.Steps.Select(s => s.Selector));
        steps.MoveUp(c.Id);
        steps.Remove(a.Id);
        Assert.Equal(["#c", "#b"], steps.Steps.Select(s => s.Selector));
    }

    [Fact]
    public void Lua_is_generated_from_steps()
    {
        var lua = LuaCodeGenerator.GenerateFromSteps(
        [
            new ActionStep { Type = ActionStepType.Click, Selector = "#go", SelectorType = "css" },
            new ActionStep { Type = ActionStepType.EnterText, Selector = "#q", Value = "shoes", SelectorType = "css" },
            new ActionStep { Type = ActionStepType.PressKey }
        ]);
        Assert.Contains("g.click(\"#go\", \"css\")", lua);
        Assert.Contains("g.enterText(\"#q\", \"shoes\", \"css\")", lua);
        // PressKey has no Value, and the generated call presses Enter.
        Assert.Contains("g.pressKey(\"Enter\")", lua);

        var loop = LuaCodeGenerator.GenerateFromStep(new ActionStep
        {
            Type = ActionStepType.ForEach, Selector = "li", SelectorType = "css",
            ChildSteps = [new ActionStep { Type = ActionStepType.Click, Selector = "{{item}}/a", SelectorType = "xpath" }]
        });
        // The {{item}} placeholder becomes Lua concatenation with the loop variable item. The
        // empty literal in front comes from the empty text before the placeholder.
        Assert.Contains("g.click(\"\" .. item .. \"/a\", \"xpath\")", loop);
    }

    [Fact]
    public async Task Playback_runs_script_steps_and_iterates_for_each()
    {
        var host = new RecordingHost
        {
            // The page answers the element lookup with two XPaths and every child step with success.
            PageScript = script => script.Contains("getElementXPaths")
                ? Newtonsoft.Json.JsonConvert.SerializeObject("[\"/li[1]\",\"/li[2]\"]")
                : "{\"success\":true}"
        };
        var registry = ScriptLanguageEngineRegistry.CreateDefault([new LuaScriptLanguageEngineFactory()]);
        // The same host is both the page target and the script runtime's host, so script log lines
        // and page scripts are recorded in one place.
        var player = new ActionPlaybackManager(host, new ActionScriptRuntime(registry, host));
        var forEach = new ActionStep
        {
            Type = ActionStepType.ForEach,
            Selector = "li",
            ChildSteps = [new ActionStep { Type = ActionStepType.Click, Selector = "{{item}}" }]
        };
        await player.LoadSequenceAsync(new ActionSequence
        {
            Steps =
            [
                new ActionStep { Type = ActionStepType.RunScript, ScriptLanguage = ScriptLanguage.Lua, Script = "g.log('info', 'from lua')" },
                forEach,
                new ActionStep { Type = ActionStepType.RunScript, ScriptLanguage = ScriptLanguage.JavaScript, Script = "throw new Error('broken')" }
            ]
        });

        // The Lua step's g.log call reaches the host as the line 'info:from lua'.
        Assert.True((await player.ExecuteNextStepAsync()).Success);
        Assert.Contains("info:from lua", host.Lines);
        // The ForEach counts as one step. The lookup returns two XPaths, so the child click goes
        // to the page twice, each time as an executeStep script.
        Assert.True((await player.ExecuteNextStepAsync()).Success);
        Assert.Equal(2, host.Scripts.Count(s => s.Contains("executeStep")));
        // A script that throws fails its step with the thrown message and leaves playback in the
        // Failed state.
        var failed = await player.ExecuteNextStepAsync();
        Assert.False(failed.Success);
        Assert.Contains("broken", failed.Error);
        Assert.Equal(PlaybackStatus.Failed, player.State.Status);
    }

    [Fact]
    public async Task Nested_run_sequence_counts_as_one_outer_step()
    {
        using var temp = new TempFolder();
        using var storage = new ActionSequenceStorage(temp.File("sequences.db"));
        // Two levels of nesting: the loaded sequence runs outer-ref, which runs inner, which
        // clicks #go.
        storage.AddSequence(new ActionSequence { Id = "outer-ref", Steps = [new ActionStep { Type = ActionStepType.RunSequence, SequenceId = "inner" }] });
        storage.AddSequence(new ActionSequence { Id = "inner", Steps = [new ActionStep { Type = ActionStepType.Click, Selector = "#go" }] });
        var host = new RecordingHost { PageScript = _ => "{\"success\":true}" };
        var registry = ScriptLanguageEngineRegistry.CreateDefault([new LuaScriptLanguageEngineFactory()]);
        // SequenceRepository is how RunSequence steps find a stored sequence by its SequenceId.
        var player = new ActionPlaybackManager(host, new ActionScriptRuntime(registry, host)) { SequenceRepository = storage.Repository };
        await player.LoadSequenceAsync(new ActionSequence
        {
            Steps =
            [
                new ActionStep { Type = ActionStepType.RunSequence, SequenceId = "outer-ref" },
                new ActionStep { Type = ActionStepType.Click, Selector = "#next" }
            ]
        });

        // After one call the index is 1 with status Paused and a single result. The nested
        // sequences' own steps neither add results nor move the outer index past the #next click.
        Assert.True((await player.ExecuteNextStepAsync()).Success);
        Assert.Equal((1, PlaybackStatus.Paused), (player.State.CurrentStepIndex, player.State.Status));
        Assert.Single(player.State.StepResults);
    }
}
