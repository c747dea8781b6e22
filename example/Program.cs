/*
 * Converts one audio file to a WAV file with the vocals removed. It takes the low-pass cutoff from
 * the stored profile "Example", passes every block read from the input through YVR.VR, and writes
 * each result to an output file with the same channels, rate and bit depth. At the end it saves
 * the profile.
 */
using System;
using QuaviNor;

// An audio file in (WAV, MP3 or WMA), a vocal-removed WAV out; the low-pass cutoff is kept in a Profile.
class Program
{
	static int Main(string[] args)
	{
		if (args.Length != 2)
		{
			Console.Error.WriteLine("usage: mono Example.exe IN OUT.wav");
			return 1;
		}

		Profile profile = new Profile("Example", 2, 0);
		profile.RestoreProfile();
		// The default 200 is used when the profile has no LOWPASS value yet.
		int lowpass = profile.GetProfileInt("LOWPASS", 200);
		YVR.SetLOWPASS(lowpass);

		FileRead reader = new FileRead();
		uint nAvgBytesPerSec, nSamplesPerSec, MaxBufferSize;
		ushort nChannels, wBitsPerSample;
		reader.Open(args[0], out nAvgBytesPerSec, out nChannels, out nSamplesPerSec, out wBitsPerSample, out MaxBufferSize);
		// A file that cannot be read reports zeros for its format values, so zero bytes per second
		// is treated as failure.
		if (nAvgBytesPerSec == 0)
		{
			Console.Error.WriteLine("{0}: can't be read", args[0]);
			reader.Close();
			return 1;
		}
		// The duration is in 100-nanosecond units: 1250000 is 0.125 s.
		Console.WriteLine("{0}: {1} channels, {2} Hz, {3} bits, {4:0.000} s, low-pass {5} Hz",
		                  args[0], nChannels, nSamplesPerSec, wBitsPerSample, reader.GetFileDuration() / 1e7, lowpass);

		FileWrite writer = new FileWrite();
		writer.Open(args[1], nChannels, nSamplesPerSec, wBitsPerSample, 0);
		byte[] buffer = new byte[MaxBufferSize];
		byte[] buffer2 = new byte[MaxBufferSize];
		long pos = 0;
		int size;
		// The loop stops after a read that returns zero bytes; that empty block is still written.
		// Read advances pos, so pos ends up as the total byte count.
		do
		{
			size = buffer.Length;
			reader.Read(ref buffer, ref size, ref pos);
			YVR.VR(buffer, size, buffer2, 1);
			writer.Write(buffer2, size);
		} while (size > 0);
		writer.Close();
		reader.Close();
		Console.WriteLine("{0}: {1} bytes written", args[1], pos);

		// Saving here creates the profile file on the first run, which ExampleTests checks.
		profile.StoreProfile();
		return 0;
	}
}
