/*
 * Builds the samples of one notice and measures audio length. FuenteAviso opens the file through
 * Mp3Fuente without looping and adapts it with Formato.Adaptar. At each end of the audio it either
 * finishes, inserts silence, or reopens the file for the next play. AnalizadorMp3.DuracionMs
 * decodes a whole file to count its samples and turns any failure into InvalidDataException.
 */
using System;
using System.IO;
using NAudio.Wave;

namespace GestorAvisos.Motor.Sonido
{
    /// <summary>Reproduce un aviso adaptado a la frecuencia y los canales de la salida: lo repite el número de veces
    /// indicado, con silencio entre repeticiones.</summary>
    public class FuenteAviso : ISampleProvider, IDisposable
    {
        public WaveFormat WaveFormat { get; private set; }
        public bool Terminado { get; private set; }
        /// <summary>
        /// Number of plays finished so far, updated as each one ends.
        /// </summary>
        public int VecesCompletas { get; private set; }

        private readonly string ruta;
        private readonly int reps;
        private readonly int silencioMuestras;
        private readonly int frecuencia, canales;
        private ISampleProvider actual;
        private Mp3Fuente mp3Actual;
        private int vez;
        private int silencioPendiente;
        private bool enSilencio;

        public FuenteAviso(string ruta, int repeticiones, int intervaloSeg, int frecuencia, int canales)
        {
            this.ruta = ruta;
            // A repetition count below one still plays once.
            reps = Math.Max(1, repeticiones);
            this.frecuencia = frecuencia;
            this.canales = canales;
            // Silence is counted in interleaved output samples, so 3 s at 48000 Hz stereo is
            // 3·48000·2 = 288000; a negative interval gives none.
            silencioMuestras = Math.Max(0, intervaloSeg) * frecuencia * canales;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(frecuencia, canales);
            Abrir();
            // queda en el registro qué decodificador lleva el audio y cómo se adapta a la salida
            Registro.Info("  Decodificador: " + mp3Actual.Decodificador + " (" + mp3Actual.WaveFormat.SampleRate + " Hz, " + mp3Actual.WaveFormat.Channels + " canales → " + frecuencia + " Hz, " + canales + " canales)");
        }

        private void Abrir()
        {
            // Each repetition gets a fresh decoder from the start, with the adapter chain rebuilt
            // on it, and the previous decoder is closed.
            if (mp3Actual != null) mp3Actual.Dispose();
            mp3Actual = new Mp3Fuente(ruta, false);
            actual = Formato.Adaptar(mp3Actual, frecuencia, canales);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int escritas = 0;
            while (escritas < count && !Terminado)
            {
                if (enSilencio)
                {
                    // Silence may span several Read calls: silencioPendiente carries what is left,
                    // and the next play opens once it reaches zero.
                    int n = Math.Min(silencioPendiente, count - escritas);
                    for (int i = 0; i < n; i++) buffer[offset + escritas + i] = 0;
                    escritas += n;
                    silencioPendiente -= n;
                    if (silencioPendiente <= 0) { enSilencio = false; Abrir(); }
                    continue;
                }
                int leidas = actual.Read(buffer, offset + escritas, count - escritas);
                escritas += leidas;
                // Zero samples marks the end of one play. With 3 repetitions and a 2 s interval
                // the sequence is play, 2 s silence, play, 2 s silence, play, then Terminado.
                if (leidas == 0)
                {
                    vez++; VecesCompletas = vez;
                    if (vez >= reps) { Terminado = true; break; }
                    if (silencioMuestras > 0) { enSilencio = true; silencioPendiente = silencioMuestras; }
                    else Abrir();
                }
            }
            // Less than count only once Terminado is set, so the caller sees a short read at the
            // end.
            return escritas;
        }

        public void Dispose()
        {
            if (mp3Actual != null) mp3Actual.Dispose();
        }
    }

    public static class AnalizadorMp3
    {
        /// <summary>duración en milisegundos de un audio; lanza InvalidDataException si no lo es</summary>
        public static long DuracionMs(string ruta)
        {
            var fi = new FileInfo(ruta);
            if (!fi.Exists) throw new InvalidDataException("El fichero no existe.");
            // Files under 512 bytes are refused before any decoding.
            if (fi.Length < 512) throw new InvalidDataException("El fichero está vacío o es demasiado pequeño para ser un audio.");
            Mp3Fuente mp3;
            // Mp3Fuente's own InvalidDataException keeps its message; any other opening error gets
            // a generic one.
            try { mp3 = new Mp3Fuente(ruta, false); }
            catch (InvalidDataException) { throw; }
            catch (Exception) { throw new InvalidDataException("No es un audio válido (no se reconoce el formato)."); }
            using (mp3)
            {
                int hz = mp3.WaveFormat.SampleRate, n = mp3.WaveFormat.Channels;
                if (hz <= 0 || n <= 0) throw new InvalidDataException("No es un audio válido.");
                float[] buf = new float[hz * n];
                long total = 0; int leidas;
                // The whole audio is read, one second of samples at a time; an error midway is
                // reported as damaged audio.
                try { while ((leidas = mp3.Read(buf, 0, buf.Length)) > 0) total += leidas; }
                catch (Exception) { throw new InvalidDataException("El audio está dañado: se corta a mitad."); }
                // Under a tenth of a second is refused, for example fewer than 8820 samples at
                // 44100 Hz stereo.
                if (total < hz * n / 10) throw new InvalidDataException("El audio no tiene sonido que reproducir (dura menos de una décima de segundo o está dañado).");
                // Samples across all channels become milliseconds: 441000 samples at 44100 Hz
                // stereo give 441000·1000/88200 = 5000 ms.
                return total * 1000 / (hz * n);
            }
        }
    }
}
