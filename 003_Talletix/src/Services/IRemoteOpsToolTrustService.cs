/*
 * Declares reporting of remote tool trust posture and per-input evaluation.
 */
namespace Talletix.Services;

public interface IRemoteOpsToolTrustService
{
    RemoteOpsToolTrustPosture GetPosture();
    RemoteOpsToolTrustEvaluation Evaluate(RemoteOpsToolTrustInput input);
}
