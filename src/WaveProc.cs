/*
 * Plays PCM audio through a DirectSound secondary buffer that is used as a ring. WaveProc builds
 * the PCM format and splits the ring into equal notification segments, each of which signals one
 * shared AutoResetEvent. WavePlayer collects caller data in a MemoryStream staging area that has
 * its own read and write offsets. A worker thread waits on the event and copies staged bytes into
 * the ring, starting at the last written ring position. 开始播放 must run before any audio is heard,
 * 停止播放 ends the thread, and every touch of the staging offsets is serialized with lock(this).
 */
using System;
using Microsoft.DirectX.DirectSound;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Security.Permissions;

namespace Daemon_MP3_Recorder
{
    /// <summary>
    /// 声音处理的虚基类
    /// 通过Wave格式来设置一个缓冲区，根据提供的信号量进行触发
    /// 主要的数据：环形缓冲区大小（通知缓冲区的个数*每次的大小）
    ///             最后成功读取或写入的缓冲区位置
    ///             “操作”线程
    /// </summary>
    public class WaveProc
    {
        /// <summary>
        /// 采集接口完全按照Microsoft.DirectX.DirectSound.dll来提供，所以如果使用了，还需要引用该.dll
        /// </summary>
        protected WaveFormat mWavFormat;
        /// <summary>
        /// 通知单元个数
        /// </summary>
        protected int m_缓冲区通知个数;
        /// <summary>
        /// 每个通知单元的内存大小
        /// </summary>
        protected int m_缓冲区通知大小;
        /// <summary>
        /// 标记最后一次处理数据以后，缓冲区停留的位置
        /// </summary>
        protected int m_最后成功读取或写入的缓冲区位置;

        /// <summary>
        /// 当前所有操作的数据总和
        /// </summary>
        protected int m_所有处理数据统计;

        /// <summary>
        /// 通知缓冲区对象
        /// </summary>
        protected Notify m_缓冲区通知;
        /// <summary>
        /// 同步信号量对象，用作缓冲区通知的触发对象
        /// </summary>
        protected AutoResetEvent m_信号量;
        /// <summary>
        /// 对主缓冲区进行操作的线程，该线程被信号量触发，开启时进入阻塞状态
        /// </summary>
        protected Thread m_操作线程;

        /// <summary>
        /// 当前线程是否已经结束的标志
        /// </summary>
        protected bool m_线程是否停止;
        /// <summary>
        /// 标记线程是否处于暂停状态（目前还没有提供暂停方法）
        /// </summary>
        protected bool m_暂停;

        /// <summary>
        /// 用特定的缓冲区大小（通知个数×通知缓冲区大小）产生Wav格式
        /// 在给定激活间隔大小的情况下，考虑到临界状态，通知个数至少应该为2（目前采用6个）
        /// </summary>
        /// <param name="采样率">指定采样数据的压缩率</param>
        /// <param name="声道">单声道、双声道等</param>
        /// <param name="采样位数">16位、32位等</param>
        /// <param name="通知的个数">指定通知的个数</param>
        /// <param name="通知缓冲区大小">每个通知激活时所处理的数据单位</param>
        protected WaveProc(声音采样率 采样率, short 声道, short 采样位数, int 通知的个数, int 通知缓冲区大小)
        {
            // The format is built first because the derived ring size and the per-second byte rate
            // both come from it.
            mWavFormat = 生成Wav文件格式(采样率, 声道, 采样位数);
            m_缓冲区通知个数 = 通知的个数;
            m_缓冲区通知大小 = 通知缓冲区大小;
        }

        /// <summary>
        /// 生成Wav文件格式，并约定通知一次为一秒
        /// </summary>
        /// <param name="采样率">指定采样数据的压缩率</param>
        /// <param name="声道">单声道、双声道等</param>
        /// <param name="采样位数">16位、32位等</param>
        protected WaveProc(声音采样率 采样率, short 声道, short 采样位数)
        {
            mWavFormat = 生成Wav文件格式(采样率, 声道, 采样位数);
            m_缓冲区通知个数 = 6;
            // Each segment holds one second of audio, so the ring holds six seconds. For an enum
            // value of 44100 in stereo at 16 bits, a segment is 176400 bytes and the ring is
            // 1058400 bytes.
            m_缓冲区通知大小 = mWavFormat.AverageBytesPerSecond;
        }

