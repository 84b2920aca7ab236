/*
 * Discovery selection command carrying a confirmation value and a request identifier.
 */
namespace Talletix.Semantics.Execution;
public sealed record EnterpriseDiscoverySelectionCommand(string Confirmation, string RequestId);
