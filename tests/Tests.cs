using System;
using System.IO;
using System.Linq;
using System.Threading;
using Daemon_MP3_Recorder;
using Xunit;

// One class, so the tests that set the environment and the current folder never run at once.
public class Tests
{
    // 44100 bytes a second: the stand-in's 10 ms step is 440 bytes, a unit is two steps.
    const 声音采样率 Rate = 声音采样率.Hz_11025;

    static byte[] Pattern(int length)
    {
        // Values run from 1 to 250 and never hit 0 (i=249 gives 250, i=250 gives 1), so the first
        // non-zero byte of played output marks where the data begins after any silence.
        return Enumerable.Range(0, length).Select(i => (byte)(i % 250 + 1)).ToArray();
    }

    static string TempFile()
    {
        return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    }

    [Fact]
    public void Record()
    {
        byte[] input = Pattern(3000);
        string inputFile = TempFile();
        File.WriteAllBytes(inputFile, input);
        Environment.SetEnvironmentVariable("CAPTURE_INPUT", inputFile);
        var delivered = new MemoryStream();
        var wav = new MemoryStream();
        var recorder = new WaveRecorder(Rate, 2, 16, 4, 880);

        recorder.开始采集(bytes => delivered.Write(bytes, 0, bytes.Length), wav, true);
        Thread.Sleep(300);
        recorder.停止采集(false);

        byte[] file = wav.ToArray();
        var reader = new BinaryReader(new MemoryStream(file));
        Assert.Equal("RIFF", new string(reader.ReadChars(4)));
        // The RIFF size counts every byte after the first 8.
        Assert.Equal(file.Length - 8, reader.ReadInt32());
        Assert.Equal("WAVEfmt ", new string(reader.ReadChars(8)));
        Assert.Equal(16, reader.ReadInt32());
        Assert.Equal(1, reader.ReadInt16());
        Assert.Equal(2, reader.ReadInt16());
        Assert.Equal(11025, reader.ReadInt32());
        // The byte rate is 11025 × 2 channels × 2 bytes = 44100, and the block align that follows
        // is 2 × 2 = 4.
        Assert.Equal(44100, reader.ReadInt32());
        Assert.Equal(4, reader.ReadInt16());
        Assert.Equal(16, reader.ReadInt16());
        Assert.Equal("data", new string(reader.ReadChars(4)));
        Assert.Equal(file.Length - 44, reader.ReadInt32());
        byte[] data = file.Skip(44).ToArray();
        // The input runs out after 3000 bytes and capture continues with silence, so the data
        // chunk is longer than the input, and the callback must have received exactly the same
        // bytes.
        Assert.True(data.Length > input.Length);
        Assert.Equal(input, data.Take(input.Length));
        Assert.Equal(data, delivered.ToArray());
    }

    [Fact]
    public void PausedRecordingWritesAndCountsNothing()
    {
        Environment.SetEnvironmentVariable("CAPTURE_INPUT", null);
        var wav = new MemoryStream();
        int delivered = 0;
        var recorder = new WaveRecorder(Rate, 2, 16, 4, 880);
        recorder.暂停采集 = true;

        recorder.开始采集(data => delivered += data.Length, wav, true);
        Thread.Sleep(200);
        // While paused, only the header has been written.
        Assert.Equal(44, wav.Length);
        Assert.Equal(0, delivered);
        recorder.暂停采集 = false;
        Thread.Sleep(200);
        recorder.停止采集(false);

        Assert.True(delivered > 0);
        Assert.Equal(44 + delivered, wav.Length);
        // Offset 40 holds the data chunk's size.
        Assert.Equal(delivered, BitConverter.ToInt32(wav.ToArray(), 40));
    }

    static byte[] Play(bool clearFirst, int units = 4)
    {
        string output = TempFile();
        Environment.SetEnvironmentVariable("PLAYBACK_OUTPUT", output);
        byte[] data = Pattern(3000);
        var player = new WavePlayer(Rate, 2, 16, units, 880);

        player.写入播放数据(data, data.Length);
        if (clearFirst)
            player.清空播放缓冲区();
        player.开始播放(null);
        // The staged data plays one lap of the 3520-byte ring after it is written.
        for (int i = 0; i < 100 && new FileInfo(output).Length < 3 * 3520; i++)
            Thread.Sleep(20);
        // Stops after three ring laps of output or about two seconds, whichever comes first;
        // earlier bytes may be silence, which is why callers search for the first non-zero byte.
        player.停止播放();
        return File.ReadAllBytes(output);
    }

    [Fact]
    public void Playback()
    {
        byte[] played = Play(false);
        int start = Array.FindIndex(played, b => b != 0);
        Assert.True(start >= 0);
        Assert.Equal(Pattern(3000), played.Skip(start).Take(3000));

        // With two units the ring holds less than the data, and each wake after the wrap fills it.
        played = Play(false, 2);
        Assert.Equal(Pattern(3000), played.Skip(Array.FindIndex(played, b => b != 0)).Take(3000));
    }

    [Fact]
    public void ClearedDataIsNeverPlayed()
    {
        // After clearing, even the staged pattern must be gone, leaving only zeros.
        Assert.All(Play(true), b => Assert.Equal(0, b));
    }

    [Fact]
    public void Licence()
    {
        string folder = TempFile();
        Directory.CreateDirectory(folder);
        string before = Environment.CurrentDirectory;
        Environment.CurrentDirectory = folder;
        try
        {
            var lic = new Lic();
            Assert.Equal("未注册", lic.状态);
            // Both a wrong code and an empty one are refused, and neither creates key.txt.
            Assert.False(lic.注册(lic.机器码, "wrong"));
            Assert.False(lic.注册(lic.机器码, ""));
            Assert.False(File.Exists("key.txt"));

            // An empty key.txt is read back as "", and a new Lic still reports 未注册.
            File.WriteAllText("key.txt", "");
            Assert.Equal("", lic.读本机注册码());
            Assert.Equal("未注册", new Lic().状态);
        }
        finally
        {
            Environment.CurrentDirectory = before;
        }
    }

    [Fact]
    public void StopBeforeStartIsHarmless()
    {
        new WaveRecorder(Rate, 2, 16, 4, 880).停止采集(false);
        new WavePlayer(Rate, 2, 16, 4, 880).停止播放();
    }
}