        /// <summary>
        /// 返回当前为主缓冲区设置的大小
        /// </summary>
        protected int 缓冲区大小
        {
            get
            {
                // This product is used for the ring allocation, the wrap-around in Play, the
                // modulo on the ring position and the initial scratch array size, so all of them
                // stay consistent.
                return m_缓冲区通知大小 * m_缓冲区通知个数;
            }
        }

        /// <summary>
        /// 根据提供的参数生成声音数据格式结构体
        /// </summary>
        protected WaveFormat 生成Wav文件格式(声音采样率 采样率, short 声道, short 采样位数)
        {
            WaveFormat mWavFormat = new WaveFormat();
            mWavFormat.FormatTag = WaveFormatTag.Pcm;///这里要写死Pcm
            mWavFormat.SamplesPerSecond = (int)采样率;///这里选择的采样数值应该为枚举的数值
            mWavFormat.BitsPerSample = 采样位数;
            mWavFormat.Channels = 声道;
            // Bytes per sample frame, using integer division. Stereo 16-bit gives 2*16/8 = 4, and
            // mono 8-bit gives 1.
            mWavFormat.BlockAlign = (short)(mWavFormat.Channels * mWavFormat.BitsPerSample / 8);//块对齐，每次取样的字节数
            // For example, 4 bytes per frame times 44100 frames per second gives 176400 bytes per
            // second.
            mWavFormat.AverageBytesPerSecond = mWavFormat.BlockAlign * mWavFormat.SamplesPerSecond;//平均每秒字节数（采样率）
            return mWavFormat;
        }

        /// <summary>
        /// 根据表示圆环缓冲区大小的缓冲区对象创建通知数组，并为每一个通知设置同步信号量
        /// 该方法必须被继承下去使用，这样进行再次封装是为了减少重用代码
        /// </summary>
        /// <param name="buf">表示环形缓冲区的对象，一般是SecondaryBuffer或是CaptureBuffer</param>
        protected void 设置通知(Object buf)
        {
            BufferPositionNotify[] posiNotify = new BufferPositionNotify[m_缓冲区通知个数];

            // A single auto-reset event serves every position. Notifications that arrive before
            // the thread wakes collapse into one wake-up, and Play copes with this by measuring
            // the distance from the write cursor rather than counting signals.
            m_信号量 = new AutoResetEvent(false);

            for (int i = 0; i < m_缓冲区通知个数; ++i)
            {
                // Each offset is the last byte of its segment. With 176400-byte segments the
                // offsets are 176399, 352799, and so on up to 1058399.
                posiNotify[i].Offset = (i + 1) * m_缓冲区通知大小 - 1;
                ///必须要用这个句柄，否则缓冲区通知，无法激发信号量
                posiNotify[i].EventNotifyHandle = m_信号量.SafeWaitHandle.DangerousGetHandle();
            }

            // Any object that is not a CaptureBuffer is cast as a SecondaryBuffer for the Notify
            // constructor.
            if (buf is CaptureBuffer)
            {
                m_缓冲区通知 = new Notify(buf as CaptureBuffer);
            }
            else
            {
                m_缓冲区通知 = new Notify(buf as SecondaryBuffer);
            }

            m_缓冲区通知.SetNotificationPositions(posiNotify);
        }
    }///WaveProc

    /// <summary>
    /// 专业开发商对microsoft.directX.direcSound中类的封装，进行播放的具体类
    /// </summary>
    public class WavePlayer : WaveProc
    {
        #region 重写基类方法
        /// <summary>
        /// 默认的数据暂存缓冲区大小（约为6M）
        /// </summary>
        private const int 缓冲区临界大小 = 1024 * 1024 * 6;

