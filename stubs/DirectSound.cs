// Stand-in for Microsoft.DirectX.DirectSound, Windows' sound device API, which does not exist here.
// Capture reads its sound from the raw PCM file named by CAPTURE_INPUT (silence when unset and
// after the file's end); playback appends the bytes it plays to the file named by PLAYBACK_OUTPUT.
// Both buffers are rings whose cursor a clock moves on every 10 ms by that time's worth of sound.
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace Microsoft.DirectX.DirectSound
{
    public enum WaveFormatTag { Pcm = 1 }

    public enum LockFlag { FromWriteCursor = 1 }

    public enum BufferPlayFlags { Looping = 1 }

    public enum CooperativeLevel { Normal = 1 }

    public struct WaveFormat
    {
        public WaveFormatTag FormatTag;
        public int SamplesPerSecond;
        public int AverageBytesPerSecond;
        public short Channels;
        public short BlockAlign;
        public short BitsPerSample;
    }

    public struct BufferPositionNotify
    {
        public int Offset;
        public IntPtr EventNotifyHandle;
    }

    public class CaptureBufferDescription
    {
        public WaveFormat Format;
        public int BufferBytes;
    }

    public class BufferDescription
    {
        internal readonly WaveFormat Format;
        public int BufferBytes;
        public bool ControlVolume, ControlPositionNotify, CanGetCurrentPosition, Control3D,
            ControlEffects, ControlFrequency, ControlPan, GlobalFocus;

        public BufferDescription(WaveFormat format)
        {
            Format = format;
        }
    }

    public class Device
    {
        /// <summary>
        /// This stub ignores owner and level. DirectSound uses this call to set how the device is
        /// shared with other applications.
        /// </summary>
        public void SetCooperativeLevel(Control owner, CooperativeLevel level)
        {
        }
    }

    public class Capture
    {
        internal readonly Stream Input;

        public Capture()
        {
            string path = Environment.GetEnvironmentVariable("CAPTURE_INPUT");
            Input = string.IsNullOrEmpty(path) ? Stream.Null : new MemoryStream(File.ReadAllBytes(path));
        }
    }

    public class Notify
    {
        readonly SoundRing buffer;

        public Notify(CaptureBuffer buffer)
        {
            this.buffer = buffer;
        }

        public Notify(SecondaryBuffer buffer)
        {
            this.buffer = buffer;
        }

        public void SetNotificationPositions(BufferPositionNotify[] positions)
        {
            buffer.SetNotifications(positions);
        }
    }

    // The ring and clock that capture and playback share.
    public abstract class SoundRing
    {
        readonly byte[] ring;
        readonly int step;
        int cursor;
        BufferPositionNotify[] notifications = new BufferPositionNotify[0];
        EventWaitHandle[] events = new EventWaitHandle[0];
        Thread clock;
        volatile bool running;

        internal SoundRing(int bufferBytes, WaveFormat format)
        {
            ring = new byte[bufferBytes];
            step = format.AverageBytesPerSecond / 100 / format.BlockAlign * format.BlockAlign;
        }

        internal void SetNotifications(BufferPositionNotify[] positions)
        {
            notifications = positions;
            events = Array.ConvertAll(positions, p => new EventWaitHandle(false, EventResetMode.AutoReset)
            {
                SafeWaitHandle = new SafeWaitHandle(p.EventNotifyHandle, false)
            });
        }

        // Hands over the step's bytes at the cursor: capture fills them, playback plays them.
        protected abstract void Pass(int at, int count);

        protected void StartClock()
        {
            running = true;
            clock = new Thread(() =>
            {
                while (running)
                {
                    Thread.Sleep(10);
                    Tick();
                }
            }) { IsBackground = true };
            clock.Start();
        }

        void Tick()
        {
            lock (ring)
            {
                Pass(cursor, step);
                for (int i = 0; i < notifications.Length; i++)
                {
                    if ((notifications[i].Offset - cursor + ring.Length) % ring.Length < step)
                        events[i].Set();
                }
                cursor = (cursor + step) % ring.Length;
            }
        }

        public virtual void Stop()
        {
            running = false;
            clock.Join();
        }

        // Both positions are the one cursor.
        public void GetCurrentPosition(out int devicePosition, out int dataPosition)
        {
            lock (ring)
            {
                devicePosition = dataPosition = cursor;
            }
        }

        protected void CopyIn(int at, byte[] data)
        {
            lock (ring)
            {
                for (int i = 0; i < data.Length; i++)
                    ring[(at + i) % ring.Length] = data[i];
            }
        }

        protected byte[] CopyOut(int at, int count)
        {
            byte[] data = new byte[count];
            lock (ring)
            {
                for (int i = 0; i < count; i++)
                    data[i] = ring[(at + i) % ring.Length];
            }
            return data;
        }
    }

    public class CaptureBuffer : SoundRing
    {
        readonly Stream input;

        public CaptureBuffer(CaptureBufferDescription description, Capture capture)
            : base(description.BufferBytes, description.Format)
        {
            input = capture.Input;
        }

        /// <summary>
        /// This stub ignores looping and always wraps around the ring, whereas DirectSound stops a
        /// non-looping capture at the buffer's end.
        /// </summary>
        public void Start(bool looping)
        {
            StartClock();
        }

        public Array Read(int sourceLocation, Type returnedDataType, LockFlag flag, params int[] ranks)
        {
            // This stub ignores returnedDataType and flag and always returns a byte array of
            // ranks[0] bytes.
            return CopyOut(sourceLocation, ranks[0]);
        }

        protected override void Pass(int at, int count)
        {
            byte[] data = new byte[count];
            input.Read(data, 0, count);
            CopyIn(at, data);
        }
    }

    public class SecondaryBuffer : SoundRing
    {
        Stream output = Stream.Null;

        public SecondaryBuffer(BufferDescription description, Device device)
            : base(description.BufferBytes, description.Format)
        {
        }

        public void Write(int bufferStartingLocation, Stream data, int numberOfBytesToWrite, LockFlag flags)
        {
            byte[] bytes = new byte[numberOfBytesToWrite];
            data.Read(bytes, 0, numberOfBytesToWrite);
            CopyIn(bufferStartingLocation, bytes);
        }

        public void Play(int priority, BufferPlayFlags flags)
        {
            // This stub ignores priority and flags and always loops; DirectSound plays a buffer
            // once unless Looping is given.
            string path = Environment.GetEnvironmentVariable("PLAYBACK_OUTPUT");
            output = string.IsNullOrEmpty(path) ? Stream.Null : File.Create(path);
            StartClock();
        }

        public override void Stop()
        {
            base.Stop();
            output.Close();
        }

        protected override void Pass(int at, int count)
        {
            output.Write(CopyOut(at, count), 0, count);
        }
    }
}
