/*
 * Runs the example program in the same process on a test MP3 file. It checks the exit code, that
 * the profile file now exists, and that the output's loudness lies between 1 and half the input's.
 * Afterwards it removes the output, and also the profile if the test created it.
 */
using System;
using System.IO;

using QuaviNor;
using Xunit;

public class ExampleTests
{
    static double Loudness(string path)
    {
        FileRead reader = new FileRead();
        uint bytesPerSec, rate, maxBuffer;
        ushort channels, bits;
        reader.Open(path, out bytesPerSec, out channels, out rate, out bits, out maxBuffer);
        Assert.Equal(new uint[] { 2, 44100, 16 }, new uint[] { channels, rate, bits });
        byte[] pcm = SoundTests.ReadToEnd(reader, maxBuffer);
        reader.Close();
        double sum = 0;
        // Divides by the byte count, which is twice the sample count, so the result is the sample
        // RMS over √2; both sides of the comparison carry the same factor.
        for (int i = 0; i + 1 < pcm.Length; i += 2) sum += Math.Pow(BitConverter.ToInt16(pcm, i), 2);
        return Math.Sqrt(sum / pcm.Length);
    }

    [Fact]
    public void ExampleRemovesTheCentredToneOfAnMp3()
    {
        string dir = Path.GetDirectoryName(typeof(ExampleTests).Assembly.Location);
        string input = Path.Combine(dir, "data", "tone.mp3");
        string output = Path.GetTempFileName();
        // This is where Profile("Example", 2, 0) in the example program stores its database.
        string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaviNor", "Example.QUAVINOR");
        bool hadProfile = File.Exists(profile);
        try
        {
            Assert.Equal(0, AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(dir, "Example.exe"), new[] { input, output }));
            Assert.True(File.Exists(profile));
            Assert.InRange(Loudness(output), 1, Loudness(input) / 2);
        }
        finally
        {
            File.Delete(output);
            // A profile that existed before the test is left in place.
            if (!hadProfile) File.Delete(profile);
        }
    }
}
