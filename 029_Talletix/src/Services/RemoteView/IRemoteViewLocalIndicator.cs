/*
 * Sets whether a tab's remote view indicator is visible and whether input is enabled.
 */
namespace Talletix.Services.RemoteView;

public interface IRemoteViewLocalIndicator
{
    void SetRemoteViewIndicator(string tabId, bool visible, bool inputEnabled);
}
