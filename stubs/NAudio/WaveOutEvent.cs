// Stand-in for the sound device: NAudio's WaveOutEvent, which pulls samples at real-time pace and drops them (no audio output).
using System;
using System.Diagnostics;
using System.Threading;

namespace NAudio.Wave
{
    /// <summary>A background thread reads the provider every 20 ms; playback stops when it returns nothing or throws.</summary>
    public class WaveOutEvent : IDisposable
    {
        private readonly object gate = new object();
        private ISampleProvider source;
        private Thread thread;
        private volatile bool stopRequested;
        private long samplesRead;
        public int DesiredLatency { get; set; } = 300;
        public int NumberOfBuffers { get; set; } = 2;
        public PlaybackState PlaybackState { get; private set; } = PlaybackState.Stopped;

        public void Init(ISampleProvider sampleProvider)
        {
            if (PlaybackState != PlaybackState.Stopped) throw new InvalidOperationException("Can't re-initialize during playback");
            source = sampleProvider ?? throw new ArgumentNullException(nameof(sampleProvider));
            Interlocked.Exchange(ref samplesRead, 0);
        }

        public void Play()
        {
            if (source == null) throw new InvalidOperationException("Must call Init first");
            lock (gate)
            {
                if (PlaybackState == PlaybackState.Playing) return;
                stopRequested = false;
                PlaybackState = PlaybackState.Playing;
                thread = new Thread(Pump) { IsBackground = true, Name = "WaveOutEvent stand-in" };
                thread.Start();
            }
        }

        public void Stop()
        {
            Thread running;
            lock (gate) { stopRequested = true; running = thread; thread = null; }
            if (running != null && running != Thread.CurrentThread) running.Join();
            PlaybackState = PlaybackState.Stopped;
        }

        /// <summary>Bytes consumed so far, in the provider's format (32-bit float samples).</summary>
        public long GetPosition() => Interlocked.Read(ref samplesRead) * 4;

        public void Dispose() { Stop(); source = null; }

        /// <summary>
        /// Samples are read at real-time pace and dropped with no audio device, and an exception
        /// from the provider ends playback silently; NAudio's WaveOutEvent plays them on the output
        /// device and reports the stop, with any exception, through its PlaybackStopped event.
        /// </summary>
        private void Pump()
        {
            WaveFormat format = source.WaveFormat;
            long perSecond = (long)format.SampleRate * format.Channels;
            var buffer = new float[Math.Max(format.Channels, (int)(perSecond / 50) * 2)];
            var clock = Stopwatch.StartNew();
            long due = 0;
            try
            {
                while (!stopRequested)
                {
                    // Whole frames owed by the elapsed real time, read in buffer-sized pieces.
                    long owed = (long)(clock.Elapsed.TotalSeconds * format.SampleRate) * format.Channels - due;
                    while (owed > 0 && !stopRequested)
                    {
                        int n = source.Read(buffer, 0, (int)Math.Min(owed, buffer.Length));
                        if (n <= 0) { stopRequested = true; break; }
                        Interlocked.Add(ref samplesRead, n); due += n; owed -= n;
                    }
                    Thread.Sleep(20);
                }
            }
            catch (Exception) { }
            lock (gate) { if (thread == Thread.CurrentThread) thread = null; }
            PlaybackState = PlaybackState.Stopped;
        }
    }
}