        /// <summary>
        /// 播放操作的环形缓冲区对象
        /// </summary>
        private SecondaryBuffer m_Buffer;

        /// <summary>
        /// 存储播放数据的临时缓冲区
        /// </summary>
        private MemoryStream m_数据暂存缓冲区;
        /// <summary>
        /// Scratch array used when compacting the staging stream. It starts at the ring size and
        /// grows only when a larger remainder has to be moved.
        /// </summary>
        private byte[] m_临时缓冲区;
        
        /// <summary>
        /// Staged bytes waiting to be played lie between the read offset and the write offset. Both
        /// offsets are changed only under lock(this).
        /// </summary>
        private int m_数据暂存缓冲区_读位置;
        private int m_数据暂存缓冲区_写位置;
        /// <summary>
        /// 在给定激活间隔大小的情况下，考虑到临界状态，通知个数至少应该为2（目前采用6个）
        /// </summary>
        /// <param name="采样率">指定采样数据的压缩率</param>
        /// <param name="声道">单声道、双声道等</param>
        /// <param name="采样位数">16位、32位等</param>
        /// <param name="通知的个数">指定通知的个数</param>
        /// <param name="通知缓冲区大小">每个通知激活时所处理的数据单位</param>
        public WavePlayer(
            声音采样率 采样率,
            short 声道,
            short 采样位数,
            int 通知的个数,
            int 通知缓冲区大小)
            : base(采样率, 声道, 采样位数, 通知的个数, 通知缓冲区大小)
        {
            // The base constructor has already set the notification count and size, so 缓冲区大小 is
            // valid when the scratch array is sized here.
            初始化数据暂存缓冲区();
        }

        /// <summary>
        /// 约定通知一次为一秒
        /// </summary>
        /// <param name="采样率">指定采样数据的压缩率</param>
        /// <param name="声道">单声道、双声道等</param>
        /// <param name="采样位数">16位、32位等</param>
        public WavePlayer(
            声音采样率 采样率,
            short 声道,
            short 采样位数)
            : base(采样率, 声道, 采样位数)
        {
            初始化数据暂存缓冲区();
        }

        /// <summary>
        /// 数据暂存缓冲区初始化，
        /// 根据程序的运行效率来看，一般一个音频的播放数据块大小为44kb左右
        /// 这样，采集方的记录频率差不多是每秒钟20次左右的速度进行记录数据
        /// 换言之，播放方应该也是该频率进行播放
        /// 但是VS中的microsoft.direct类提供的是高速低延迟播放方式，所以播放方的速度应该快于记录方，以无延迟为优
        /// </summary>
        void 初始化数据暂存缓冲区()
        {
            // The 6 MB value is only an initial capacity. The stream grows if writes pass it, and
            // Play compacts it once the read offset goes beyond that mark.
            m_数据暂存缓冲区 = new System.IO.MemoryStream(缓冲区临界大小);
            m_临时缓冲区 = new byte[this.缓冲区大小];
        }
        #endregion
        /// <summary>
        /// 这个方法需要提供一个指定的char数组，该数组的长度应该等于mWav格式的每秒钟平均字节数
        /// 类库中设置通知缓冲区，一次通知处理的数据应该等于Wav格式的每秒钟平均字节数
        /// </summary>
        public void 写入播放数据(byte[] buf, int len)
        {
            lock (this)
            {
                // Position is set explicitly because Play moves the same stream's Position when it
                // reads and compacts. Without this, new data would land wherever Play left the
                // stream.
                m_数据暂存缓冲区.Position = m_数据暂存缓冲区_写位置;
                m_数据暂存缓冲区.Write(buf, 0, len);
                m_数据暂存缓冲区_写位置 += len;
            }
        }

        #region WavePlayer的播放设备的设置和创建

