namespace Hexa.Core;
/// <summary>
/// Record equality compares Pixels by array reference, not by byte contents.
/// </summary>
public sealed record OverlayPixels(bool Pinned,int X,int Y,int Width,int Height,byte[] Pixels);
public sealed record NativeOverlayStatus(bool Visible,bool Ready,int Width,int Height,int RenderedFrames,int UploadedFrames,int Error,bool InputBlocked,int ResizeCount,int FrameSequence,bool DrawEnabled);
