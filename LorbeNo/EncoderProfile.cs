/*
 * Defines the fixed quality presets and finds one by id; Fit works out the video frame size for a
 * captured surface.
 */
using System.Drawing;

namespace LorbeNo;

// 映像の画質設定。
public sealed record EncoderProfile(string Id, string Label, int Width, int Height, int Fps, int Kbps) {
  // UIとoffer共通の定義。
  public static readonly EncoderProfile[] All = [
    new("standard", "標準 · 720p / 30fps", 1280, 720, 30, 3000),
    new("fine", "高画質 · 1080p / 30fps", 1920, 1080, 30, 8000),
    new("smooth", "なめらか · 1080p / 60fps", 1920, 1080, 60, 12000),
    new("wqhd60", "WQHD · 1440p / 60fps", 2560, 1440, 60, 20000),
    new("wqhd120", "WQHD · 1440p / 120fps", 2560, 1440, 120, 35000)
  ];
  /// <summary>
  /// An unknown id throws UNSUPPORTED_QUALITY instead of falling back to a default.
  /// </summary>
  public static EncoderProfile Find(string id) => All.FirstOrDefault(p => p.Id == id) ?? throw new RemoteFault("UNSUPPORTED_QUALITY", "対応していない画質です。");
  public override string ToString() => Label;
  // 元の寸法を縦横比を保ったまま画質の最大寸法へ収め、偶数へ丸める。
  // 拡大はしない。
  public Size Fit(Size source) {
    if (source.Width < 2 || source.Height < 2) throw new RemoteFault("INVALID_SIZE", "ウィンドウが小さすぎます。");
    // The scale is capped at 1, so smaller sources keep their size.
    var scale = Math.Min(1.0, Math.Min((double)Width / source.Width, (double)Height / source.Height));
    // Sizes are truncated, rounded down to even and kept at least 2: 3840x1600 into 1920x1080 uses
    // scale 0.5 and gives 1920x800, while 1001x563 into 1280x720 gives 1000x562.
    return new Size(Math.Max(2, (int)(source.Width * scale) / 2 * 2), Math.Max(2, (int)(source.Height * scale) / 2 * 2));
  }
}