        /// <summary>
        /// 创建根据控件创建DirectX支持的播放设备
        /// </summary>
        /// <param name="owner">创建播放设备的控件（一般是主窗体即可）</param>
        Device 创建设备(Control owner)
        {
            Device mDevice = new Device();
            // The device is bound to the owner control's window at the Normal cooperative level.
            mDevice.SetCooperativeLevel(owner, CooperativeLevel.Normal);

            return mDevice;
        }

        /// <summary>
        /// 创建播放缓冲对象，由于是播放对象，所以一定是SecondaryBuffer，而非CaptureBuffer
        /// </summary>
        void 创建播放缓冲区(Device dev)
        {
            BufferDescription description = new BufferDescription(this.mWavFormat);
            description.ControlVolume = true;
            // ControlPositionNotify is required for 设置通知 to attach notifications to this buffer.
            // CanGetCurrentPosition supports the GetCurrentPosition call in Play.
            description.ControlPositionNotify = true;
            description.CanGetCurrentPosition = true;
            description.Control3D = false;
            description.ControlEffects = false;
            description.ControlFrequency = true;
            description.ControlPan = true;
            // GlobalFocus keeps the buffer audible while another window has focus.
            description.GlobalFocus = true;
            // The buffer size must match the span covered by the notification offsets, otherwise
            // the last notification would fall outside the buffer.
            description.BufferBytes = this.缓冲区大小;///圆环缓冲区的大小是缓冲区通知个数*大小
            m_Buffer = new SecondaryBuffer(description, dev);
        }
       #endregion

        /// <summary>
        /// 播放“线程”的入口点
        /// 进入线程后，线程开始阻塞，等待信号量的到达来启动
        /// </summary>
        void 播放线程入口()
        {
            // The stop flag is checked only after each wake-up. 停止播放 signals the event so that the
            // wait returns, Play runs once more, and then the loop exits.
            while (!this.m_线程是否停止)
            {
                ///此处的阻塞（进入方法为true）应该是通知缓冲区内的同步信号量来触发的
                this.m_信号量.WaitOne(Timeout.Infinite, true);

                this.Play();//激活播放方法
            }
        }

        /// <summary>
        /// 播放方法
        /// </summary>
        void Play()
        {
            int writePos;///环形缓冲区对象的写指针
            int playPos;///环形缓冲区对象的读指针
            int n;///临时变量
            int size;///记录环形缓冲区中剩余的未使用的元素个数
            int length;///此次从数据暂存缓冲区中读取数据时的应该读取的个数

            lock (this)
            {
                //写指针和读指针是循环链
                this.m_Buffer.GetCurrentPosition(out playPos, out writePos);

                // This is the forward distance in the ring from the last written position to the
                // device write cursor. For example, a last position of 1000000 and a write cursor
                // of 50000 give -950000, which wraps to 108400 in a 1058400-byte ring.
                n = writePos - this.m_最后成功读取或写入的缓冲区位置;///计算出写位置和最后成功读写出的位置之间的元素个数

                if (n == 0)
                { return; }///如果没有写入，则退出方法
                if (n < 0)
                { n += this.缓冲区大小; }

                ///数据暂存缓冲区中，应该复制的字节数
                size = this.m_数据暂存缓冲区_写位置 - this.m_数据暂存缓冲区_读位置;
                // When nothing is staged, the method returns without moving the ring position, so
                // the next signal retries from the same place.
                if (size <= 0)
                { return; }///如果剩余的字节数不大于0，则退出方法

                // For example, with 30000 bytes staged and a ring gap of 108400, 30000 bytes are
                // copied.
                length = Math.Min(size, n);

                this.m_数据暂存缓冲区.Position = this.m_数据暂存缓冲区_读位置;
                // The buffer reads length bytes from the stream's current Position, which is why
                // Position is set to the read offset just before this call.
                this.m_Buffer.Write(this.m_最后成功读取或写入的缓冲区位置, this.m_数据暂存缓冲区, length, 0);
                this.m_数据暂存缓冲区_读位置 += length;///改变数据暂存缓冲区的读指针位置

                //开始判断是否需要清空数据暂存缓冲区
                if (this.m_数据暂存缓冲区_读位置 > 缓冲区临界大小)
                {
                    // Compaction runs once the read offset passes 6 MB. The unread tail is moved
                    // to the start of the stream, for example a read offset of 6300000 and a write
                    // offset of 6350000 give 50000 bytes at offset 0. Both offsets are then
                    // rebased.
                    size = this.m_数据暂存缓冲区_写位置 - this.m_数据暂存缓冲区_读位置;
                    // When everything has been consumed, both offsets simply return to zero and
                    // nothing is copied.
                    if (size == 0)
                    { this.m_数据暂存缓冲区_写位置 = 0; }///如果写位置和读位置重合，则写位置归0
                    else
                    {
                        if (this.m_临时缓冲区.Length < size)
                        {
                            this.m_临时缓冲区 = new byte[size];
                        }

                        this.m_数据暂存缓冲区.Position = this.m_数据暂存缓冲区_读位置;
                        this.m_数据暂存缓冲区.Read(this.m_临时缓冲区, 0, size);///从暂存缓冲区中复制出size大小数据到临时缓冲区

                        // The tail is copied out through the scratch array before being written
                        // back at offset 0, because the source and destination lie in the same
                        // stream.
                        this.m_数据暂存缓冲区.Position = 0;
                        this.m_数据暂存缓冲区.Write(this.m_临时缓冲区, 0, size);///将从暂存缓冲区复制出去的数据重新粘贴
                        this.m_数据暂存缓冲区_写位置 = size;
                    }
                    this.m_数据暂存缓冲区_读位置 = 0;
                }
                this.m_最后成功读取或写入的缓冲区位置 += length;///修改最后一次成功读取后的环形主缓冲区位置
                // The ring position advances and wraps. For example, 1000000 + 108400 = 1108400,
                // and 1108400 % 1058400 = 50000.
                this.m_最后成功读取或写入的缓冲区位置 %= this.缓冲区大小;
            }
        }

