/*
 * Converts a decoded source to the device's sample rate and channel count. Adaptar always passes
 * through stereo: mono is widened, Canales cuts more than two channels to the first two, the rate
 * is resampled if needed, and Canales then sets the final count.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace GestorAvisos.Motor.Sonido
{
    public static class Formato
    {
        /// <summary>lleva el audio a la frecuencia y el número de canales del dispositivo</summary>
        public static ISampleProvider Adaptar(ISampleProvider s, int frecuencia, int canales)
        {
            if (s.WaveFormat.Channels == 1) s = new MonoToStereoSampleProvider(s);
            else if (s.WaveFormat.Channels > 2) s = new Canales(s, 2);
            if (s.WaveFormat.SampleRate != frecuencia) s = new WdlResamplingSampleProvider(s, frecuencia);
            // A 6-channel 48000 Hz file on a 44100 Hz mono device keeps channels 0 and 1, is
            // resampled, then averaged to one channel.
            if (canales != 2) s = new Canales(s, canales);
            return s;
        }
    }

    /// <summary>adapta el número de canales: a uno solo se mezclan todos; si no, se copian los que hay y los que faltan
    /// quedan en silencio (un canal único también va al segundo)</summary>
    public class Canales : ISampleProvider
    {
        public WaveFormat WaveFormat { get; private set; }
        private readonly ISampleProvider src;
        private readonly int entrada, salida;
        /// <summary>
        /// Grows to the largest request seen and is reused, so reads do not allocate every time.
        /// </summary>
        private float[] tmp = new float[0];

        public Canales(ISampleProvider s, int salida)
        {
            src = s;
            entrada = s.WaveFormat.Channels;
            this.salida = salida;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(s.WaveFormat.SampleRate, salida);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            // count is in output samples; it is turned into whole frames and then into input
            // samples. For example, count 1000 with 2 out and 6 in reads 500 frames, or 3000 input
            // samples.
            int muestrasEntrada = count / salida * entrada;
            if (tmp.Length < muestrasEntrada) tmp = new float[muestrasEntrada];
            int leidas = src.Read(tmp, 0, muestrasEntrada) / entrada;
            for (int i = 0; i < leidas; i++)
            {
                for (int c = 0; c < salida; c++)
                {
                    float v;
                    // To one channel, the inputs are averaged. Otherwise input channels are copied
                    // by index, a mono input is duplicated to channel 1, and extra output channels
                    // get silence.
                    if (salida == 1) { v = 0; for (int k = 0; k < entrada; k++) v += tmp[i * entrada + k]; v /= entrada; }
                    else v = c < entrada ? tmp[i * entrada + c] : (entrada == 1 && c == 1 ? tmp[i] : 0);
                    buffer[offset + i * salida + c] = v;
                }
            }
            // Returns output samples for whole frames only; a partial input frame at the end is
            // dropped.
            return leidas * salida;
        }
    }
}
