/*
 * Windows Forms window that shows m_lic's 机器码, takes a 注册码, and lets you record to and play from
 * the WAV file named in m_文件 only while m_lic.状态 is "已注册". Every 录音 or 播放 click calls 停止 first, so
 * m_录音 and m_播放 hold at most one live recorder or player between them. The sample rate comes from
 * the combo box, while 2 channels and 16 bits are fixed. Closing the form also calls 停止.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Daemon_MP3_Recorder
{
    //主窗体:注册以后才能录音和播放
    class MainForm : Form
    {
        Lic m_lic = new Lic();
        WaveRecorder m_录音;
        WavePlayer m_播放;

        TextBox m_机器码 = new TextBox { ReadOnly = true, Width = 300 };
        TextBox m_注册码 = new TextBox { Width = 300 };
        ComboBox m_采样率 = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        TextBox m_文件 = new TextBox { Text = "record.wav", Width = 300 };
        CheckBox m_暂停 = new CheckBox { Text = "暂停" };
        Button m_录音按钮 = new Button { Text = "录音" };
        Button m_播放按钮 = new Button { Text = "播放" };

        public MainForm()
        {
            m_机器码.Text = m_lic.机器码;
            foreach (声音采样率 采样率 in Enum.GetValues(typeof(声音采样率)))
                m_采样率.Items.Add(采样率);
            // Selecting a default keeps SelectedItem non-null for the casts in 录音_Click and
            // 播放_Click.
            m_采样率.SelectedItem = 声音采样率.Hz_44100;

            Button 注册按钮 = new Button { Text = "注册" };
            Button 停止按钮 = new Button { Text = "停止" };
            注册按钮.Click += 注册_Click;
            m_录音按钮.Click += 录音_Click;
            m_暂停.CheckedChanged += 暂停_CheckedChanged;
            停止按钮.Click += (s, e) => 停止();
            m_播放按钮.Click += 播放_Click;
            FormClosed += (s, e) => 停止();

            FlowLayoutPanel 面板 = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            面板.Controls.AddRange(new Control[] {
                new Label { Text = "机器码" }, m_机器码,
                new Label { Text = "注册码" }, m_注册码, 注册按钮,
                new Label { Text = "采样率" }, m_采样率,
                new Label { Text = "文件" }, m_文件,
                m_录音按钮, m_暂停, 停止按钮, m_播放按钮 });
            Controls.Add(面板);
            ClientSize = new System.Drawing.Size(330, 440);
            刷新状态();
        }

        //标题显示注册状态,注册以后才能录音和播放
        void 刷新状态()
        {
            Text = m_lic.状态;
            // Only an exact match with "已注册" enables the buttons; any other 状态 text disables both.
            m_录音按钮.Enabled = m_播放按钮.Enabled = m_lic.状态 == "已注册";
        }

        void 注册_Click(object sender, EventArgs e)
        {
            // Passes m_lic's own 机器码 rather than the text box, and on failure leaves the title and
            // buttons unchanged.
            if (!m_lic.注册(m_lic.机器码, m_注册码.Text))
            {
                MessageBox.Show(this, "注册码错误");
                return;
            }
            刷新状态();
        }

        void 录音_Click(object sender, EventArgs e)
        {
            停止();
            m_录音 = new WaveRecorder((声音采样率)m_采样率.SelectedItem, 2, 16);
            // Copied before starting so that a box ticked beforehand pauses the recording from its
            // first chunk.
            m_录音.暂停采集 = m_暂停.Checked;
            // FileMode.Create truncates an existing file of that name; the first argument is null
            // here, whereas the tests pass a callback that receives each chunk.
            m_录音.开始采集(null, new FileStream(m_文件.Text, FileMode.Create), true);
        }

        void 暂停_CheckedChanged(object sender, EventArgs e)
        {
            if (m_录音 != null)
                m_录音.暂停采集 = m_暂停.Checked;
        }

        void 播放_Click(object sender, EventArgs e)
        {
            停止();
            //跳过44字节的Wav头
            byte[] 文件数据 = File.ReadAllBytes(m_文件.Text);
            // The header is skipped, not read, and playback uses the combo box's rate: a 1044-byte
            // file yields 1000 bytes to play.
            byte[] 播放数据 = new byte[文件数据.Length - 44];
            Array.Copy(文件数据, 44, 播放数据, 0, 播放数据.Length);
            m_播放 = new WavePlayer((声音采样率)m_采样率.SelectedItem, 2, 16);
            // The whole file is staged before 开始播放 is called.
            m_播放.写入播放数据(播放数据, 播放数据.Length);
            m_播放.开始播放(this);
        }

        //停止录音和播放,它们的线程随之结束;停止过的不再停止第二次
        void 停止()
        {
            if (m_录音 != null)
                m_录音.停止采集(true);
            m_录音 = null;
            if (m_播放 != null)
            {
                m_播放.停止播放();
                m_播放.清空播放缓冲区();
            }
            m_播放 = null;
        }
    }
}