        /// <summary>
        /// 清空数据暂存缓冲区
        /// 如果数据暂存缓冲区指针不归零，则不给读写操作权限，即对已经播放的缓冲区不再读写
        /// </summary>
        public void 清空播放缓冲区()
        {
            lock (this)
            {
                // Resetting both offsets discards any pending data. The old bytes stay in the
                // stream but are overwritten by the next write, since 写入播放数据 positions the stream
                // at the write offset.
                this.m_数据暂存缓冲区_写位置 = 0;
                this.m_数据暂存缓冲区_读位置 = 0;
            }
        }

        /// <summary>
        /// 启动播放
        /// </summary>
        /// <param name="owner">需要根据同DirectSound的绑定关系，在主线程启动方式上确定</param>
        public void 开始播放(Control owner)
        {
            this.m_线程是否停止 = false;///“线程”启动
            m_所有处理数据统计 = 0;
            // The ring position starts at 0 to match the Play(0, Looping) call below.
            m_最后成功读取或写入的缓冲区位置 = 0;

            Device dev = this.创建设备(owner);///创建实体设备
            this.创建播放缓冲区(dev);///设置播放缓冲区
            // This call creates the event the worker waits on, so it must run before the thread
            // starts.
            this.设置通知(m_Buffer);///设置播放缓冲区的通知

            //开启环形缓冲区对象的线程
            m_Buffer.Play(0, BufferPlayFlags.Looping);
            // The thread is not marked as a background thread, so it keeps running until 停止播放 sets
            // the flag and signals the event.
            this.m_操作线程 = new Thread(this.播放线程入口);
            this.m_操作线程.Start();
        }

        /// <summary>
        /// 停止播放
        /// </summary>
        public void 停止播放()
        {
            this.m_线程是否停止 = true;///线程结束
            // m_Buffer is still null when playback was never started. In that case nothing is
            // stopped and no signal is sent.
            if (this.m_Buffer != null)
            {
                this.m_Buffer.Stop();
                this.m_信号量.Set();
            }
        }
    }///WavePlayer
}///namespace
