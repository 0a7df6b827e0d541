// Stand-in for the Unity engine: AudioClip (sample data kept in memory; no decoding), AudioType, AudioRolloffMode,
// UnityEngine.Audio.AudioMixerGroup, and the container-header reader used by audio loading (WAV, Ogg Vorbis, MPEG).
using System;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed class AudioClip : Object
    {
        int m_Samples, m_Channels, m_Frequency;
        float[] m_Data;

        AudioClip() { }

        public int samples => m_Samples;
        public int channels => m_Channels;
        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;

        /// <summary>
        /// The stream argument is ignored in this stub, and every clip is held in memory; in Unity,
        /// passing true makes a streamed clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0.");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0.");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0.");
            return new AudioClip { m_Name = name ?? "", m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency };
        }

        /// <summary>A clip described by a file header (length, channels, rate); its samples are silence.</summary>
        internal static AudioClip FromHeader(string name, AudioHeader header) =>
            new AudioClip { m_Name = name, m_Samples = (int)Math.Min(int.MaxValue, header.Samples), m_Channels = header.Channels, m_Frequency = header.Frequency };

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= m_Samples) { Debug.LogError("AudioClip.SetData failed; invalid offsetSamples"); return false; }
            if (m_Data == null) m_Data = new float[(long)m_Samples * m_Channels];
            int start = offsetSamples * m_Channels;
            int n = Math.Min(data.Length, m_Data.Length - start);
            Array.Copy(data, 0, m_Data, start, n);
            return true;
        }
    }

    /// <summary>What an audio file header says: channel count, sample rate and length in sample frames.</summary>
    internal struct AudioHeader
    {
        public int Channels, Frequency;
        public long Samples;

        internal static bool TryRead(byte[] d, AudioType type, out AudioHeader header)
        {
            header = default;
            if (d == null || d.Length < 12) return false;
            bool ok;
            if (d[0] == 'R' && d[1] == 'I' && d[2] == 'F' && d[3] == 'F') ok = ReadWav(d, out header);
            else if (d[0] == 'O' && d[1] == 'g' && d[2] == 'g' && d[3] == 'S') ok = ReadOgg(d, out header);
            else ok = ReadMpeg(d, out header);
            return ok && header.Channels > 0 && header.Frequency > 0 && header.Samples > 0;
        }

        static int U16(byte[] d, int o) => d[o] | (d[o + 1] << 8);
        static int I32(byte[] d, int o) => d[o] | (d[o + 1] << 8) | (d[o + 2] << 16) | (d[o + 3] << 24);

        static bool ReadWav(byte[] d, out AudioHeader h)
        {
            h = default;
            if (d[8] != 'W' || d[9] != 'A' || d[10] != 'V' || d[11] != 'E') return false;
            int blockAlign = 0;
            int o = 12;
            bool fmt = false;
            while (o + 8 <= d.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(d, o, 4);
                long size = (uint)I32(d, o + 4);
                int body = o + 8;
                if (id == "fmt " && body + 16 <= d.Length)
                {
                    h.Channels = U16(d, body + 2);
                    h.Frequency = I32(d, body + 4);
                    blockAlign = U16(d, body + 12);
                    fmt = true;
                }
                else if (id == "data" && fmt && blockAlign > 0)
                {
                    long available = Math.Min(size, d.Length - body);
                    h.Samples = available / blockAlign;
                    return true;
                }
                o = (int)Math.Min(int.MaxValue, body + size + (size & 1));
            }
            return false;
        }

        static bool ReadOgg(byte[] d, out AudioHeader h)
        {
            h = default;
            // First page: header 27 bytes + segment table, then the Vorbis identification packet.
            if (d.Length < 28) return false;
            int segments = d[26];
            int packet = 27 + segments;
            if (packet + 16 > d.Length || d[packet] != 1 || System.Text.Encoding.ASCII.GetString(d, packet + 1, 6) != "vorbis") return false;
            h.Channels = d[packet + 11];
            h.Frequency = I32(d, packet + 12);
            // Length: granule position of the last page (scan back for its capture pattern).
            for (int o = d.Length - 27; o >= 0; o--)
            {
                if (d[o] != 'O' || d[o + 1] != 'g' || d[o + 2] != 'g' || d[o + 3] != 'S' || d[o + 4] != 0) continue;
                long granule = (uint)I32(d, o + 6) | ((long)I32(d, o + 10) << 32);
                if (granule <= 0) continue;
                h.Samples = granule;
                return true;
            }
            return false;
        }

        static readonly int[,] s_Bitrates =
        {
            // MPEG-1 layer I, II, III; MPEG-2/2.5 layer I, II/III (kbit/s by index)
            { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448, 0 },
            { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384, 0 },
            { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 },
            { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256, 0 },
            { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0 },
        };

        static readonly int[] s_Rates = { 44100, 48000, 32000 };

        /// <summary>Walks the MPEG audio frames (after an ID3v2 tag, if any) and counts their samples.</summary>
        static bool ReadMpeg(byte[] d, out AudioHeader h)
        {
            h = default;
            int o = 0;
            if (d.Length >= 10 && d[0] == 'I' && d[1] == 'D' && d[2] == '3')
                o = 10 + ((d[6] & 0x7F) << 21 | (d[7] & 0x7F) << 14 | (d[8] & 0x7F) << 7 | (d[9] & 0x7F));
            // The first frame: a valid header whose successor is a valid header too (or the end of the data).
            int limit = Math.Min(d.Length - 4, o + 65536);
            while (o <= limit && !StartsRun(d, o)) o++;
            if (o > limit) return false;
            long samples = 0;
            int frames = 0;
            while (o + 4 <= d.Length)
            {
                int len = FrameLength(d, o, out int rate, out int channels, out int perFrame);
                if (len <= 0) break;
                if (frames == 0) { h.Frequency = rate; h.Channels = channels; }
                samples += perFrame;
                frames++;
                o += len;
            }
            h.Samples = samples;
            return frames > 0;
        }

        static bool StartsRun(byte[] d, int o)
        {
            int len = FrameLength(d, o, out _, out _, out _);
            if (len <= 0) return false;
            return o + len == d.Length || (o + len + 4 <= d.Length && FrameLength(d, o + len, out _, out _, out _) > 0);
        }

        static int FrameLength(byte[] d, int o, out int rate, out int channels, out int samplesPerFrame)
        {
            rate = channels = samplesPerFrame = 0;
            if (o < 0 || o + 4 > d.Length) return 0;
            if (d[o] != 0xFF || (d[o + 1] & 0xE0) != 0xE0) return 0;
            int version = (d[o + 1] >> 3) & 3;   // 0 = 2.5, 2 = 2, 3 = 1
            int layer = (d[o + 1] >> 1) & 3;     // 1 = III, 2 = II, 3 = I
            int bitrateIndex = d[o + 2] >> 4;
            int rateIndex = (d[o + 2] >> 2) & 3;
            int padding = (d[o + 2] >> 1) & 1;
            if (version == 1 || layer == 0 || bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3) return 0;
            bool mpeg1 = version == 3;
            int row = mpeg1 ? (layer == 3 ? 0 : layer == 2 ? 1 : 2) : (layer == 3 ? 3 : 4);
            int bitrate = s_Bitrates[row, bitrateIndex] * 1000;
            rate = s_Rates[rateIndex] / (version == 3 ? 1 : version == 2 ? 2 : 4);
            channels = ((d[o + 3] >> 6) & 3) == 3 ? 1 : 2;
            if (layer == 3)
            {
                samplesPerFrame = 384;
                return (12 * bitrate / rate + padding) * 4;
            }
            samplesPerFrame = layer == 2 ? 1152 : (mpeg1 ? 1152 : 576);
            int coefficient = layer == 1 && !mpeg1 ? 72 : 144;
            return coefficient * bitrate / rate + padding;
        }
    }
}
