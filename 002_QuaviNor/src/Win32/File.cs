/*
 * Declares entry points in a native library that read WAV, WMA and MP3 files and write WAV files,
 * passing the sound format in a WAVEFORMATEX struct. The functions take no handle, so the file
 * being read or written is held inside the native library.
 */
using System;
using System.Runtime.InteropServices;

namespace QuaviNor.Win32
{
	/// <summary>
	/// Pack = 1 lays the fields out with no padding, giving the 18-byte layout of the Windows
	/// WAVEFORMATEX struct.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct WAVEFORMATEX
	{
		public ushort wFormatTag;
		public ushort nChannels;
		public uint nSamplesPerSec;
		public uint nAvgBytesPerSec;
		public ushort nBlockAlign;
		public ushort wBitsPerSample;
		public ushort cbSize;
	}

	public class File
	{
		[DllImport("YVR.dll")]
		public static extern void FileReadOpenWAVFile(string filename, out WAVEFORMATEX lpwf);

		[DllImport("YVR.dll")]
		public static extern void FileReadOpenWMAMP3File(string filename, out WAVEFORMATEX lpwf, out uint MaxBufferSize);

		[DllImport("YVR.dll")]
		public static extern void FileReadCloseFile();

		[DllImport("YVR.dll")]
		public static extern ulong FileReadGetFileDuration();

		/// <summary>
		/// Both size and pos are passed by reference, so the native side can change them.
		/// </summary>
		[DllImport("YVR.dll")]
		public static extern void FileFillDataFunc2(byte[] buffer, ref int size, ref Int64 pos);

		[DllImport("YVR.dll")]
		public static extern void FileWriteOpenWaveFile(string filename, WAVEFORMATEX lpwf);

		[DllImport("YVR.dll")]
		public static extern void FileWriteCloseFile();

		[DllImport("YVR.dll")]
		public static extern void FileWriteDataFunc(byte[] data, int size);
	}
}
