/*
 * Lets callers show, hide or query browser surfaces and prepare shutdown.
 */
namespace Talletix.Node
{
    public interface INodeBrowserSurfaceController
    {
        bool SurfacesVisible { get; }

        void ShowBrowserSurfaces();
        void HideBrowserSurfaces();
        void PrepareForShutdown();
    }
}
