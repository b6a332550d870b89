/*
 * Sends this machine's audio output into a session and plays audio received from it. AudioSender
 * requests 24 kHz 16-bit mono loopback capture and cuts each capture buffer into chunks of at most
 * 1600 bytes. It queues them in a small bounded channel that a background task drains into the
 * exchange. AudioPlayback opens an output device on the first accepted chunk and drops it on
 * device errors, so the next chunk reopens it.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Channels;
using NAudio;
using NAudio.Wave;
using TeldeNor.Core;

namespace TeldeNor.Windows;

public partial class MainWindow
{
    sealed record PinAttempts(int Failures, DateTimeOffset Until);

    sealed class AudioSender : IDisposable
    {
        readonly WasapiLoopbackCapture capture;
        readonly Task pump;
        readonly CancellationTokenSource stop = new();
        /// <summary>
        /// At 48000 bytes per second, a 1600-byte chunk is about 33 ms of audio, so 8 chunks hold
        /// about 267 ms. When the queue is full, the oldest chunk is dropped so that delay never
        /// grows past that.
        /// </summary>
        readonly Channel<byte[]> samples = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(8)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = true
        });

        public AudioSender(SessionExchange exchange)
        {
            capture = new WasapiLoopbackCapture { WaveFormat = new WaveFormat(24000, 16, 1) };
            capture.DataAvailable += (_, e) =>
            {
                for (var offset = 0; offset < e.BytesRecorded; offset += 1600)
                {
                    // Clearing the low bit keeps whole 16-bit samples. For example, 3201 recorded
                    // bytes give two 1600-byte chunks, and the last byte gives 0 and is skipped.
                    var count = Math.Min(1600, e.BytesRecorded - offset) & ~1;
                    if (count > 0) samples.Writer.TryWrite(e.Buffer.AsSpan(offset, count).ToArray());
                }
            };
            // Completing the writer lets the pump finish the queued chunks and then leave its
            // loop.
            capture.RecordingStopped += (_, _) => samples.Writer.TryComplete();
            try { capture.StartRecording(); }
            catch
            {
                // The pump has not started yet, so both resources are released here before the
                // exception is rethrown.
                capture.Dispose();
                stop.Dispose();
                throw;
            }
            pump = Task.Run(async () =>
            {
                // Cancellation, a closed connection or a completed channel ends the loop and is
                // only traced. Any other exception faults the task.
                try
                {
                    await foreach (var chunk in samples.Reader.ReadAllAsync(stop.Token).ConfigureAwait(false))
                        await exchange.SendAudioAsync(chunk, 24000, 1).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or OperationCanceledException or InvalidOperationException)
                {
                    Trace.TraceInformation("TeldeNor audio: {0}", exception.GetType().Name);
                }
            });
        }

        public void Dispose()
        {
            stop.Cancel();
            samples.Writer.TryComplete();
            capture.Dispose();
            // The token source is disposed only after the pump ends, because its reader still uses
            // the token.
            pump.ContinueWith(_ => stop.Dispose(), TaskScheduler.Default);
        }
    }

    sealed class AudioPlayback
    {
        BufferedWaveProvider? buffer;
        WaveOutEvent? player;
        readonly object gate = new();

        public void Accept(byte[] samples, int rate, int channels)
        {
            // The buffer is built for 24 kHz mono only, so chunks in any other format are ignored.
            if (rate != 24000 || channels != 1) return;
            lock (gate)
            {
                try
                {
                    if (player is null)
                    {
                        // 360 ms is 17280 bytes. If it overflows, new samples are discarded
                        // instead of throwing.
                        buffer = new BufferedWaveProvider(new WaveFormat(rate, 16, channels))
                        {
                            BufferDuration = TimeSpan.FromMilliseconds(360),
                            DiscardOnBufferOverflow = true
                        };
                        player = new WaveOutEvent { DesiredLatency = 110, NumberOfBuffers = 3 };
                        player.Init(buffer);
                        player.Play();
                    }
                    buffer!.AddSamples(samples, 0, samples.Length);
                }
                catch (Exception exception) when (exception is InvalidOperationException or MmException)
                {
                    // Reset runs inside the same lock, which is re-entrant, and the next Accept
                    // builds a fresh device.
                    Reset();
                }
            }
        }

        public void Reset()
        {
            lock (gate)
            {
                player?.Dispose();
                player = null;
                buffer = null;
            }
        }
    }

    sealed class TrayColors : System.Windows.Forms.ProfessionalColorTable
    {
        public override System.Drawing.Color ToolStripDropDownBackground => System.Drawing.Color.FromArgb(27, 39, 58);
        public override System.Drawing.Color MenuBorder => System.Drawing.Color.FromArgb(61, 76, 103);
        public override System.Drawing.Color MenuItemSelected => System.Drawing.Color.FromArgb(60, 54, 92);
        /// <summary>
        /// Border and gradient reuse the selected color, so a hovered item draws as one flat fill.
        /// </summary>
        public override System.Drawing.Color MenuItemBorder => MenuItemSelected;
        public override System.Drawing.Color MenuItemSelectedGradientBegin => MenuItemSelected;
        public override System.Drawing.Color MenuItemSelectedGradientEnd => MenuItemSelected;
    }
}
