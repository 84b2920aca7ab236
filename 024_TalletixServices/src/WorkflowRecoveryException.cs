/*
 * Exception carrying a recovery error kind and an optional data object alongside its message.
 */
using System;

namespace Talletix.Services
{
public sealed class WorkflowRecoveryException : Exception
{
public WorkflowRecoveryException(WorkflowRecoveryErrorKind kind, string message, object data = null) : base(message)
{
Kind = kind;
DataValue = data;
}

public WorkflowRecoveryErrorKind Kind { get; }
public object DataValue { get; }
}
}
