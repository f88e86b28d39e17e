/*
 * Decides which decoder plays audio and inspects audio content. UsarMediaFoundation starts Media
 * Foundation once and caches the result for Mp3Fuente and Comparar. FormatoReal identifies a
 * file's type from its first bytes: it skips leading ID3 tags, matches container signatures and
 * finally confirms MPEG or ADTS frames with LargoTrama and Cierra. Comparar decodes the same MP3
 * with both decoders and reports how closely they agree.
 */
using System;
using System.IO;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NLayer;

namespace GestorAvisos.Motor.Sonido
{
    /// <summary>qué decodificador lleva el audio
    /// <para>Por defecto se usa el de Windows (Media Foundation). Si no está disponible, o se pide con
    /// GESTORAVISOS_DECODIFICADOR=nlayer, se usa el decodificador interno de MP3 (NLayer).</para></summary>
    public static class Decodificacion
    {
        private static int mfDisponible = -1;   // -1 sin comprobar, 0 no, 1 sí

        /// <summary>el de Windows, salvo que no esté disponible o se pida lo contrario</summary>
        public static bool UsarMediaFoundation
        {
            get
            {
                if (mfDisponible < 0)
                {
                    // Set to 0 before trying, so a failed Startup is logged once and never
                    // retried.
                    mfDisponible = 0;
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT &&
                        Environment.GetEnvironmentVariable("GESTORAVISOS_DECODIFICADOR") != "nlayer")
                    {
                        try { MediaFoundationApi.Startup(); mfDisponible = 1; }
                        catch (Exception e) { Registro.Aviso("Media Foundation no disponible: se usa el decodificador interno de MP3 (" + e.Message + ")."); }
                    }
                }
                return mfDisponible == 1;
            }
        }

        // kbps de las tramas MPEG: una fila por versión y capa, una columna por índice de la cabecera
        private static readonly int[,] Kbps = {
            { 0,32,64,96,128,160,192,224,256,288,320,352,384,416,448 },
            { 0,32,48,56,64,80,96,112,128,160,192,224,256,320,384 },
            { 0,32,40,48,56,64,80,96,112,128,160,192,224,256,320 },
            { 0,32,48,56,64,80,96,112,128,144,160,176,192,224,256 },
            { 0,8,16,24,32,40,48,56,64,80,96,112,128,144,160 }
        };

        /// <summary>qué tipo de audio hay REALMENTE en el fichero, por sus primeros bytes
        /// <para>La extensión puede no coincidir con el contenido.</para>
        /// <para>Las etiquetas ID3 que traen los MP3 antes del audio no cuentan como tipo: se pasan por alto.
        /// Devuelve la extensión, o vacío si no se reconoce.</para></summary>
        public static string FormatoReal(byte[] b)
        {
            // Fewer than 12 bytes cannot hold the signatures checked below.
            if (b == null || b.Length < 12) return "";
            int i = 0;
            // Several ID3 tags in a row are skipped. The size is a 28-bit number built from the
            // low seven bits of bytes 6 to 9: bytes 00 00 02 01 give 2·128+1 = 257, so i moves 10
            // + 257 = 267 bytes, plus 10 more when flag bit 0x10 marks a footer.
            while (b.Length >= i + 10 && b[i] == 'I' && b[i + 1] == 'D' && b[i + 2] == '3')
            {
                int t = ((b[i + 6] & 0x7f) << 21) | ((b[i + 7] & 0x7f) << 14) | ((b[i + 8] & 0x7f) << 7) | (b[i + 9] & 0x7f);
                i += 10 + t + ((b[i + 5] & 0x10) != 0 ? 10 : 0);
            }
            // A tag running past the buffer, or leaving fewer than 12 bytes, gives no answer.
            if (i + 12 > b.Length) return "";

            if (Txt(b, i, "RIFF") && Txt(b, i + 8, "WAVE")) return ".wav";
            // The ftyp box type sits 4 bytes in, after the box size.
            if (Txt(b, i + 4, "ftyp")) return ".m4a";
            if (Txt(b, i, "fLaC")) return ".flac";
            if (Txt(b, i, "OggS")) return ".ogg";
            if (b[i] == 0x30 && b[i + 1] == 0x26 && b[i + 2] == 0xb2 && b[i + 3] == 0x75) return ".wma";

            // MP3: una trama válida seguida de otra, dentro de los primeros 64 KB del audio
            for (int k = i; k < Math.Min(b.Length - 4, i + 65536); k++)
            {
                // The scan stops 4 bytes before the end so that k+1 to k+3 exist, and covers at
                // most 64 KB after the tags. A candidate is 0xff followed by a byte with its top
                // three bits set.
                if (b[k] != 0xff || (b[k + 1] & 0xe0) != 0xe0) continue;

                // Layer bits 00 are reserved for MPEG audio, so such a header is tried as ADTS,
                // which also needs the top four bits of the second byte set.
                if (((b[k + 1] >> 1) & 0x3) == 0)    // capa 0: puede ser ADTS
                {
                    if ((b[k + 1] & 0xf0) != 0xf0 || k + 7 > b.Length) continue;
                    // The ADTS frame length is 13 bits spread over bytes 3 to 5, header included;
                    // below 7 it cannot even hold the header.
                    int largo = ((b[k + 3] & 0x3) << 11) | (b[k + 4] << 3) | (b[k + 5] >> 5);
                    if (largo < 7) continue;
                    if (Cierra(b, k, k + largo, ".aac")) return ".aac";
                    continue;
                }

                // A single sync pattern can occur by chance, so a frame counts only if the one
                // after it also parses (see Cierra).
                int n = LargoTrama(b, k);
                if (n > 0 && Cierra(b, k, k + n, ".mp3")) return ".mp3";
            }
            return "";
        }

