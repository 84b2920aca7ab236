/*
 * Bundles an availability flag, a message and an optional suggested port into one immutable record
 * with value equality.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using Talletix.Browser;
using Talletix.RemoteOps;

namespace Talletix.Node;

/// <summary>
/// SuggestedPort can be left out and is then null.
/// </summary>
public sealed record NodeRemoteOpsPortCheckResult(
    bool Available,
    string Message,
    int? SuggestedPort = null);
