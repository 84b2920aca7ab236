/*
 * Tests CapturedResultProjector: how a stored result's payload maps to a content state and byte
 * size, and how invalid core facts reject the whole result instead of projecting part of it. Input
 * builds one result record with fixed facts, so each case changes only the payload, the too-large
 * flag, the result id or one field through with.
 */
using Talletix.Semantics.Results;
using Xunit;

namespace Talletix.Tests.Semantics;

public class CapturedResultProjectionTests
{
    /// <summary>
    /// When tooLarge is set, the size slot after it becomes 10,000,000; otherwise it is null.
    /// </summary>
    private static CapturedResultProjectionInput Input(string? payload, bool tooLarge = false, string resultId = "r-1") =>
        new(resultId, null, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch.AddMinutes(1), "completed", "worker", null, null,
            "workers/pages.js", "q.pages", "item-1", "crawl-wf", "7", "12", "fetch", "succeeded", 1, payload, tooLarge,
            tooLarge ? 10_000_000 : null, null, null, null);

    [Fact]
    public void Stored_result_projects_its_payload_content_state()
    {
        var projector = new CapturedResultProjector();

        // The payload is 27 UTF-8 bytes, the size expected in the projection.
        var outcome = projector.Project(Input("""{"title":"A","items":[1,2]}"""));

        Assert.True(outcome.IsAccepted);
        Assert.Equal(new CapturedResultProjection("r-1", "completed", CapturedResultContentStates.Available, 27), outcome.Projection);
        // A null payload is Absent, truncated JSON is Invalid, and the too-large flag makes it
        // Oversized even without a payload.
        Assert.Equal(CapturedResultContentStates.Absent, projector.Project(Input(null)).Projection!.ContentState);
        Assert.Equal(CapturedResultContentStates.Invalid, projector.Project(Input("{\"a\":")).Projection!.ContentState);
        Assert.Equal(CapturedResultContentStates.Oversized, projector.Project(Input(null, tooLarge: true)).Projection!.ContentState);
        // "[", the limit's worth of digits and "]" make valid JSON two bytes over
        // MaximumInlinePayloadBytes, so size alone marks it Oversized.
        Assert.Equal(CapturedResultContentStates.Oversized,
            projector.Project(Input(new string('[', 1) + new string('1', CapturedResultProjector.MaximumInlinePayloadBytes) + "]")).Projection!.ContentState);
    }

    [Fact]
    public void Broken_core_facts_are_rejected_not_partly_projected()
    {
        var projector = new CapturedResultProjector();

        // A whitespace-only result id is rejected with CoreFactsInvalid.
        Assert.Equal(CapturedResultProjectionRejectionCodes.CoreFactsInvalid, projector.Project(Input("{}", resultId: " ")).RejectionCode);
        // An UpdatedAt a day before the epoch-based timestamps Input sets is not accepted.
        Assert.False(projector.Project(Input("{}") with { UpdatedAt = DateTimeOffset.UnixEpoch.AddDays(-1) }).IsAccepted);
        // A run id with a leading space is refused, while "7" is accepted.
        Assert.False(projector.Project(Input("{}") with { RunId = " 7" }).IsAccepted);
    }
}
