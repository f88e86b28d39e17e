using System;
using NAudio.Wave;

namespace GestorAvisos.Motor.Sonido
{
    /// <summary>
    /// Mezclador de la salida. Música y aviso no comparten fuente: cada uno tiene la suya. Cuando
    /// llega un aviso, la música se funde hasta cero y el aviso suena solo. Cuando el aviso acaba,
    /// la música vuelve con un fundido de entrada. Sobre todo ello se aplica el volumen general.
    /// </summary>
    public class Conmutador : ISampleProvider
    {
        public WaveFormat WaveFormat { get; private set; }
        private readonly object c = new object();
        public object Cerrojo { get { return c; } }

        /// <summary>Segundos del fundido de entrada de la música.</summary>
        public const float FundidoEntradaMusica = 1f;
        /// <summary>Segundos que tarda la música en apagarse cuando llega un aviso.</summary>
        public const float FundidoPausaMusica = 0.8f;
        /// <summary>Segundos del fundido al quitar la música.</summary>
        public const float FundidoSalidaMusica = 2f;
        /// <summary>El aviso no se apaga de golpe: segundos del fundido al detenerlo.</summary>
        public const float FundidoSalidaAviso = 1f;

        public ISampleProvider Musica;
        public ISampleProvider Aviso;
        /// <summary>Por qué dejó de leerse la música o el aviso, si falló al decodificarlo.</summary>
        public string ErrorMusica, ErrorAviso;
        public volatile bool AvisoAcabado;
        public bool MusicaParando;
        public bool AvisoParando;

        /// <summary>Volumen general de la salida, multiplicado encima de todo lo demás. 1 = sin tocar.</summary>
        public float Volumen = 1f;

        private float gMusica;
        private float gAviso = 1f;
        private float[] tmp = new float[0];
        private readonly int canales;
        private readonly int frecuencia;

        public Conmutador(int frecuencia, int canales)
        {
            this.frecuencia = frecuencia;
            this.canales = canales;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(frecuencia, canales);
        }

        public void PonerMusica(ISampleProvider m) { Musica = m; MusicaParando = false; gMusica = 0f; ErrorMusica = null; }
        public void PonerAviso(ISampleProvider a) { Aviso = a; AvisoParando = false; AvisoAcabado = false; gAviso = 1f; ErrorAviso = null; }
        public bool HayMusica { get { return Musica != null; } }

        private float Paso(float segundos) { return 1f / Math.Max(1f, segundos * frecuencia); }

        public int Read(float[] buffer, int offset, int count)
        {
            lock (c)
            {
                for (int i = 0; i < count; i++) buffer[offset + i] = 0f;
                if (tmp.Length < count) tmp = new float[count];
                int frames = count / canales;

                if (Musica != null)
                {
                    // Con un aviso encima, o al quitarla, la música se funde hasta cero; si no, vuelve al 100 %.
                    bool apagar = MusicaParando || Aviso != null;
                    float objetivo = apagar ? 0f : 1f;
                    float paso = MusicaParando ? Paso(FundidoSalidaMusica)
                        : (Aviso != null ? Paso(FundidoPausaMusica) : Paso(FundidoEntradaMusica));
                    if (!apagar || gMusica > 0f)
                    {
                        int n = 0;
                        try { n = Musica.Read(tmp, 0, count); } catch (Exception ex) { n = 0; Musica = null; ErrorMusica = "No se puede leer la música (" + ex.Message + ")."; }
                        for (int f = 0; f < frames; f++)
                        {
                            if (gMusica < objetivo) gMusica = Math.Min(objetivo, gMusica + paso);
                            else if (gMusica > objetivo) gMusica = Math.Max(objetivo, gMusica - paso);
                            for (int ch = 0; ch < canales; ch++)
                            {
                                int j = f * canales + ch;
                                if (j < n) buffer[offset + j] += tmp[j] * gMusica;
                            }
                        }
                    }
                    if (MusicaParando && gMusica <= 0f) { Musica = null; MusicaParando = false; }
                }

                if (Aviso != null && (Musica == null || gMusica <= 0f))
                {
                    int n = 0;
                    try { n = Aviso.Read(tmp, 0, count); } catch (Exception ex) { n = 0; ErrorAviso = "No se puede leer el aviso (" + ex.Message + ")."; }
                    float paso = Paso(FundidoSalidaAviso);
                    for (int f = 0; f < frames; f++)
                    {
                        if (AvisoParando) gAviso = Math.Max(0f, gAviso - paso);
                        for (int ch = 0; ch < canales; ch++)
                        {
                            int j = f * canales + ch;
                            if (j < n) buffer[offset + j] += tmp[j] * gAviso;
                        }
                    }
                    if (n < count || (AvisoParando && gAviso <= 0f)) { Aviso = null; AvisoAcabado = true; AvisoParando = false; }
                }

                if (Volumen < 0.999f)
                {
                    for (int i = 0; i < count; i++) buffer[offset + i] *= Volumen;
                }
                return count;
            }
        }
    }
}
