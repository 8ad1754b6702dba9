/*
 * Builds a sine tone as an in-memory WAV stream and plays it, blocking until it ends. Beep turns
 * amplitude, frequency and duration into a sample scale, a per-sample phase step and a sample
 * count. It writes a 44-byte header sized from that count, then the samples, and hands the rewound
 * stream to SoundPlayer.
 */
using System;
using System.IO;

namespace Ixvotia.NetFramework_Lib
{
    public static class IxvotiaBeep
    {
        public static void Beep( int Amplitude, int Frequency, int Duration)
        {
            // Amplitude is on a 0 to 1000 scale: 1000 gives 32767, the Int16 maximum, and 500
            // gives 16383; larger values make Convert.ToInt16 throw below.
            double A = (Amplitude * Math.Pow(2,15) / 1000) - 1;
            // Phase advance per sample at 44100 samples per second; for example, 441 Hz gives
            // 2π/100, one cycle every 100 samples.
            double df = 2 * Math.PI * Frequency / 44100;

            // The "duration" variable is in milliseconds
            int numSamples = 441 * Duration / 10;
            int numBytes = numSamples * 4; //4 bytes per sample

            int[] waveHeader = {
            0x46464952,//0-chunk id
            36 + numBytes,//4-size
            0x45564157,//8-format           
            0x20746D66, //12-subchunk 1 id
            0x10,//16-subchunk 1 size
            0x20001, //20-audio format (1), chanels 1-mono (2-stereo)
            44100,//24-sample rate
            44100 * 4,//28-bytes per second
            0x100004, //32-bits-per-sample
            0x61746164,//36-subchunk 2 id
            numBytes        //40-subchunk data size
            };


            using (MemoryStream memStream = new MemoryStream(44 + numBytes))
            {
                using (BinaryWriter writer = new BinaryWriter(memStream))
                {
                    for (int i = 0; i < waveHeader.Length; i++)
                    {
                        writer.Write(waveHeader[i]);
                    }

                    // Each sample is written twice at 2 bytes each, which is why numBytes counts 4
                    // bytes per sample; for example, 500 ms gives 22050 samples and 88200 bytes.
                    for (int i = 0; i < numSamples; i++)
                    {
                        Int16 sample = Convert.ToInt16(A * Math.Sin(df * i));
                        writer.Write(sample);
                        writer.Write(sample);
                    }

                    writer.Flush();

                    // Rewind so the player reads from the header rather than from the end left by
                    // the writes.
                    memStream.Seek(0, SeekOrigin.Begin);
                    using (System.Media.SoundPlayer player = new System.Media.SoundPlayer(memStream))
                    {
                        player.Stream = null;
                        player.Stream = memStream;
                        // PlaySync returns only after playback ends, so the caller is blocked for
                        // about Duration milliseconds.
                        player.PlaySync();
                    }
                }
            }
        }       
    }
}
