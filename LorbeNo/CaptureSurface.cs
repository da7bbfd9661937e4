using System.Drawing;

namespace LorbeNo;

/// <summary>
/// What the encoder captures: the window, its screen bounds, and whether it is taken from the
/// screen (Secure, a confirmation that window capture cannot see) rather than as a window.
/// </summary>
public sealed record CaptureSurface(WindowTarget Target, Rectangle Bounds, bool Secure, bool Confirmation, string DesktopName);
