/*
 * Records audio from the default DirectSound capture device into a circular capture buffer. 开始采集
 * resets the counters, can write a placeholder PCM WAV header, and starts both the buffer and a
 * worker thread. Each time m_信号量 is signalled, that thread copies the bytes captured since the
 * last read to the writer and the callback. 停止采集 wakes and joins the thread, then patches the
 * header lengths. The copy step holds a lock on the instance, and pausing still consumes captured
 * bytes but discards them.
 */
using System;
using System.IO;
using Microsoft.DirectX.DirectSound;
using System.Threading;
using System.Windows.Forms;

namespace Daemon_MP3_Recorder
{
    //采样率的枚举
    public enum 声音采样率
    {
        Hz_11025 = 11025,
        Hz_22050 = 22050,
        Hz_44100 = 44100
    }


    public class WaveRecorder : WaveProc
    {
        CaptureBuffer m_捕捉缓冲区;
        Action<byte[]> m_捕捉数据到达;   //录音事件
        BinaryWriter m_Writer;  //录音数据的写入流
        bool m_是否写Wav头;  //是否写Wav头

        //构造函数
        public WaveRecorder(声音采样率 采样率, short 声道, short 采样位数, int 通知的个数, int 通知缓冲区大小)
            : base(采样率, 声道, 采样位数, 通知的个数, 通知缓冲区大小)
        {
        }

        public WaveRecorder(声音采样率 采样率, short 声道, short 采样位数)
            : base(采样率, 声道, 采样位数)
        {
        }


        //设置采集数据的去向
        void 采集数据写入流(Stream stream, bool 是否写入Wav头)
        {
            // A null stream turns off file output. The header is written at the stream's current
            // position, but 停止采集 later patches offsets 4 and 40 counted from the start, so the
            // stream should begin at position 0.
            m_Writer = stream == null ? null : new BinaryWriter(stream);
            m_是否写Wav头 = 是否写入Wav头;
            if (m_Writer == null || !是否写入Wav头) return;
            // Both size fields start as 0 and are filled in by 停止采集; the header written here is
            // the 44-byte standard PCM layout.
            int data_size = 0;			//一开始长度设为0
            m_Writer.Write("RIFF".ToCharArray());
            m_Writer.Write(data_size);
            m_Writer.Write("WAVE".ToCharArray());
            m_Writer.Write("fmt ".ToCharArray());
            // The fmt chunk body is 16 bytes, and the format tag is PCM.
            m_Writer.Write(16);
            m_Writer.Write((short)WaveFormatTag.Pcm);
            m_Writer.Write(mWavFormat.Channels);
            m_Writer.Write(mWavFormat.SamplesPerSecond);
            m_Writer.Write(mWavFormat.AverageBytesPerSecond);
            m_Writer.Write(mWavFormat.BlockAlign);
            m_Writer.Write(mWavFormat.BitsPerSample);
            m_Writer.Write("data".ToCharArray());
            m_Writer.Write(data_size);
        }

        //创建捕捉设备
        Capture 创建捕捉设备()
        {
            return new Capture();
        }

        //创建捕捉缓冲区
        void 创建捕捉缓冲区(Capture dev)
        {
            //设置缓冲区
            CaptureBufferDescription desc = new CaptureBufferDescription();
            desc.Format = mWavFormat;
            // The same 缓冲区大小 is the wrap length used when RecordCapturedData advances its read
            // pointer.
            desc.BufferBytes = 缓冲区大小;

            //创建缓冲区
            m_捕捉缓冲区 = new CaptureBuffer(desc, dev);
        }

        //采集器工作线程
        void RecoData()
        {
            //只要没停止就不断循环,通过录音事件来处理录音数据
            while (!m_线程是否停止)
            {
                // Blocks until a buffer notification or the Set in 停止采集 arrives; after the stop
                // signal, one more RecordCapturedData runs and drains what remains before the loop
                // test ends the thread.
                m_信号量.WaitOne(Timeout.Infinite, true);
                RecordCapturedData();
            }
        }


