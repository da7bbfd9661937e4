/*
 * Builds ffmpeg argument lists for one video stream and one audio stream, each sent as RTP to a
 * localhost port with 1200-byte packets and no RTCP. Timestamps use the wall clock shifted back by
 * the origin, so both streams count from the same moment. Secure surfaces are captured with
 * ddagrab on their display output and other surfaces with gfxcapture on the window handle. An
 * unknown encoder name throws UNSUPPORTED_ENCODER.
 */
using System.Drawing;
using System.Globalization;

namespace LorbeNo;

// ffmpegの定型引数のみを扱う。commandの解釈はしない。
public static class EncoderArguments {
  public static IReadOnlyList<string> BuildVideo(
      CaptureSurface surface, EncoderProfile profile, string encoder, int videoPort,
      DateTimeOffset origin, int videoSsrc) {
    var size = profile.Fit(surface.Bounds.Size);
    // The offset is in seconds with three decimals and invariant formatting; an origin 1500 ms
    // after the Unix epoch gives "-1.500".
    var clockOffset = (-origin.ToUnixTimeMilliseconds() / 1000.0).ToString("F3", CultureInfo.InvariantCulture);
    var args = new List<string> {
      "-hide_banner", "-loglevel", "warning", "-stats_period", "1", "-progress", "pipe:1"
    };
    string capture;
    if (surface.Secure) {
      // The offsets are relative to the output's top-left corner, so a surface at x=2000 on an
      // output starting at x=1920 gets offset_x=80. The frame is taken at native size and scaled
      // later by the -vf filter.
      var output = DisplayOutput.For(surface.Bounds);
      args.AddRange([
        "-init_hw_device", $"d3d11va=desktop:{output.Adapter}",
        "-filter_hw_device", "desktop"
      ]);
      capture = $"ddagrab=output_idx={output.Output}:framerate={profile.Fps}:" +
        $"video_size={surface.Bounds.Width}x{surface.Bounds.Height}:" +
        $"offset_x={surface.Bounds.X - output.Bounds.X}:offset_y={surface.Bounds.Y - output.Bounds.Y}:draw_mouse=0";
    } else {
      // The window capture scales to the fitted size itself and may deliver up to twice the
      // profile rate, which -r then evens out to a constant rate. The border stays on unless
      // Confirmation is exactly false.
      capture = $"gfxcapture=hwnd={surface.Target.Handle}:max_framerate={profile.Fps * 2}:width={size.Width}:height={size.Height}:" +
        $"resize_mode=scale_aspect:capture_cursor=0:capture_border={(surface.Confirmation == false ? 0 : 1)}";
    }
    args.AddRange(["-use_wallclock_as_timestamps", "1",
      "-itsoffset", clockOffset,
      "-f", "lavfi", "-i", capture,
      "-copyts", "-map", "0:v", "-fps_mode", "cfr", "-r", profile.Fps.ToString(CultureInfo.InvariantCulture)]);
    // The download-and-scale chain is skipped only for nvidia on a window capture; every other
    // case is converted to nv12 at the fitted size.
    if (encoder != "nvidia" || surface.Secure)
      args.AddRange(["-vf", $"hwdownload,format=bgra,scale={size.Width}:{size.Height},format=nv12"]);
    // Added before the bitrate options, so an unsupported encoder throws before the list is
    // finished.
    args.AddRange(Hardware(encoder));
    // Bitrate, maximum rate and buffer are all equal, B-frames are off, and the keyframe interval
    // is one second because -g equals the fps.
    args.AddRange([
      "-b:v", $"{profile.Kbps}k", "-maxrate", $"{profile.Kbps}k", "-bufsize", $"{profile.Kbps}k",
      "-bf", "0", "-g", profile.Fps.ToString(CultureInfo.InvariantCulture),
      "-f", "rtp", "-rtpflags", "skip_rtcp", "-payload_type", "96",
      "-ssrc", videoSsrc.ToString(CultureInfo.InvariantCulture),
      $"rtp://127.0.0.1:{videoPort}?pkt_size=1200"
    ]);
    return args;
  }

  /// <summary>
  /// Reads raw 16-bit little-endian 48 kHz stereo PCM from the pipe and encodes Opus at 96 kbit/s
  /// in 10 ms frames.
  /// </summary>
  public static IReadOnlyList<string> BuildAudio(string pipe, int audioPort, DateTimeOffset origin) => [
    "-hide_banner", "-loglevel", "warning",
    "-use_wallclock_as_timestamps", "1",
    "-itsoffset", (-origin.ToUnixTimeMilliseconds() / 1000.0).ToString("F3", CultureInfo.InvariantCulture),
    "-f", "s16le", "-ar", "48000", "-ch_layout", "stereo",
    "-i", pipe, "-copyts", "-map", "0:a", "-c:a", "libopus",
    "-b:a", "96k", "-application", "lowdelay", "-frame_duration", "10",
    "-ac", "2",
    "-af", "aresample=async=1", "-f", "rtp", "-rtpflags", "skip_rtcp", "-payload_type", "111",
    $"rtp://127.0.0.1:{audioPort}?pkt_size=1200"
  ];

  // GPUごとの低遅延H.264圧縮引数。
  public static IReadOnlyList<string> Hardware(string encoder) => encoder switch {
    "nvidia" => ["-c:v", "h264_nvenc", "-preset", "p1", "-tune", "ull", "-zerolatency", "1", "-rc", "cbr", "-profile:v", "baseline"],
    "amd" => ["-c:v", "h264_amf", "-usage", "ultralowlatency", "-quality", "speed", "-rc", "cbr", "-profile:v", "constrained_baseline"],
    "intel" => ["-c:v", "h264_qsv", "-preset", "veryfast", "-look_ahead", "0", "-async_depth", "1", "-profile:v", "baseline"],
    _ => throw new RemoteFault("UNSUPPORTED_ENCODER", "対応していないGPU圧縮方式です。")
  };
}
