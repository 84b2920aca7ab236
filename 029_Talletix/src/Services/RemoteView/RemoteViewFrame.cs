namespace Talletix.Services.RemoteView;

/// <summary>
/// One encoded picture of a tab. Data holds the image bytes in Format ("jpeg" or "png"); Width
/// and Height are the device size the browser reported for it.
/// </summary>
public sealed record RemoteViewFrame(
    byte[] Data,
    string Format,
    int Width,
    int Height,
    DateTimeOffset CapturedAt);
