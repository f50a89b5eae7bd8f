using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace SomDaJanela
{
    /// <summary>
    /// WASAPI process loopback of one process and its child processes, in shared mode, as 48 kHz
    /// stereo 32-bit float, started on construction. A failure throws.
    /// </summary>
    public sealed class Capture : IDisposable
    {
        private const uint AUDCLNT_STREAMFLAGS_LOOPBACK = 0x00020000;
        private const uint AUDCLNT_STREAMFLAGS_EVENTCALLBACK = 0x00040000;
        private const uint AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM = 0x80000000;
        private const uint AUDCLNT_BUFFERFLAGS_SILENT = 0x2;
        private const uint PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE = 0;
        private const long BufferDuration = 200000; // 20 ms, em unidades de 100 ns

        private readonly IAudioClient client;
        private readonly IAudioCaptureClient captureClient;
        private readonly AutoResetEvent ready = new AutoResetEvent(false);

        public uint Pid { get; private set; }

        /// <summary>
        /// Signaled by the audio engine when a packet waits.
        /// </summary>
        public WaitHandle Ready { get { return ready; } }

        public Capture(uint pid)
        {
            Pid = pid;
            var parameters = new Native.ActivationParams
            {
                ActivationType = Native.AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK,
                TargetProcessId = pid,
                ProcessLoopbackMode = PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE,
            };
            var pin = GCHandle.Alloc(parameters, GCHandleType.Pinned);
            try
            {
                var variant = new Native.BlobVariant
                {
                    vt = Native.VT_BLOB,
                    size = (uint)Marshal.SizeOf(typeof(Native.ActivationParams)),
                    data = pin.AddrOfPinnedObject(),
                };
                var iid = typeof(IAudioClient).GUID;
                var handler = new Activated();
                IActivateAudioInterfaceAsyncOperation operation;
                Check(Native.ActivateAudioInterfaceAsync(Native.VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK, ref iid, ref variant, handler, out operation));
                handler.Done.WaitOne();
                int result;
                object activated;
                Check(operation.GetActivateResult(out result, out activated));
                Check(result);
                client = (IAudioClient)activated;
            }
            finally { pin.Free(); }

            var format = new Native.WaveFormat
            {
                wFormatTag = Native.WAVE_FORMAT_IEEE_FLOAT,
                nChannels = 2,
                nSamplesPerSec = 48000,
                nAvgBytesPerSec = 48000 * 8,
                nBlockAlign = 8,
                wBitsPerSample = 32,
            };
            Check(client.Initialize(0, AUDCLNT_STREAMFLAGS_LOOPBACK | AUDCLNT_STREAMFLAGS_EVENTCALLBACK | AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM,
                BufferDuration, 0, ref format, IntPtr.Zero));
            Check(client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle()));
            var serviceIid = typeof(IAudioCaptureClient).GUID;
            object service;
            Check(client.GetService(ref serviceIid, out service));
            captureClient = (IAudioCaptureClient)service;
            Check(client.Start());
        }

        /// <summary>
        /// Moves every waiting packet into the fifo and returns the frames moved.
        /// </summary>
        public int Drain(Fifo fifo)
        {
            var moved = 0;
            while (true)
            {
                uint packet;
                Check(captureClient.GetNextPacketSize(out packet));
                if (packet == 0) return moved;
                IntPtr data;
                uint frames, flags;
                ulong devicePosition, qpcPosition;
                Check(captureClient.GetBuffer(out data, out frames, out flags, out devicePosition, out qpcPosition));
                // Pacote marcado como mudo entra como zeros.
                fifo.Write((flags & AUDCLNT_BUFFERFLAGS_SILENT) != 0 ? IntPtr.Zero : data, (int)frames);
                Check(captureClient.ReleaseBuffer(frames));
                moved += (int)frames;
            }
        }

        public void Dispose()
        {
            client.Stop();
            Marshal.ReleaseComObject(captureClient);
            Marshal.ReleaseComObject(client);
            ready.Dispose();
        }

        /// <summary>
        /// Throws for a failed HRESULT, ignoring any error info left by earlier calls.
        /// </summary>
        public static void Check(int hresult)
        {
            if (hresult < 0) Marshal.ThrowExceptionForHR(hresult, new IntPtr(-1));
        }

        /// <summary>
        /// ActivateAudioInterfaceAsync requires an agile handler; it is called once, from a
        /// worker thread.
        /// </summary>
        [ComVisible(true)]
        private sealed class Activated : IActivateAudioInterfaceCompletionHandler, IAgileObject
        {
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation) { Done.Set(); }
        }
    }

    /// <summary>
    /// A queue of interleaved stereo float frames.
    /// </summary>
    public sealed class Fifo
    {
        private float[] samples = new float[48000 * 2];
        private int start;
        private int count;

        public int Frames { get { return count / 2; } }

        /// <summary>
        /// Appends frames read from data, or silent frames when data is IntPtr.Zero.
        /// </summary>
        public void Write(IntPtr data, int frames)
        {
            var floats = frames * 2;
            if (start + count + floats > samples.Length)
            {
                // Move o que há para o começo, num vetor maior se ainda não couber.
                var target = count + floats > samples.Length ? new float[Math.Max(samples.Length * 2, count + floats)] : samples;
                Array.Copy(samples, start, target, 0, count);
                samples = target;
                start = 0;
            }
            if (data == IntPtr.Zero) Array.Clear(samples, start + count, floats);
            else Marshal.Copy(data, samples, start + count, floats);
            count += floats;
        }

        /// <summary>
        /// Adds the oldest frames into mix and removes them; with fewer queued, those there are.
        /// </summary>
        public void MixInto(float[] mix, int frames)
        {
            var floats = Math.Min(frames, Frames) * 2;
            for (var i = 0; i < floats; i++) mix[i] += samples[start + i];
            Drop(floats / 2);
        }

        /// <summary>
        /// Discards the oldest frames.
        /// </summary>
        public void Drop(int frames)
        {
            var floats = Math.Min(frames, Frames) * 2;
            start += floats;
            count -= floats;
            if (count == 0) start = 0;
        }

        /// <summary>
        /// Moves every queued frame into buffer as float32 bytes, replacing buffer with a larger
        /// array when it is too small, and returns the byte count.
        /// </summary>
        public int TakeBytes(ref byte[] buffer)
        {
            var bytes = count * 4;
            if (buffer.Length < bytes) buffer = new byte[bytes];
            Buffer.BlockCopy(samples, start * 4, buffer, 0, bytes);
            start = 0;
            count = 0;
            return bytes;
        }
    }
}
