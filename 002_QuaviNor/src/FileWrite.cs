/*
 * Opens a PCM WAV file for writing through Win32.File and forwards sample bytes to it. The file
 * name is kept until Close clears it.
 */
using System;
using QuaviNor.Win32;

namespace QuaviNor
{
	public class FileWrite
	{
		string OpenFileName;

		public void Open(string filename, ushort nChannels, uint nSamplesPerSec, ushort wBitsPerSample, uint bitrate)
		{
			OpenFileName = filename;

			WAVEFORMATEX lpwf = new WAVEFORMATEX();
			//	PCM
			lpwf.nBlockAlign = (ushort)((wBitsPerSample / 8) * nChannels);
			lpwf.nChannels = nChannels;
			lpwf.nSamplesPerSec = nSamplesPerSec;
			lpwf.nAvgBytesPerSec = lpwf.nBlockAlign * lpwf.nSamplesPerSec;
			lpwf.wBitsPerSample = wBitsPerSample;
			// Tag 1 is WAVE_FORMAT_PCM, and cbSize 0 means no extra format bytes follow.
			lpwf.wFormatTag = 1;
			lpwf.cbSize = 0;

            Win32.File.FileWriteOpenWaveFile(filename, lpwf);
		}

		public string GetOpenFileName()
		{
			return OpenFileName;
		}

		public int Close()
		{
            Win32.File.FileWriteCloseFile();
			OpenFileName = "";
			return 1;
		}

		public void Write(Byte[] data, int size)
		{
            Win32.File.FileWriteDataFunc(data, size);
		}
	}
}
