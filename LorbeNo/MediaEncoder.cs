/*
 * Runs two encoder child processes, one for video and one for audio, each sending to its own port,
 * with the executable, desktop name and user token shared. Audio samples reach the audio process
 * through a per-instance named pipe, written by a background thread that pumps loopback audio or,
 * when there is none, silence. Check surfaces the first failure from either process or the pump.
 * RestartVideo swaps only the video run, with a new SSRC, and leaves audio running. Dispose tears
 * everything down in a fixed order, attempting every step and reporting all failures together.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Principal;

namespace LorbeNo;

public sealed class MediaEncoder : IDisposable
{
    /// <summary>
    /// Null while video is stopped, after StopVideo or a restart whose start failed; HasExited and
    /// Check treat null as stopped.
    /// </summary>
    private EncoderRun? video;
    private readonly EncoderRun audio;
    /// <summary>
    /// Its token ends both the pipe connection wait and the pump loop, so it is cancelled before
    /// the pipe is disposed.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    private readonly NamedPipeServerStream audioPipe;
    private readonly Thread audioThread;
    private readonly string ffmpeg;
    private readonly string encoder;
    private readonly int videoPort;
    /// <summary>
    /// One value passed to every argument build, so audio and every restarted video run receive the
    /// same origin.
    /// </summary>
    private readonly DateTimeOffset origin = DateTimeOffset.UtcNow;
    /// <summary>
    /// Written by the pump thread and read by Check and Failure on other threads.
    /// </summary>
    private Exception? audioFailure;

    public long Frames => video?.Frames ?? 0;
    public int ProcessId => (video ?? throw new InvalidOperationException("映像取得は停止中です。")).ProcessId;
    public int AudioProcessId => audio.ProcessId;
    public bool HasExited => video is null || video.HasExited || audio.HasExited;

    /// <summary>
    /// Empty parts are dropped, so a run with no stderr lines adds no separator.
    /// </summary>
    public string Failure => string.Join(" / ", new[] { video?.Failure, audio.Failure, audioFailure?.Message }.Where(x => !string.IsNullOrEmpty(x)));

    public CaptureSurface Surface { get; }

    public int VideoSsrc { get; private set; }

    public EncoderStopResult? LastVideoStop { get; private set; }

    public EncoderStopResult AudioStop { get; private set; }

    public MediaEncoder(CaptureSurface surface, int? audioProcessId, EncoderProfile quality, string encoder, int videoPort, int audioPort, string? ffmpegPath = null)
    {
        Surface = surface;
        this.encoder = encoder;
        this.videoPort = videoPort;
        ffmpeg = ffmpegPath ?? Path.Combine(AppContext.BaseDirectory, "ffmpeg", "bin", "ffmpeg.exe");
        if (!File.Exists(ffmpeg))
        {
            throw new RemoteFault("ENCODER_NOT_INSTALLED", "映像部品が見つかりません。インストーラーで修復してください。");
        }

        // The token lives only for construction; pipe creation and both process starts must happen
        // inside this scope.
        using var token = CaptureIdentity.UserToken(surface.Secure);
        var pipeName = "LorbeNo-audio-" + Guid.NewGuid().ToString("N");
        audioPipe = CaptureIdentity.AudioPipe(pipeName, token);
        // audio is readonly and stays unassigned if its constructor throws, so this flag keeps
        // cleanup from calling Stop on it.
        var initializedAudio = false;
        try
        {
            video = StartVideo(quality, token);
            audio = new EncoderRun(ffmpeg, EncoderArguments.BuildAudio(@"\\.\pipe\" + pipeName, audioPort, origin), surface.DesktopName, token, video: false);
            initializedAudio = true;
            audioThread = new(() => PumpAudio(audioProcessId))
            {
                IsBackground = true,
                Name = "選択アプリの音声",
            };
            audioThread.SetApartmentState(ApartmentState.MTA);
            audioThread.Start();
        }
        catch (Exception cause)
        {
            var failures = new List<Exception> { cause };
            void Attempt(Action action)
            {
                try
                {
                    action();
                }
                catch (Exception failure)
                {
                    failures.Add(failure);
                }
            }

            // Cleanup steps each run even if an earlier one throws, and their exceptions are
            // collected after the start failure.
            Attempt(stopping.Cancel);
            Attempt(audioPipe.Dispose);
            if (initializedAudio)
            {
                Attempt(() => audio.Stop(true));
            }
            if (video is not null)
            {
                Attempt(video.Dispose);
            }
            Attempt(stopping.Dispose);
            // Only when cleanup also failed is an aggregate thrown; otherwise the bare throw
            // rethrows the start failure with its original stack.
            if (failures.Count > 1)
            {
                throw new AggregateException("圧縮の起動と後始末で失敗しました。", failures);
            }
            throw;
        }
    }

    private EncoderRun StartVideo(EncoderProfile quality, Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token)
    {
        var previous = VideoSsrc;
        // Draws from 1 to int.MaxValue - 1 until the value differs from the current SSRC, so a
        // restart never reuses it; on the first call the previous value is 0, which the range
        // already excludes.
        do
        {
            VideoSsrc = RandomNumberGenerator.GetInt32(1, int.MaxValue);
        }
        while (VideoSsrc == previous);
        return new EncoderRun(ffmpeg, EncoderArguments.BuildVideo(Surface, quality, encoder, videoPort, origin, VideoSsrc), Surface.DesktopName, token, video: true);
    }

    public void RestartVideo(EncoderProfile quality)
    {
        // Refuses to restart once either process or the pump has failed.
        Check();
        StopVideo();
        using var token = CaptureIdentity.UserToken(Surface.Secure);
        video = StartVideo(quality, token);
    }

    private void StopVideo()
    {
        var stopped = video;
        // Cleared before disposal, so a failing Dispose still leaves video marked as stopped.
        video = null;
        if (stopped is null)
        {
            return;
        }
        try
        {
            stopped.Dispose();
        }
        finally
        {
            // Recorded even when Dispose throws, keeping whatever StopResult the run reached.
            LastVideoStop = stopped.StopResult;
        }
    }

    public void Check()
    {
        if (video is null)
        {
            throw new RemoteFault("ENCODER_STOPPED", "映像取得は停止しています。");
        }
        video.Check();
        audio.Check();
        var failure = audioFailure;
        if (failure is not null)
        {
            throw new RemoteFault("AUDIO_CAPTURE_FAILED", failure.Message);
        }
    }

    private void PumpAudio(int? processId)
    {
        try
        {
            using ProcessLoopbackAudioSource? loopback = processId is { } id ? new ProcessLoopbackAudioSource(id) : null;
            // Blocks until the audio process connects or stopping is cancelled.
            audioPipe.WaitForConnectionAsync(stopping.Token).GetAwaiter().GetResult();
            if (audio.HasExited)
            {
                throw new IOException("音声を受け取る圧縮processが終了しています。");
            }
            // The pipe and audio process ID are checked here, before any sample is written.
            CaptureIdentity.VerifyAudioReader(audioPipe, audio.ProcessId);
            var samples = new short[32768];
            var silence = new short[9600];
            var clock = Stopwatch.StartNew();
            var elapsed = TimeSpan.Zero;
            while (!stopping.IsCancellationRequested)
            {
                // The return value counts stereo frames, two shorts each, hence read * 2 below.
                var read = loopback?.ReadStereo(samples) ?? 0;
                if (read > 0)
                {
                    audioPipe.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes(samples.AsSpan(0, read * 2)));
                    audioPipe.Flush();
                    elapsed = clock.Elapsed;
                }
                else if (clock.Elapsed - elapsed >= TimeSpan.FromMilliseconds(40))
                {
                    // After a gap of 60 ms with no data, 0.06 × 48000 = 2880 frames (5760 shorts)
                    // of zeros are written and elapsed advances 60 ms; a 250 ms gap is capped at
                    // 4800 frames, so elapsed advances 100 ms and later passes fill the rest.
                    var frames = (int)Math.Min(4800, (clock.Elapsed - elapsed).TotalSeconds * 48000);
                    audioPipe.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes(silence.AsSpan(0, frames * 2)));
                    audioPipe.Flush();
                    elapsed += TimeSpan.FromSeconds(frames / 48000.0);
                }
                // Short wait that also returns at once when stopping is cancelled.
                stopping.Token.WaitHandle.WaitOne(2);
            }
        }
        catch (Exception cause) when (cause is OperationCanceledException or ObjectDisposedException or IOException)
        {
            // 意図した停止と、圧縮processへの接続切断は物理終了として扱う。
            if (!stopping.IsCancellationRequested && !audio.HasExited)
            {
                // Stored only when neither a requested stop nor the audio process exiting explains
                // the error.
                audioFailure = cause;
            }
        }
        catch (Exception cause)
        {
            audioFailure = cause;
        }
    }

    public void Dispose()
    {
        var failures = new List<Exception>();
        void Attempt(Action action)
        {
            try
            {
                action();
            }
            catch (Exception cause)
            {
                failures.Add(cause);
            }
        }

        Attempt(() =>
        {
            // Waits up to 3 s for the audio process to connect or exit, so the pipe is not closed
            // while the connection is still pending.
            SpinWait.SpinUntil(() => audioPipe.IsConnected || audio.HasExited, 3000);
        });
        Attempt(stopping.Cancel);
        // Disposing the pipe breaks a blocked write or wait in the pump thread.
        Attempt(audioPipe.Dispose);
        Attempt(StopVideo);
        Attempt(() =>
        {
            try
            {
                // Audio runs stop without terminating (terminate follows the video flag), so the
                // process ends on its own.
                audio.Dispose();
            }
            finally
            {
                // Kept even when audio disposal throws.
                AudioStop = audio.StopResult;
            }
        });
        Attempt(() =>
        {
            // The pump thread gets 3 s to finish after the pipe is gone; a timeout becomes a
            // failure rather than a hang.
            if (!audioThread.Join(3000))
            {
                throw new RemoteFault("AUDIO_STOP_FAILED", "音声の取得を終了できませんでした。");
            }
        });
        Attempt(stopping.Dispose);
        if (failures.Count == 1)
        {
            // A single failure is rethrown with its original stack; several become an aggregate.
            ExceptionDispatchInfo.Capture(failures[0]).Throw();
        }
        else if (failures.Count > 1)
        {
            throw new AggregateException("映像・音声の後始末で複数の失敗がありました。", failures);
        }
    }

    /// <summary>
    /// Wraps one encoder child process, reading its stderr and stdout on background tasks from
    /// construction until the streams end.
    /// </summary>
    private sealed class EncoderRun : IDisposable
    {
        private readonly DesktopProcess child;
        private readonly bool video;
        /// <summary>
        /// Holds only the last 20 stderr lines; older lines are dropped as new ones arrive.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<string> errors = new();
        private readonly Task errorReader;
        private readonly Task progressReader;
        /// <summary>
        /// Written by the stdout reader and read through Interlocked so 64-bit reads are not torn.
        /// </summary>
        private long frames;

        public long Frames => Interlocked.Read(ref frames);
        public int ProcessId => child.ProcessId;
        public bool HasExited => child.HasExited;
        public string Failure => string.Join(" / ", errors);
        public EncoderStopResult? StopResult { get; private set; }

        public EncoderRun(string executable, IReadOnlyList<string> arguments, string desktop, Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token, bool video)
        {
            this.video = video;
            child = new DesktopProcess(executable, arguments, desktop, token);
            errorReader = ReadErrors();
            progressReader = ReadProgress();
        }

        private async Task ReadErrors()
        {
            while (await child.StandardError.ReadLineAsync() is { } line)
            {
                errors.Enqueue(line);
                while (errors.Count > 20)
                {
                    errors.TryDequeue(out _);
                }
            }
        }

        private async Task ReadProgress()
        {
            while (await child.StandardOutput.ReadLineAsync() is { } line)
            {
                // Only lines shaped like "frame=123" update the count; anything else on stdout is
                // ignored.
                if (line.StartsWith("frame=", StringComparison.Ordinal) && long.TryParse(line.AsSpan(6), out var value))
                {
                    Interlocked.Exchange(ref frames, value);
                }
            }
        }

        public void Check()
        {
            if (!HasExited)
            {
                return;
            }
            // Waits for the readers first so Failure includes the final stderr lines.
            DrainOutput();
            throw new RemoteFault("ENCODER_EXITED", $"{(video ? "映像" : "音声")}の圧縮が終了しました（{child.ExitCode}）。{Failure}");
        }

        private void DrainOutput()
        {
            try
            {
                // Bounded at 3 s; a timeout raises its own fault with whatever stderr text was
                // collected.
                Task.WhenAll(errorReader, progressReader).WaitAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
            }
            catch (TimeoutException)
            {
                throw new RemoteFault("ENCODER_LOG_TIMEOUT", "圧縮processの診断出力を回収できませんでした。" + Failure);
            }
        }

        public void Dispose() => Stop(terminate: video);

        public void Stop(bool terminate)
        {
            var failures = new List<Exception>();
            void Attempt(Action action)
            {
                try
                {
                    action();
                }
                catch (Exception cause)
                {
                    failures.Add(cause);
                }
            }

            var requested = false;
            Attempt(() =>
            {
                if (terminate)
                {
                    // requested records whether termination was actually requested, which excuses
                    // a non-zero exit code below.
                    requested = child.TerminateCapture();
                }
                else
                {
                    child.Stop();
                }
            });
            Attempt(DrainOutput);
            Attempt(() =>
            {
                StopResult = new(requested, child.ExitCode);
                // An unrequested stop counts as failed only when the exit code is non-zero;
                // StopResult is set before that check so callers see it either way.
                if (!requested && child.ExitCode != 0)
                {
                    throw new RemoteFault("ENCODER_EXITED", $"圧縮processが異常終了しました（{child.ExitCode}）。{Failure}");
                }
            });
            // The child is disposed even when the earlier steps failed.
            Attempt(child.Dispose);
            if (failures.Count == 1)
            {
                ExceptionDispatchInfo.Capture(failures[0]).Throw();
            }
            if (failures.Count > 1)
            {
                throw new AggregateException("圧縮processの終了と後始末に失敗しました。", failures);
            }
        }
    }
}
