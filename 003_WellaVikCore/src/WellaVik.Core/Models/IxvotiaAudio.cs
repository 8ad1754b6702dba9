/*
 * Supplies tone frequencies and plays tones whose loudness and length follow a signal strength.
 * RndAudioFrequency walks a fixed list of twelve frequencies through the _NoteIdx counter, which
 * persists between reads. Each read returns the next listed value that lies strictly inside the
 * allowed band, and once the list is used up every read returns a random value in the band.
 * PlayToneAsync turns a signal-strength string into an amplitude and a duration and passes them,
 * with the caller's frequency, to IxvotiaBeep.Beep on a thread-pool task.
 */
using System;
using System.Threading.Tasks;

using Ixvotia.NetFramework_Lib;

namespace WellaVik.Core.Models
{
    public class IxvotiaAudio
    {
        /// <summary>
        /// Position in the fixed frequency list; it only ever grows, so once all twelve entries
        /// have been tried every later read takes the random branch.
        /// </summary>
        private int _NoteIdx;
        public int AudioMaxFreq { get; set; }
        public int AudioMinFreq { get; set; }
        /// <summary>
        /// Text view of AudioMaxFreq: Convert.ToInt32 throws FormatException on non-numeric text
        /// and sets 0 for a null string.
        /// </summary>
        public string AudioMaxFrequencyAllowed
        {
            get => Convert.ToString(AudioMaxFreq);
            set => AudioMaxFreq = Convert.ToInt32(value);
        }
        public string AudioMinFrequencyAllowed
        {
            get => Convert.ToString(AudioMinFreq);
            set => AudioMinFreq = Convert.ToInt32(value);
        }
        /// <summary>
        /// Each read moves _NoteIdx past the entry it tries, even when that entry is rejected, so a
        /// rejected value is never offered again. The bounds are exclusive: with min 1000 and max
        /// 2000 the first read rejects 880, accepts 1108 and leaves _NoteIdx at 2, and the next
        /// read returns 1318. With the default band of 250 to 5000 all twelve fixed values pass, so
        /// reads one to twelve return them in list order.
        /// </summary>
        public int RndAudioFrequency
        {
            get
            {
                int iTmpFreq;
                var rnd = new Random();
                // The loop repeats only when a listed value falls outside the band; the default
                // case always returns, so at most twelve entries are rejected before the loop
                // exits.
                while (true)
                {
                    switch (_NoteIdx)
                    {
                        case 0:
                            iTmpFreq = 880;
                            _NoteIdx++;
                            if (iTmpFreq > AudioMinFreq && iTmpFreq < AudioMaxFreq)
                            {
                                return iTmpFreq;
                            }

                            break;
                        case 1:
                            iTmpFreq = 1108;
                            _NoteIdx++;
                            if (iTmpFreq > AudioMinFreq && iTmpFreq < AudioMaxFreq)
                            {
                                return iTmpFreq;
                            }

                            break;
                        case 2:
                            iTmpFreq = 1318;
                            _NoteIdx++;
                            if (iTmpFreq > AudioMinFreq && iTmpFreq < AudioMaxFreq)
                            {
                                return iTmpFreq;
                            }

                            break;
                        case 3:
                            iTmpFreq = 1760;
                            _NoteIdx++;
                            if (iTmpFreq > AudioMinFreq && iTmpFreq < AudioMaxFreq)
                            {
                                return iTmpFreq;
                            }

                            break;
                        case 4:
                            iTmpFreq = 2216;
                            _NoteIdx++;
                            if (iTmpFreq > AudioMinFreq && iTmpFreq < AudioMaxFreq)
                            {
                                return iTmpFreq;
                            }

                            break;
                        case 5:
                            iTmpFreq = 2636;
                            _NoteIdx++;
                            if (iTmpFreq > AudioMinFreq && iTmpFreq < AudioMaxFreq)
                            {
                                return iTmpFreq;
                            }

                            break;
                        case 6:
                            iTmpFreq = 988;
                            _NoteIdx++;
                            if (iTmpFreq > AudioMinFreq && iTmpFreq < AudioMaxFreq)
                            {
                                return iTmpFreq;
                            }

                            break;
                        case 7:
                            iTmpFreq = 1244;
                            _NoteIdx++;
                            if (iTmpFreq > AudioMinFreq && iTmpFreq < AudioMaxFreq)
                            {
                                return iTmpFreq;
                            }

                            break;
                        case 8:
                            iTmpFreq = 1480;
                            _NoteIdx++;
                            if (iTmpFreq > AudioMinFreq && iTmpFreq < AudioMaxFreq)
                            {
                                return iTmpFreq;
                            }

                            break;
                        case 9:
                            iTmpFreq = 1976;
                            _NoteIdx++;
                            if (iTmpFreq > AudioMinFreq && iTmpFreq < AudioMaxFreq)
                            {
                                return iTmpFreq;
                            }

                            break;
                        case 10:
                            iTmpFreq = 2488;
                            _NoteIdx++;
                            if (iTmpFreq > AudioMinFreq && iTmpFreq < AudioMaxFreq)
                            {
                                return iTmpFreq;
                            }

                            break;
                        case 11:
                            iTmpFreq = 2960;
                            _NoteIdx++;
                            if (iTmpFreq > AudioMinFreq && iTmpFreq < AudioMaxFreq)
                            {
                                return iTmpFreq;
                            }

                            break;
                        // Random.Next includes the minimum and excludes the maximum, and it throws
                        // ArgumentOutOfRangeException when the minimum is greater than the
                        // maximum. A new Random is created on each read.
                        default:
                            return rnd.Next(AudioMinFreq, AudioMaxFreq);
                    }
                }
            }
        }
        /// <summary>
        /// Setting the defaults through the text setters gives a band of 250 to 5000.
        /// </summary>
        public IxvotiaAudio()
        {
            AudioMaxFrequencyAllowed = "5000";
            AudioMinFrequencyAllowed = "250";
        }

        public async Task PlayToneAsync(string signalstrength, int freq)
        {
            int iDuration = 250;
            int iAmplitude = 400;
            int iSignal = Convert.ToInt16(signalstrength);
            // Convert.ToInt16 throws on non-numeric text or on values outside the Int16 range.
            // Below 116 the tone is fixed at duration 100 and amplitude 5. From 116 upward both
            // scale with the excess over 115: for example, 150 gives duration 280 and amplitude
            // 210. Above 224 only the amplitude is capped at 1000, so 230 gives duration 920 and
            // amplitude 1000.
            if (iSignal < 116)
            {
                iDuration = 100;
                iAmplitude = 5;
            }
            else
            {
                iDuration = (iSignal - 115) * 8;
                iAmplitude = (iSignal - 115) * 6;
            }
            if (iSignal > 224)
            {
                iAmplitude = 1000;
            }

            // Beep runs on the thread pool so that the awaiting caller's thread is not held; its
            // arguments are passed in the order amplitude, frequency, duration.
            await Task.Run(() => IxvotiaBeep.Beep(iAmplitude, freq, iDuration));

        }
    }
}
