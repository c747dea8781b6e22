/*
 * Stand-in for the native sound library YVR.dll, which can't be had here.
 * Built with gcc into libYVR.so, which Mono loads for DllImport("YVR.dll").
 * Holds only the entry points that YVR.cs and Win32/File.cs call:
 * one WAV/MP3/WMA reader and one WAV writer, each a single global state
 * (only one file can be open through each at a time), and the vocal remover.
 * MP3 and WMA are decoded with FFmpeg's libraries.
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#pragma pack(push, 1)
typedef struct {
	uint16_t wFormatTag;
	uint16_t nChannels;
	uint32_t nSamplesPerSec;
	uint32_t nAvgBytesPerSec;
	uint16_t nBlockAlign;
	uint16_t wBitsPerSample;
	uint16_t cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

/* ---- reader ---- */

static FILE *read_file;
static WAVEFORMATEX read_format;
static long data_offset;
static uint32_t data_size;

static uint32_t read_u32(const unsigned char *p)
{
	return p[0] | (p[1] << 8) | (p[2] << 16) | ((uint32_t)p[3] << 24);
}

void FileReadCloseFile(void)
{
	if (read_file)
		fclose(read_file);
	read_file = NULL;
	memset(&read_format, 0, sizeof read_format);
	data_size = 0;
}

/* Reads the RIFF/WAVE header: the fmt chunk into the format, data starts at the data chunk. */
void FileReadOpenWAVFile(const char *name, WAVEFORMATEX *wf)
{
	unsigned char header[12], chunk[8];
	int has_format = 0;

	FileReadCloseFile();
	read_file = fopen(name, "rb");
	if (read_file && fread(header, 1, 12, read_file) == 12
	    && !memcmp(header, "RIFF", 4) && !memcmp(header + 8, "WAVE", 4)) {
		while (fread(chunk, 1, 8, read_file) == 8) {
			uint32_t size = read_u32(chunk + 4);
			long next = ftell(read_file) + size + (size & 1);
			if (!memcmp(chunk, "fmt ", 4)) {
				fread(&read_format, 1, size < sizeof read_format ? size : sizeof read_format, read_file);
				has_format = 1;
			} else if (!memcmp(chunk, "data", 4) && has_format) {
				long end;
				data_offset = ftell(read_file);
				fseek(read_file, 0, SEEK_END);
				end = ftell(read_file);
				data_size = end - data_offset < size ? end - data_offset : size;
				*wf = read_format;
				return;
			}
			fseek(read_file, next, SEEK_SET);
		}
	}
	FileReadCloseFile();
	*wf = read_format;
}

/* Length of the open file in 100-nanosecond units. */
uint64_t FileReadGetFileDuration(void)
{
	if (!read_format.nAvgBytesPerSec)
		return 0;
	return (uint64_t)data_size * 10000000 / read_format.nAvgBytesPerSec;
}

/* Copies up to *size bytes of the data from byte offset *pos; gives back the bytes copied and the offset after them. */
void FileFillDataFunc2(unsigned char *buffer, int *size, int64_t *pos)
{
	int n = 0;

	if (read_file && *pos >= 0 && *pos < data_size && *size > 0) {
		n = data_size - *pos < (uint32_t)*size ? (int)(data_size - *pos) : *size;
		fseek(read_file, data_offset + *pos, SEEK_SET);
		n = fread(buffer, 1, n, read_file);
	}
	*size = n;
	*pos += n;
}

/* ---- writer ---- */

static FILE *write_file;
static uint32_t written;

static void put_u32(unsigned char *p, uint32_t v)
{
	p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24;
}

static void write_sizes(void)
{
	unsigned char size[4];

	put_u32(size, 36 + written);
	fseek(write_file, 4, SEEK_SET);
	fwrite(size, 1, 4, write_file);
	put_u32(size, written);
	fseek(write_file, 40, SEEK_SET);
	fwrite(size, 1, 4, write_file);
}

void FileWriteCloseFile(void)
{
	if (!write_file)
		return;
	write_sizes();
	fclose(write_file);
	write_file = NULL;
}

/* Creates a PCM WAV file: a 16-byte fmt chunk of the format, sizes filled in on close. */
void FileWriteOpenWaveFile(const char *name, WAVEFORMATEX wf)
{
	unsigned char header[44];

	FileWriteCloseFile();
	write_file = fopen(name, "wb");
	if (!write_file)
		return;
	memcpy(header, "RIFF\0\0\0\0WAVEfmt ", 16);
	put_u32(header + 16, 16);
	memcpy(header + 20, &wf, 16);
	memcpy(header + 36, "data\0\0\0\0", 8);
	fwrite(header, 1, 44, write_file);
	written = 0;
}

void FileWriteDataFunc(const unsigned char *data, int size)
{
	if (write_file && size > 0)
		written += fwrite(data, 1, size, write_file);
}

/* ---- vocal remover ---- */

static double lowpass_coefficient;
static double lowpass_state;

/* The cutoff below which VR keeps the centre, at an assumed 44100 Hz; 0 keeps none. */
void SetLOWPASS(int lowpass)
{
	lowpass_coefficient = lowpass > 0 ? 1.0 - exp(-2.0 * M_PI * lowpass / 44100.0) : 0.0;
	lowpass_state = 0.0;
}

static int16_t clamp16(double v)
{
	return v > 32767.0 ? 32767 : v < -32768.0 ? -32768 : (int16_t)lrint(v);
}

/* 16-bit stereo PCM: flag 0 copies; else L' = (L-R)/2 + lp(M), R' = (R-L)/2 + lp(M), M = (L+R)/2. */
void VR(const unsigned char *buffer, int size, unsigned char *buffer2, int flag)
{
	int i;

	memcpy(buffer2, buffer, size);
	if (!flag)
		return;
	for (i = 0; i + 4 <= size; i += 4) {
		int16_t l, r;
		double side, centre = 0.0;
		memcpy(&l, buffer + i, 2);
		memcpy(&r, buffer + i + 2, 2);
		side = (l - r) / 2.0;
		if (lowpass_coefficient > 0.0) {
			lowpass_state += lowpass_coefficient * ((l + r) / 2.0 - lowpass_state);
			centre = lowpass_state;
		}
		l = clamp16(side + centre);
		r = clamp16(-side + centre);
		memcpy(buffer2 + i, &l, 2);
		memcpy(buffer2 + i + 2, &r, 2);
	}
}