        private static bool Txt(byte[] b, int i, string t)
        {
            // Compares raw bytes with the characters of t; running past the end counts as a
            // mismatch.
            if (i + t.Length > b.Length) return false;
            for (int k = 0; k < t.Length; k++) if (b[i + k] != (byte)t[k]) return false;
            return true;
        }

        /// <summary>la trama siguiente también es válida
        /// <para>Si el fichero acaba antes de la trama siguiente, basta con que quede poco desde el principio de la primera.</para></summary>
        private static bool Cierra(byte[] b, int inicio, int i, string f)
        {
            int minimo = f == ".aac" ? 2 : 4;
            // A 300-byte buffer whose only frame runs past its end is still accepted, because
            // under 4096 bytes lie from that frame; in a 10000-byte buffer the frame would be
            // rejected.
            if (i + minimo > b.Length) return b.Length - inicio < 4096;
            if (b[i] != 0xff) return false;
            // For ADTS the next header must show the four sync bits and layer 00.
            if (f == ".aac") return (b[i + 1] & 0xf6) == 0xf0;
            return LargoTrama(b, i) > 0;
        }

        private static int LargoTrama(byte[] b, int k)
        {
            if (k + 4 > b.Length || b[k] != 0xff || (b[k + 1] & 0xe0) != 0xe0) return 0;
            int ver = (b[k + 1] >> 3) & 3, cap = (b[k + 1] >> 1) & 3;
            int br = (b[k + 2] >> 4) & 0xf, fr = (b[k + 2] >> 2) & 3, padd = (b[k + 2] >> 1) & 1;
            // Reserved version, reserved layer, free or invalid bit-rate index and reserved
            // sampling index all give length 0.
            if (ver == 1 || cap == 0 || br == 0 || br == 15 || fr == 3) return 0;
            // ver 3 uses the base rates, ver 2 halves them and ver 0 quarters them, so index 0
            // gives 44100, 22050 or 11025 Hz.
            int muestreo = new[] { 44100, 48000, 32000 }[fr] / (ver == 3 ? 1 : ver == 2 ? 2 : 4);
            bool v1 = ver == 3;
            int c = cap == 3 ? 1 : cap == 2 ? 2 : 3;
            int fila = v1 ? c - 1 : (c == 1 ? 3 : 4);
            int bps = Kbps[fila, br] * 1000;
            if (c == 1) return (12 * bps / muestreo + padd) * 4;
            if (c == 3 && !v1) return 72 * bps / muestreo + padd;
            return 144 * bps / muestreo + padd;
        }

