/*
 * Decodes one audio file into float samples. Media Foundation is tried first when Decodificacion
 * allows it, and NLayer is the fallback for .mp3 files only. The constructor leaves exactly one
 * decoder open, and LeerUna and AlPrincipio dispatch to it by testing mf. Read fills the caller's
 * buffer, rewinds to the start in loop mode, and sets Termino when the audio is over.
 */
using System;
using System.IO;
using NAudio.Wave;
using NLayer;

namespace GestorAvisos.Motor.Sonido
{
    /// <summary>Fuente de muestras de un audio, que puede repetirse en bucle.
    /// Usa el decodificador de Windows (Media Foundation) y, si no está o no lee el fichero,
    /// el decodificador interno (NLayer), solo para MP3.</summary>
    public class Mp3Fuente : ISampleProvider, IDisposable
    {
        private readonly MpegFile mp3;                 // el de repuesto (NLayer)
        private readonly FileStream fichero;
        private readonly MediaFoundationReader mf;     // el normal (Media Foundation)
        /// <summary>
        /// Media Foundation output as samples; used only while mf is not null.
        /// </summary>
        private readonly ISampleProvider mfMuestras;
        private readonly bool bucle;

        public WaveFormat WaveFormat { get; private set; }
        public bool Termino { get; private set; }
        /// <summary>nombre del decodificador que lleva el audio (para ver en el registro lo que ocurre)</summary>
        public string Decodificador { get; private set; }

        public Mp3Fuente(string ruta, bool bucle)
        {
            this.bucle = bucle;

            Exception error = null;
            if (Decodificacion.UsarMediaFoundation)
            {
                try
                {
                    // Float output is requested, and RepositionInRead lets the Position reset in
                    // AlPrincipio take effect while reading.
                    mf = new MediaFoundationReader(ruta,
                        new MediaFoundationReader.MediaFoundationReaderSettings { RequestFloatOutput = true, RepositionInRead = true });
                    mfMuestras = mf.ToSampleProvider();
                    WaveFormat = mfMuestras.WaveFormat;
                    Decodificador = "Media Foundation";
                }
                catch (Exception e)
                {
                    error = e;                      // que no es audio, que está corrupto o que Windows no lo conoce
                    // If ToSampleProvider failed after the reader opened, the reader is closed and
                    // mf cleared so the fallback below runs.
                    if (mf != null) { try { mf.Dispose(); } catch { } mf = null; }
                }
            }

            // A file not named .mp3 that Media Foundation could not open ends here with
            // InvalidDataException carrying its message; the test is on the name, not the content.
            if (mf == null)
            {
                // lo trata el decodificador interno, solo para MP3
                if (!ruta.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Windows no puede leer este audio" + (error != null ? " (" + error.Message + ")" : "") + ".");
                // Read-write and delete sharing let other processes write or delete the file while
                // it is open; if NLayer rejects the stream, it is closed before rethrowing.
                fichero = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                try { mp3 = new MpegFile(fichero); } catch { fichero.Dispose(); throw; }
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(mp3.SampleRate, mp3.Channels);
                Decodificador = "NLayer";
            }
        }

        private int LeerUna(float[] buffer, int offset, int count)
        {
            if (mf != null) return mfMuestras.Read(buffer, offset, count);
            return mp3.ReadSamples(buffer, offset, count);
        }

        private void AlPrincipio()
        {
            if (mf != null) mf.Position = 0;
            else mp3.Time = TimeSpan.Zero;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int leidas = 0, vueltas = 0;
            while (leidas < count)
            {
                // A decoder may return fewer samples than asked, so reading goes on from the
                // offset already reached.
                int n = LeerUna(buffer, offset + leidas, count - leidas);
                // vueltas counts consecutive empty reads, and any data resets it.
                if (n > 0) { leidas += n; vueltas = 0; continue; }

                // se acabó el audio: con bucle se vuelve al principio sin cortes; si no, se termina
                if (!bucle || ++vueltas > 2) { Termino = true; break; }
                // At most two rewinds in a row without data: the third empty read ends the source,
                // so audio with no samples cannot loop forever.
                AlPrincipio();
            }
            // Fewer than count only once Termino is set.
            return leidas;
        }

        public void Dispose()
        {
            if (mf != null) try { mf.Dispose(); } catch { }
            if (mp3 != null) try { mp3.Dispose(); } catch { }
            if (fichero != null) try { fichero.Dispose(); } catch { }
        }
    }
}
