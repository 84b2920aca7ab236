using System.Buffers.Binary;
using System.Security.Cryptography;
using Talletix.Enterprise.NodeClient;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Tests;