        /// <summary>compara lo que decodifican Media Foundation y NLayer de un mismo MP3
        /// <para>Alinea por correlación el retardo inicial de cada uno y mide la diferencia en dB.</para></summary>
        public static string Comparar(string ruta)
        {
            // Returns null, not a message, when Media Foundation is off or the file is not named
            // .mp3.
            if (!UsarMediaFoundation || !ruta.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)) return null;
            try
            {
                float[] mf;
                int rMf;
                using (var rd = new MediaFoundationReader(ruta,
                    new MediaFoundationReader.MediaFoundationReaderSettings { RequestFloatOutput = true }))
                {
                    ISampleProvider sp = rd.ToSampleProvider();
                    rMf = sp.WaveFormat.SampleRate;
                    // Up to 8 s of the first channel from each decoder.
                    mf = Canal0(sp, 8);
                }
                float[] ml;
                int rMl;
                using (var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var mp3 = new MpegFile(fs))
                {
                    rMl = mp3.SampleRate;
                    int n = mp3.Channels, leidas;
                    float[] buf = new float[rMl * n * 8];
                    int total = 0;
                    while (total < buf.Length && (leidas = mp3.ReadSamples(buf, total, buf.Length - total)) > 0) total += leidas;
                    ml = new float[total / n];
                    for (int i = 0; i < ml.Length; i++) ml[i] = buf[i * n];
                }
                // Different rates cannot be compared sample by sample.
                if (rMf != rMl) return "Media Foundation " + rMf + " Hz / NLayer " + rMl + " Hz (distintos)";
                // The window starts 2 s in, or earlier for short audio, and lasts up to 3 s,
                // keeping 4000 samples spare for the shift. For 8 s at 44100 Hz, ini = min(88200,
                // 352800-176400) = 88200 and ventana = min(132300, 352800-88200-4000) = 132300.
                int ini = Math.Min(rMf * 2, Math.Max(0, mf.Length - rMf * 4));
                int ventana = Math.Min(rMf * 3, Math.Min(mf.Length, ml.Length) - ini - 4000);
                if (ventana < rMf / 2) return "audio demasiado corto para comparar";
                // desfase de retardo: cada decodificador pone los milisegundos iniciales a su manera y con
                // correlación directa en el 0 se da por distinto lo que en audible es el mismo audio
                double mejor = double.MinValue; int desf = 0;
                // Tries shifts of up to 3000 samples either way, over at most the first second of
                // the window and every 4th sample, and keeps the shift with the largest sum of
                // products.
                for (int d = -3000; d <= 3000; d++)
                {
                    double s = 0;
                    for (int i = 0; i < Math.Min(ventana, rMf); i += 4)
                    {
                        int j = ini + i + d; if (j < 0 || j >= ml.Length) continue;
                        s += mf[ini + i] * ml[j];
                    }
                    if (s > mejor) { mejor = s; desf = d; }
                }
                double energia = 0, residuo = 0;
                for (int i = 0; i < ventana; i++)
                {
                    int j = ini + i + desf; if (j < 0 || j >= ml.Length) continue;
                    double d = mf[ini + i] - ml[j];
                    energia += mf[ini + i] * mf[ini + i]; residuo += d * d;
                }
                // Ratio of signal energy to difference energy in dB: energy 1000 and residual 1
                // give 30 dB, a match since above 20 dB counts as matching; an exact match reports
                // 99.
                double db = residuo <= 0 ? 99 : 10 * Math.Log10(energia / residuo);
                return "Media Foundation y NLayer " + (db > 20 ? "coinciden" : "NO coinciden") + " (" + db.ToString("0.0") + " dB)";
            }
            catch (Exception e) { return "no se pudo comparar: " + e.Message; }
        }

        private static float[] Canal0(ISampleProvider sp, int segundos)
        {
            int n = sp.WaveFormat.Channels, leidas;
            // The buffer holds the requested seconds of interleaved samples, and every n-th sample
            // from index 0 is the first channel.
            float[] buf = new float[sp.WaveFormat.SampleRate * n * segundos];
            int total = 0;
            while (total < buf.Length && (leidas = sp.Read(buf, total, buf.Length - total)) > 0) total += leidas;
            float[] o = new float[total / n];
            for (int i = 0; i < o.Length; i++) o[i] = buf[i * n];
            return o;
        }
    }
}
