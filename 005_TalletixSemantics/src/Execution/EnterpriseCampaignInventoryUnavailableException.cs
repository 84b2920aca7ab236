/*
 * Exception type derived from InvalidOperationException, carrying a message and an optional inner
 * exception.
 */
namespace Talletix.Semantics.Execution;

public sealed class EnterpriseCampaignInventoryUnavailableException(string message, Exception? innerException = null) : InvalidOperationException(message, innerException);
