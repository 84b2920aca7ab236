/*
 * Accepts remote-view indicator updates for a tab and ignores them all.
 */
namespace Talletix.Services.RemoteView;

public sealed class NoopRemoteViewLocalIndicator : IRemoteViewLocalIndicator
{
    public void SetRemoteViewIndicator(string tabId, bool visible, bool inputEnabled)
    {
    }
}
