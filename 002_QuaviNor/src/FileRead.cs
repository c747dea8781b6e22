/*
 * Reads audio files through static Win32.File calls, choosing a WAV or a WMA/MP3 open routine by
 * extension and returning the stream format as out values. The class keeps no fields; Read, Close
 * and GetFileDuration forward straight to Win32.File.
 */
using System;
using QuaviNor.Win32;

namespace QuaviNor
{
	public class FileRead
	{
		public void Open(string filename, out uint nAvgBytesPerSec, out ushort nChannels, out uint nSamplesPerSec, out ushort wBitsPerSample, out uint MaxBufferSize)
		{
            // ToLower lets ".WAV" and ".wav" both match.
            if (System.IO.Path.GetExtension(filename).ToLower() == ".wav")
            {
                WAVEFORMATEX lpwf;
                Win32.File.FileReadOpenWAVFile(filename, out lpwf);

                // For WAV, the buffer cap is one second of audio: 44100 Hz stereo 16-bit gives
                // 176400 bytes.
                MaxBufferSize = lpwf.nAvgBytesPerSec;
                nAvgBytesPerSec = lpwf.nAvgBytesPerSec;
                nChannels = lpwf.nChannels;
                nSamplesPerSec = lpwf.nSamplesPerSec;
                wBitsPerSample = lpwf.wBitsPerSample;
            }
            else
            {
                WAVEFORMATEX lpwf;
                // Any extension other than .wav, in either letter case, goes to
                // the WMA/MP3 path.
                Win32.File.FileReadOpenWMAMP3File(filename, out lpwf, out MaxBufferSize);

                nAvgBytesPerSec = lpwf.nAvgBytesPerSec;
                nChannels = lpwf.nChannels;
                nSamplesPerSec = lpwf.nSamplesPerSec;
                wBitsPerSample = lpwf.wBitsPerSample;
            }
		}

		public int Close()
		{
            Win32.File.FileReadCloseFile();
			return 1;
		}

		public ulong GetFileDuration()
		{
            return Win32.File.FileReadGetFileDuration();
		}

		/// <summary>
		/// size and pos are passed by reference, so any change Win32.File makes to them reaches the
		/// caller.
		/// </summary>
		public void Read(ref byte[] buffer, ref int size, ref Int64 pos)
		{
			Win32.File.FileFillDataFunc2(buffer, ref size, ref pos);
		}
	}
}
