/*
 * Default Remote Ops binding: the loopback address only, on a fixed port.
 */
using Talletix.Services;

namespace Talletix.Node
{
    public static class NodeRuntimeDefaults
    {
        public const string RemoteOpsBindAddress = "127.0.0.1";
        public const int RemoteOpsPort = 9631;
    }
}
