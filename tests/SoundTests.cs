/*
 * Tests the managed wrappers around the native sound functions. FileWrite must produce a PCM WAV
 * header around the bytes written, and FileRead must read a hand-built WAV file from any position,
 * then report zeros for a missing file. YVR.VR is run on generated stereo samples, and
 * DecodedFileTests reads the MP3 and WMA samples in the test data. The helpers build interleaved
 * 16-bit stereo data, read a whole file, and pick one sample.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

using QuaviNor;
using Xunit;

// the native reader and writer each hold one global state
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SoundTests
{
    static byte[] Stereo(int frames, Func<int, short> left, Func<int, short> right)
    {
        // Each frame is 4 bytes, the left sample followed by the right, in BitConverter byte order
        // (little-endian on x86).
        byte[] pcm = new byte[frames * 4];
        for (int i = 0; i < frames; i++)
        {
            BitConverter.GetBytes(left(i)).CopyTo(pcm, i * 4);
            BitConverter.GetBytes(right(i)).CopyTo(pcm, i * 4 + 2);
        }
        return pcm;
    }

    // reads the open file from its start to its end in reads of maxBuffer bytes
    internal static byte[] ReadToEnd(FileRead reader, uint maxBuffer)
    {
        MemoryStream pcm = new MemoryStream();
        byte[] buffer = new byte[maxBuffer];
        long pos = 0;
        int size;
        do
        {
            // Reset on every pass, because Read lowers size to the count actually read.
            size = buffer.Length;
            reader.Read(ref buffer, ref size, ref pos);
            pcm.Write(buffer, 0, size);
        } while (size > 0);
        // Reading from pos 0 leaves pos equal to the number of bytes gathered.
        Assert.Equal(pcm.Length, pos);
        return pcm.ToArray();
    }

    static short Sample(byte[] pcm, int frame, int channel)
    {
        // For example, frame 999 channel 1 starts at byte 3998.
        return BitConverter.ToInt16(pcm, frame * 4 + channel * 2);
    }

    [Fact]
    public void FileWriteWritesPcmWave()
    {
        string path = Path.GetTempFileName();
        byte[] pcm = Stereo(100, i => (short)i, i => (short)-i);
        FileWrite writer = new FileWrite();
        writer.Open(path, 2, 44100, 16, 128000);
        Assert.Equal(path, writer.GetOpenFileName());
        writer.Write(pcm, 240);
        // 240 + 160 = 400 bytes, the 100 frames written in two calls.
        writer.Write(pcm.Skip(240).ToArray(), 160);
        writer.Close();
        // A closed writer reports an empty file name.
        Assert.Equal("", writer.GetOpenFileName());

        byte[] wav = File.ReadAllBytes(path);
        File.Delete(path);
        // The standard 44-byte header followed by the 400 data bytes.
        Assert.Equal(44 + 400, wav.Length);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
        // The RIFF size counts everything after its own 8 bytes: 36 + 400.
        Assert.Equal(36 + 400, BitConverter.ToInt32(wav, 4));
        Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
        Assert.Equal(16, BitConverter.ToInt32(wav, 16));
        Assert.Equal(1, BitConverter.ToInt16(wav, 20));
        Assert.Equal(2, BitConverter.ToInt16(wav, 22));
        Assert.Equal(44100, BitConverter.ToInt32(wav, 24));
        // 44100 frames per second times 4 bytes per frame gives 176400. The block align of 4 is 2
        // channels times 2 bytes.
        Assert.Equal(176400, BitConverter.ToInt32(wav, 28));
        Assert.Equal(4, BitConverter.ToInt16(wav, 32));
        Assert.Equal(16, BitConverter.ToInt16(wav, 34));
        Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
        Assert.Equal(400, BitConverter.ToInt32(wav, 40));
        Assert.Equal(pcm, wav.Skip(44).ToArray());
    }

    [Fact]
    public void FileReadReadsWaveFromPosition()
    {
        // 8000 Hz mono 16-bit, an odd-sized chunk before the data, upper-case extension
        string path = Path.Combine(Path.GetTempPath(), "QuaviNorTestRead.WAV");
        byte[] data = Enumerable.Range(0, 2000).Select(i => (byte)(i * 7)).ToArray();
        using (BinaryWriter wav = new BinaryWriter(File.Create(path)))
        {
            wav.Write(Encoding.ASCII.GetBytes("RIFF"));
            // Counts the 4 bytes of "WAVE", 24 for the fmt chunk, 12 for the LIST chunk with its
            // pad byte, and the 8-byte data header plus the data.
            wav.Write(4 + 24 + 12 + 8 + data.Length);
            wav.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            wav.Write(16);
            wav.Write((short)1); wav.Write((short)1); wav.Write(8000); wav.Write(16000);
            wav.Write((short)2); wav.Write((short)16);
            wav.Write(Encoding.ASCII.GetBytes("LIST"));
            // An odd declared size of 3 followed by 4 bytes, since RIFF chunks are padded to even
            // length; the reader must skip 4 to find "data".
            wav.Write(3);
            wav.Write(new byte[4]);
            wav.Write(Encoding.ASCII.GetBytes("data"));
            wav.Write(data.Length);
            wav.Write(data);
        }

        FileRead reader = new FileRead();
        uint bytesPerSec, rate, maxBuffer;
        ushort channels, bits;
        reader.Open(path, out bytesPerSec, out channels, out rate, out bits, out maxBuffer);
        // Here maxBuffer equals one second of data, 16000 bytes.
        Assert.Equal(new uint[] { 16000, 1, 8000, 16, 16000 }, new uint[] { bytesPerSec, channels, rate, bits, maxBuffer });
        // 2000 bytes at 16000 bytes per second is 0.125 s, which is 1250000 in 100-ns units.
        Assert.Equal(1250000UL, reader.GetFileDuration());

        byte[] buffer = new byte[50];
        int size = 50;
        // pos is a byte offset into the data: reading 50 from 100 leaves it at 150.
        long pos = 100;
        reader.Read(ref buffer, ref size, ref pos);
        Assert.Equal(50, size);
        Assert.Equal(150, pos);
        Assert.Equal(data.Skip(100).Take(50), buffer);

        pos = 1990;
        // Only 10 bytes remain after 1990, so size comes back as 10 and pos as 2000.
        reader.Read(ref buffer, ref size, ref pos);
        Assert.Equal(10, size);
        Assert.Equal(2000, pos);
        Assert.Equal(data.Skip(1990), buffer.Take(10));

        size = 50;
        reader.Read(ref buffer, ref size, ref pos);
        Assert.Equal(0, size);
        reader.Close();
        File.Delete(path);

        // The file is gone now; Open does not throw but reports zeros, and Read returns nothing.
        reader.Open(path, out bytesPerSec, out channels, out rate, out bits, out maxBuffer);
        Assert.Equal(new uint[] { 0, 0, 0, 0 }, new uint[] { bytesPerSec, channels, rate, bits });
        Assert.Equal(0UL, reader.GetFileDuration());
        size = 50;
        pos = 0;
        reader.Read(ref buffer, ref size, ref pos);
        Assert.Equal(0, size);
        reader.Close();
    }

    [Fact]
    public void VocalRemoverRemovesTheCentre()
    {
        byte[] output = new byte[4000];
        byte[] centred = Stereo(1000, i => (short)(i * 30), i => (short)(i * 30));
        YVR.SetLOWPASS(0);
        // With the last argument 1, identical channels must cancel to all zero bytes.
        YVR.VR(centred, centred.Length, output, 1);
        Assert.All(output, b => Assert.Equal(0, b));

        // With the last argument 0, the output must equal the input.
        YVR.VR(centred, centred.Length, output, 0);
        Assert.Equal(centred, output);

        byte[] leftOnly = Stereo(1000, i => (short)(i * 30), i => 0);
        YVR.VR(leftOnly, leftOnly.Length, output, 1);
        // At frame 999, L = 29970 and R = 0, and the test expects 14985 on the left and -14985 on
        // the right.
        Assert.Equal(15 * 999, Sample(output, 999, 0));
        Assert.Equal(-15 * 999, Sample(output, 999, 1));

        // a 50 Hz centred tone stays below a 1000 Hz cutoff
        byte[] tone = Stereo(1000, i => (short)(10000 * Math.Sin(i * 2 * Math.PI * 50 / 44100)),
                                   i => (short)(10000 * Math.Sin(i * 2 * Math.PI * 50 / 44100)));
        YVR.SetLOWPASS(1000);
        YVR.VR(tone, tone.Length, output, 1);
        for (int i = 100; i < 1000; i += 100)
        {
            // Each output sample must be within 600 of the input, and both channels must be equal.
            Assert.InRange(Sample(output, i, 0), Sample(tone, i, 0) - 600, Sample(tone, i, 0) + 600);
            Assert.Equal(Sample(output, i, 0), Sample(output, i, 1));
        }
    }
}

/// <summary>
/// Decodes the MP3 and WMA test files and checks their format, duration and length. It also checks
/// that a read at a position gives the same bytes as a whole sequential read.
/// </summary>
public class DecodedFileTests
{
    [Theory]
    [InlineData("tone.mp3", 2, 44100u, 3400000UL)]
    [InlineData("tone.wma", 1, 22050u, 3240000UL)]
    public void FileReadDecodesMp3AndWma(string name, int channels, uint rate, ulong duration)
    {
        string path = Path.Combine(Path.GetDirectoryName(typeof(DecodedFileTests).Assembly.Location), "data", name);
        FileRead reader = new FileRead();
        uint bytesPerSec, samplesPerSec, maxBuffer;
        ushort fileChannels, bits;
        reader.Open(path, out bytesPerSec, out fileChannels, out samplesPerSec, out bits, out maxBuffer);
        try
        {
            // Decoded output is 16-bit, so bytes per second is rate × channels × 2, for example
            // 44100 × 2 × 2 = 176400.
            Assert.Equal(new uint[] { (uint)channels, rate, 16, rate * (uint)channels * 2 },
                         new uint[] { fileChannels, samplesPerSec, bits, bytesPerSec });
            // A tolerance of ±200000 is ±0.02 s around, for example, 0.34 s.
            Assert.InRange(reader.GetFileDuration(), duration - 200000, duration + 200000);

            byte[] pcm = SoundTests.ReadToEnd(reader, maxBuffer);
            // Converts the decoded byte count to 100-ns units and requires it within 20% of the
            // reported duration.
            Assert.InRange(pcm.Length * 10000000.0 / bytesPerSec, duration * 0.8, duration * 1.2);

            // a position behind the last read restarts the decoding, one ahead skips
            byte[] buffer = new byte[maxBuffer];
            // After ReadToEnd, 1000 lies behind the last read. After that read ends at 3000, 9000
            // lies ahead.
            foreach (long start in new long[] { 1000, 9000 })
            {
                long pos = start;
                int size = 2000;
                reader.Read(ref buffer, ref size, ref pos);
                Assert.Equal(2000, size);
                Assert.Equal(start + 2000, pos);
                Assert.Equal(pcm.Skip((int)start).Take(2000), buffer.Take(2000));
            }
        }
        finally
        {
            reader.Close();
        }
    }
}
