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
#include <stdlib.h>
#include <string.h>

#include <libavcodec/avcodec.h>
#include <libavformat/avformat.h>
#include <libswresample/swresample.h>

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

/* MP3 and WMA: decoded frame by frame to 16-bit interleaved PCM at the file's own rate and channels */
static char *media_name;
static AVFormatContext *media;
static AVCodecContext *decoder;
static SwrContext *converter;
static AVPacket *packet;
static AVFrame *frame;
static int audio_stream, media_ended;
static unsigned char *decoded;  /* the last decoded frame */
static int decoded_len;
static int64_t decoded_pos;     /* its byte offset in the PCM */

static void close_media(void)
{
	avcodec_free_context(&decoder);
	avformat_close_input(&media);
	swr_free(&converter);
	av_packet_free(&packet);
	av_frame_free(&frame);
	free(decoded);
	decoded = NULL;
	decoded_len = 0;
}

static int open_media(const char *name)
{
	const AVCodec *codec;

	av_log_set_level(AV_LOG_ERROR);
	if (avformat_open_input(&media, name, NULL, NULL) < 0 || avformat_find_stream_info(media, NULL) < 0)
		return -1;
	audio_stream = av_find_best_stream(media, AVMEDIA_TYPE_AUDIO, -1, -1, &codec, 0);
	if (audio_stream < 0 || !(decoder = avcodec_alloc_context3(codec))
	    || avcodec_parameters_to_context(decoder, media->streams[audio_stream]->codecpar) < 0
	    || avcodec_open2(decoder, codec, NULL) < 0
	    || swr_alloc_set_opts2(&converter, &decoder->ch_layout, AV_SAMPLE_FMT_S16, decoder->sample_rate,
	                           &decoder->ch_layout, decoder->sample_fmt, decoder->sample_rate, 0, NULL) < 0
	    || swr_init(converter) < 0)
		return -1;
	packet = av_packet_alloc();
	frame = av_frame_alloc();
	decoded_pos = 0;
	media_ended = 0;
	return 0;
}

/* Decodes the next frame into decoded; 0 at the end. */
static int decode_frame(void)
{
	int ret;

	decoded_pos += decoded_len;
	decoded_len = 0;
	while (!media_ended) {
		ret = avcodec_receive_frame(decoder, frame);
		if (ret == 0) {
			unsigned char *out = realloc(decoded, frame->nb_samples * read_format.nBlockAlign);
			if (!out)
				break;
			decoded = out;
			ret = swr_convert(converter, &out, frame->nb_samples,
			                  (const uint8_t **)frame->extended_data, frame->nb_samples);
			decoded_len = ret > 0 ? ret * read_format.nBlockAlign : 0;
			if (decoded_len)
				return decoded_len;
		} else if (ret != AVERROR(EAGAIN)) {
			media_ended = 1;
		} else if (av_read_frame(media, packet) < 0) {
			avcodec_send_packet(decoder, NULL);
		} else {
			if (packet->stream_index == audio_stream)
				avcodec_send_packet(decoder, packet);
			av_packet_unref(packet);
		}
	}
	return 0;
}

/* Copies PCM from byte offset pos: a position behind the decoded frame restarts the decoding, one ahead skips. */
static int fill_media(unsigned char *buffer, int size, int64_t pos)
{
	int n = 0;

	if (pos < decoded_pos) {
		close_media();
		if (open_media(media_name) < 0) {
			close_media();
			return 0;
		}
	}
	while (n < size) {
		int64_t offset = pos + n - decoded_pos;
		int count;
		if (offset >= decoded_len) {
			if (!decode_frame())
				break;
			continue;
		}
		count = decoded_len - offset < size - n ? (int)(decoded_len - offset) : size - n;
		memcpy(buffer + n, decoded + offset, count);
		n += count;
	}
	return n;
}

void FileReadCloseFile(void)
{
	if (read_file)
		fclose(read_file);
	read_file = NULL;
	close_media();
	free(media_name);
	media_name = NULL;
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

void FileReadOpenWMAMP3File(const char *name, WAVEFORMATEX *wf, uint32_t *MaxBufferSize)
{
	FileReadCloseFile();
	*MaxBufferSize = 0;
	media_name = strdup(name);
	if (open_media(name) < 0) {
		FileReadCloseFile();
		*wf = read_format;
		return;
	}
	read_format.wFormatTag = 1;
	read_format.nChannels = decoder->ch_layout.nb_channels;
	read_format.nSamplesPerSec = decoder->sample_rate;
	read_format.wBitsPerSample = 16;
	read_format.nBlockAlign = read_format.nChannels * 2;
	read_format.nAvgBytesPerSec = read_format.nSamplesPerSec * read_format.nBlockAlign;
	*wf = read_format;
	/* the largest frame: the codec's frame size, or the first frame where the codec gives none */
	*MaxBufferSize = decoder->frame_size * read_format.nBlockAlign;
	if (decode_frame() > *MaxBufferSize)
		*MaxBufferSize = decoded_len;
}

/* Length of the open file in 100-nanosecond units. */
uint64_t FileReadGetFileDuration(void)
{
	if (decoder)
		return media->duration > 0 ? (uint64_t)media->duration * 10 : 0;
	if (!read_format.nAvgBytesPerSec)
		return 0;
	return (uint64_t)data_size * 10000000 / read_format.nAvgBytesPerSec;
}

/* Copies up to *size bytes of the data from byte offset *pos; gives back the bytes copied and the offset after them. */
void FileFillDataFunc2(unsigned char *buffer, int *size, int64_t *pos)
{
	int n = 0;

	if (decoder && *pos >= 0 && *size > 0)
		n = fill_media(buffer, *size, *pos);
	else if (read_file && *pos >= 0 && *pos < data_size && *size > 0) {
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
