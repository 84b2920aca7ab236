/*
 * Answers a remote request for a page of the process projection by checking the offset and take
 * parameters, then passing them to the injected service as one query.
 */
using System.Text.Json;
using Talletix.Semantics.Processes;
using Talletix.Services;

namespace Talletix.RemoteOps;

public sealed class RemoteOpsProcessProjectionHandler
{
    private readonly IProcessProjectionService _processes;

    public RemoteOpsProcessProjectionHandler(IProcessProjectionService processes)
    {
        _processes = processes;
    }

    public ProcessProjection List(JsonElement? parameters)
    {
        // Unknown parameter names are checked first, before any value is read.
        RemoteOpsParameterReader.RejectUnknownParams(parameters, ["offset", "take"]);
        var offset = RemoteOpsParameterReader.GetIntParam(parameters, "offset", 0, 0, int.MaxValue);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, 25, 100);
        return _processes.GetProjection(new ProcessProjectionQuery(offset, take));
    }
}
