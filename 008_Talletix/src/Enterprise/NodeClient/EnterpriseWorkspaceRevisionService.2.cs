using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Enterprise.NodeClient;