        void RecordCapturedData()
        {
            int 当前光标位置 = 0;
            int 录音光标位置 = 0;

            Monitor.Enter(this);
            try
            {
                #region 获得要采集的数据
                m_捕捉缓冲区.GetCurrentPosition(out 录音光标位置, out 当前光标位置);
                // These are the bytes captured since the last read, wrapping around the circular
                // buffer. For example, with size 8192, last position 7000 and cursor 1000, the
                // result is -6000, corrected to 2192, and the pointer then moves to
                // (7000+2192)%8192 = 1000.
                int 要采集量 = 当前光标位置 - m_最后成功读取或写入的缓冲区位置;

                //0说明没有数据需要采集
                if (要采集量 == 0) return;
                if (要采集量 < 0) 要采集量 += 缓冲区大小;
                //读取要采集的数据
                Byte[] 采集到的数据 = (Byte[])m_捕捉缓冲区.Read(m_最后成功读取或写入的缓冲区位置, typeof(byte), LockFlag.FromWriteCursor, 要采集量);
                #endregion


                #region 采集到的数据的去向
                // While paused, the data is still read and the pointer still advances, but the
                // bytes are dropped and not counted, so they reach neither the file nor the header
                // lengths.
                if (!暂停采集)
                {
                    //1.写入到Wav文件
                    if (m_Writer != null)
                        m_Writer.Write(采集到的数据, 0, 要采集量);

                    //2.发送到流转发器
                    if (m_捕捉数据到达 != null)
                        m_捕捉数据到达(采集到的数据);

                    //统计已经处理的数据
                    m_所有处理数据统计 += 要采集量;
                }
                #endregion

                //更新已记录的指针
                m_最后成功读取或写入的缓冲区位置 += 要采集量;
                m_最后成功读取或写入的缓冲区位置 %= 缓冲区大小; // 缓冲类是循环的
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        #region 外部接口

        /// <summary>
        /// 开始采集
        /// </summary>
        /// <param name="捕捉数据到达">每次采集得到数据以后触发的事件</param>
        /// <param name="stream">采集的数据写入到的流</param>
        /// <param name="是否写入Wav头">采集的数据是否自动写入wav头(如果流的一开始就写入wav头,则采集的数据的长度必须知道,否则wav头是不完整的</param>
        public void 开始采集(Action<byte[]> 捕捉数据到达, Stream stream, bool 是否写入Wav头)
        {
            //1.初始化变量
            m_捕捉数据到达 = 捕捉数据到达;
            采集数据写入流(stream, 是否写入Wav头);
            m_线程是否停止 = false;
            m_所有处理数据统计 = 0;
            m_最后成功读取或写入的缓冲区位置 = 0;

            //2.创建采集设备
            Capture dev = 创建捕捉设备();

            //3.创建捕捉缓冲区
            创建捕捉缓冲区(dev);

            //4.设定通知
            设置通知(m_捕捉缓冲区);

            //5.启动线程
            m_捕捉缓冲区.Start(true);
            m_操作线程 = new Thread(new ThreadStart(RecoData));
            m_操作线程.Start();
        }

        /// <summary>
        /// 停止采集
        /// </summary>
        /// <param name="同时关闭写入流">停止的时候是否关闭数据流(如果数据流是文件流),或者其它(比如流转发器的流)</param>
        public void 停止采集(bool 同时关闭写入流)
        {
            //停止线程
            m_线程是否停止 = true;

            //停止采集并且发出信号
            if (m_捕捉缓冲区 != null)
            {
                m_捕捉缓冲区.Stop();
                m_信号量.Set();   //停止的时候发出信号量
                // Joining makes sure the final drain has finished and m_所有处理数据统计 holds its final
                // value before the header is patched.
                m_操作线程.Join();
            }

            //写入文件的长度
            if (m_Writer != null)
            {
                if (m_是否写Wav头)
                {
                    m_Writer.Seek(4, SeekOrigin.Begin);
                    // The RIFF size is the data bytes plus the 36 header bytes after this field,
                    // so 88200 data bytes give 88236; offset 40 holds the data size itself.
                    m_Writer.Write(m_所有处理数据统计 + 36);

                    m_Writer.Seek(40, SeekOrigin.Begin);
                    m_Writer.Write(m_所有处理数据统计);
                }
                m_Writer.Flush();


                //关闭文件
                if (同时关闭写入流)
                {
                    // Closing is optional, so a stream shared with other consumers can stay open.
                    m_Writer.BaseStream.Close();
                }
            }
        }


        /// <summary>
        /// 暂停采集
        /// </summary>
        public bool 暂停采集
        {
            get { return m_暂停; }
            set { m_暂停 = value; }
        }

        #endregion
    }
}
