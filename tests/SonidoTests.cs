/*
 * Checks the sound layer: telling an audio format from its leading bytes, measuring MP3 duration,
 * and the sample providers that play a notice, switch between music and notice, and adapt channels
 * and sample rate. A small in-memory source (Fuente) and a raw byte builder supply the input. Leer
 * drains any provider to the end, so the assertions can count samples and inspect their values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GestorAvisos.Motor;
using GestorAvisos.Motor.Sonido;
using NAudio.Wave;
using Xunit;

/// <summary>How audio is recognised and measured, and the sample chain of the Windows output.</summary>
public class SonidoTests
{
    /// <summary>Repeats one frame of samples a number of times, then ends.</summary>
    class Fuente : ISampleProvider
    {
        /// <summary>
        /// One frame holds one sample per channel, so the channel count is the frame's length.
        /// </summary>
        readonly float[] marco;
        int quedan;
        public Fuente(int hz, int marcos, params float[] marco) { this.marco = marco; quedan = marcos; WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(hz, marco.Length); }
        public WaveFormat WaveFormat { get; }
        public int Read(float[] b, int o, int n)
        {
            int k = 0;
            // Copies only whole frames. A buffer with room for less than one frame gets nothing,
            // and once the frame budget reaches zero, Read returns 0 and the stream has ended.
            for (; k + marco.Length <= n && quedan > 0; k += marco.Length, quedan--) Array.Copy(marco, 0, b, o + k, marco.Length);
            return k;
        }
    }

    /// <summary>
    /// A zero-filled buffer of the given length, with each byte run copied in at its offset. Later
    /// runs overwrite earlier ones where they overlap.
    /// </summary>
    static byte[] Bytes(int largo, params (int en, byte[] datos)[] partes)
    {
        var b = new byte[largo];
        foreach (var p in partes) Array.Copy(p.datos, 0, b, p.en, p.datos.Length);
        return b;
    }

    /// <summary>
    /// Each character becomes one byte by a plain cast, so only ASCII text is meant.
    /// </summary>
    static byte[] A(string s) => s.Select(c => (byte)c).ToArray();

    [Fact]
    public void ElFormatoRealSeReconocePorLosPrimerosBytes()
    {
        byte[] id3 = { (byte)'I', (byte)'D', (byte)'3', 3, 0, 0, 0, 0, 0, 20 };
        // A tag header at the start followed by a RIFF/WAVE header is still recognised as WAV, so
        // recognition looks past that leading tag.
        Assert.Equal(".wav", Decodificacion.FormatoReal(Bytes(64, (0, id3), (30, A("RIFF")), (38, A("WAVE")))));
        Assert.Equal(".m4a", Decodificacion.FormatoReal(Bytes(64, (4, A("ftypM4A ")))));
        Assert.Equal(".flac", Decodificacion.FormatoReal(Bytes(64, (0, A("fLaC")))));
        Assert.Equal(".ogg", Decodificacion.FormatoReal(Bytes(64, (0, A("OggS")))));
        Assert.Equal(".wma", Decodificacion.FormatoReal(Bytes(64, (0, new byte[] { 0x30, 0x26, 0xb2, 0x75 }))));

        // MPEG-1 Layer III, 128 kbps, 44.1 kHz: 417-byte frames; one frame alone is chance.
        byte[] trama = { 0xff, 0xfb, 0x90, 0x00 };
        Assert.Equal(".mp3", Decodificacion.FormatoReal(Bytes(5000, (0, trama), (417, trama))));
        Assert.Equal("", Decodificacion.FormatoReal(Bytes(5000, (0, trama))));
        // ADTS: layer 00 and a 100-byte frame followed by another.
        byte[] adts = { 0xff, 0xf1, 0x50, 0x80, 100 >> 3, (100 & 7) << 5, 0xfc };
        Assert.Equal(".aac", Decodificacion.FormatoReal(Bytes(5000, (0, adts), (100, adts))));
        // Bytes that match no known signature give an empty string, not an exception.
        Assert.Equal("", Decodificacion.FormatoReal(Enumerable.Repeat((byte)'A', 100).ToArray()));
    }

    [Fact]
    public void LaDuracionSeMideDecodificandoYUnFicheroDiminutoSeRechaza()
    {
        string diminuto = Path.GetTempFileName();
        // Only the first 511 bytes of a real MP3 are kept, which is below the size DuracionMs
        // accepts.
        File.WriteAllBytes(diminuto, File.ReadAllBytes(Motor.Demo("prueba-sonido.mp3")).Take(511).ToArray());
        Assert.Equal("El fichero está vacío o es demasiado pequeño para ser un audio.",
            Assert.Throws<InvalidDataException>(() => AnalizadorMp3.DuracionMs(diminuto)).Message);
        // A 2.06 s tone as sox and lame made it.
        Assert.InRange(AnalizadorMp3.DuracionMs(Motor.Demo("Timbre de entrada.mp3")), 1950, 2150);
    }

    static float[] Leer(ISampleProvider s)
    {
        var todo = new List<float>();
        var b = new float[1000];
        int n;
        while ((n = s.Read(b, 0, b.Length)) > 0) todo.AddRange(b.Take(n));
        return todo.ToArray();
    }

    [Fact]
    public void UnAvisoSeRepiteConSilencioEntreLasVeces()
    {
        Motor.Aparte(() =>
        {
            string tono = Motor.Demo("prueba-sonido.mp3");
            float[] una, dos;
            using (var f = new FuenteAviso(tono, 1, 0, 8000, 1)) una = Leer(f);
            using (var f = new FuenteAviso(tono, 2, 1, 8000, 1))
            {
                dos = Leer(f);
                Assert.True(f.Terminado);
                Assert.Equal(2, f.VecesCompletas);
            }
            // With two repetitions and a pause of 1, the output is two copies of the single play
            // plus 8000 zero samples: one second at 8000 Hz mono.
            Assert.Equal(2 * una.Length + 8000, dos.Length);
            Assert.All(dos.Skip(una.Length).Take(8000), v => Assert.Equal(0f, v));
            Assert.Contains(dos.Skip(una.Length + 8000), v => v != 0f);
        });
    }

    [Fact]
    public void LaMusicaSeApagaBajoElAvisoYVuelveDespues()
    {
        // 1000 Hz mono, so each 100-sample read is a tenth of a second.
        var c = new Conmutador(1000, 1);
        c.PonerMusica(new Fuente(1000, int.MaxValue, 1f));
        var b = new float[100];
        for (int i = 0; i < 10; i++) c.Read(b, 0, 100);   // a second of fade-in
        Assert.Equal(1f, b[99], 3);

        // The notice lasts 300 samples. The loop below allows up to 50 reads for the fade-out, the
        // notice and its end.
        c.PonerAviso(new Fuente(1000, 300, 0.5f));
        c.Read(b, 0, 100);
        Assert.True(b[0] < 1f && b[99] < b[0]);            // the music fades; the notice waits
        bool avisoSolo = false;
        for (int i = 0; i < 50 && !c.AvisoAcabado; i++)
        {
            c.Read(b, 0, 100);
            // A read that is exactly 0.5 everywhere contains only the notice, with the music fully
            // silent.
            avisoSolo |= b.All(v => v == 0.5f);
        }
        Assert.True(c.AvisoAcabado);
        Assert.True(avisoSolo);

        c.Read(b, 0, 100);
        // One read after the notice, the music is rising again but still under 0.2. It fades back
        // in rather than jumping to full level.
        Assert.True(b[0] > 0f && b[0] < b[99] && b[99] < 0.2f);   // and comes back
    }

    [Fact]
    public void ElAudioSeAdaptaALosCanalesYLaFrecuenciaDeLaSalida()
    {
        // Ten mono frames become ten stereo frames, with the value copied to both channels: 20
        // samples.
        var estereo = Formato.Adaptar(new Fuente(8000, 10, 0.25f), 8000, 2);
        Assert.Equal(2, estereo.WaveFormat.Channels);
        Assert.Equal(Enumerable.Repeat(0.25f, 20), Leer(estereo));

        // Six-channel frames reduced to stereo keep the first two channels (1, 2) in each frame.
        // Canales down to one channel instead averages them: (1 + 2) / 2 = 1.5.
        Assert.Equal(new[] { 1f, 2f, 1f, 2f }, Leer(Formato.Adaptar(new Fuente(8000, 2, 1, 2, 3, 4, 5, 6), 8000, 2)));
        Assert.Equal(new[] { 1.5f, 1.5f }, Leer(new Canales(new Fuente(8000, 2, 1, 2), 1)));

        // 8000 stereo frames at 8000 Hz make one second. At 16000 Hz that should be about 32000
        // samples; the range leaves room for samples the resampler loses at the edges.
        var doble = Formato.Adaptar(new Fuente(8000, 8000, 0.1f, 0.1f), 16000, 2);
        Assert.Equal(16000, doble.WaveFormat.SampleRate);
        Assert.InRange(Leer(doble).Length, 31000, 32000);
    }
}
