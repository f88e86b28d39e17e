/*
 * Stands in for real audio output in tests. It plays nothing and writes each start and stop to a
 * journal, stamped with a clock that tests can replace. Music and alert state come only from flags
 * and time: nothing runs in the background, so the Aviso getter moves an alert to Fallido or
 * Terminado only when it is read, and callers must poll it. A disconnection can be set through a
 * property or by a marker file in the config folder, and it only affects audio opened on the
 * auxiliary device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GestorAvisos.Motor.Sonido
{
    /// <summary>
    /// Salida de audio simulada para las pruebas: no suena nada, anota en un diario lo que se le
    /// pide y permite simular que la salida principal se desconecta.
    /// </summary>
    public class SalidaSimulada : ISalidaAudio
    {
        public bool Desconectada
        {
            // Checked again on every read, so creating or deleting the marker file toggles the
            // disconnection while the program runs. The setter can add a disconnection but cannot
            // cancel the file's effect.
            get { return desconectada || File.Exists(Path.Combine(Rutas.Config, "simular-desconexion")); }
            set { desconectada = value; }
        }
        bool desconectada;

        /// <summary>
        /// Only the auxiliary device can fail, so audio opened on the HDMI one keeps working while
        /// Desconectada is true.
        /// </summary>
        bool Caida { get { return Desconectada && abiertoId == "sim-aux"; } }

        public float Volumen { get; set; }

        readonly object c = new object();
        // Reloj de la simulación; las pruebas pueden sustituirlo.
        public Func<DateTime> Reloj = () => DateTime.UtcNow;

        string abierto = "";
        string abiertoId = "";
        DateTime avisoFin;
        EstadoAviso estado;
        bool musica;
        public readonly List<string> Diario = new List<string>();

        public SalidaSimulada()
        {
            Volumen = 1f;
        }

        public List<Dispositivo> Dispositivos()
        {
            // The auxiliary entry takes its state from Desconectada and is the default; the HDMI
            // entry is always connected.
            return new List<Dispositivo>
            {
                new Dispositivo { Id = "sim-aux", Nombre = "Altavoces (Salida AUX al amplificador) — simulada", Estado = Desconectada ? "Desconectado" : "Conectado", PorDefecto = true },
                new Dispositivo { Id = "sim-hdmi", Nombre = "Monitor HDMI — simulada", Estado = "Conectado" },
            };
        }

        public Dispositivo Resolver(Ajustes a, out string error, out bool alternativa)
        {
            error = null;
            alternativa = false;
            var lista = Dispositivos();
            // With no saved id, the auxiliary output is chosen.
            string id = string.IsNullOrEmpty(a.DispositivoId) ? "sim-aux" : a.DispositivoId;
            var d = lista.Find(x => x.Id == id);
            if (d != null && d.Estado == "Conectado") return d;

            if (a.CambioAutomaticoSalida)
            {
                // Cualquiera que esté conectada.
                alternativa = true;
                // The HDMI entry is always connected, so First always finds a match here.
                return lista.First(x => x.Estado == "Conectado");
            }
            // d is null when the id is unknown, so the message falls back to the raw id.
            error = "La salida de audio «" + (d == null ? id : d.Nombre) + "» está desconectada. Revisa el cable o el amplificador, o elige otra salida en Ajustes.";
            return null;
        }

        void Anotar(string m)
        {
            // Each entry starts with the clock time to the millisecond. It locks the list itself
            // rather than c, so readers of Diario can take the same lock.
            lock (Diario) Diario.Add(Reloj().ToString("HH:mm:ss.fff") + " " + m);
        }

        public void IniciarMusica(string archivo, Dispositivo d)
        {
            // Music and alert share one opened device, so the last start decides whether Caida
            // applies.
            lock (c) { musica = true; abierto = d.Nombre; abiertoId = d.Id; }
            Anotar("MUSICA ON " + Path.GetFileName(archivo));
        }

        public void DetenerMusica() { lock (c) { musica = false; } Anotar("MUSICA OFF"); }
        public bool MusicaSonando { get { lock (c) { return musica && !Caida; } } }
        public string ErrorMusica { get { lock (c) { return (musica && Caida) ? "La salida de audio se ha desconectado mientras sonaba." : null; } } }

        /// <summary>El aviso se da por terminado cuando pasa lo que durarían todas sus repeticiones.</summary>
        public void IniciarAviso(string archivo, int reps, int intervaloSeg, Dispositivo d)
        {
            // Falls back to one second when the file's duration cannot be read.
            long dur = 1000;
            try { dur = AnalizadorMp3.DuracionMs(archivo); } catch { }
            lock (c)
            {
                estado = EstadoAviso.Sonando; abierto = d.Nombre; abiertoId = d.Id;
                // Example: a 3000 ms file with 3 reps and a 5 s interval ends 3000×3 + 5000×2 =
                // 19000 ms after the start; with 1 rep no interval is added.
                avisoFin = Reloj().AddMilliseconds(dur * reps + intervaloSeg * 1000L * (reps - 1));
            }
            Anotar("AVISO ON " + Path.GetFileName(archivo) + " x" + reps);
        }

        public void DetenerAviso() { lock (c) { estado = EstadoAviso.Ninguno; } Anotar("AVISO OFF"); }

        public EstadoAviso Aviso
        {
            get
            {
                lock (c)
                {
                    // Cae primero la salida, si no, a la siguiente consulta aparecía como terminado
                    // un aviso que no sonó.
                    if (estado == EstadoAviso.Sonando && Caida) estado = EstadoAviso.Fallido;
                    // Checked after the disconnection test, so an alert cut off by a disconnection
                    // reports Fallido rather than Terminado.
                    if (estado == EstadoAviso.Sonando && Reloj() >= avisoFin) estado = EstadoAviso.Terminado;
                    return estado;
                }
            }
        }

        /// <summary>
        /// Reads estado without the lock and without the getter's update, so it shows the message
        /// only after Aviso has turned the alert into Fallido.
        /// </summary>
        public string ErrorAviso { get { return estado != EstadoAviso.Fallido ? null : "La salida de audio se ha desconectado mientras sonaba."; } }
        public string DispositivoAbierto { get { lock (c) return abierto; } }
        /// <summary>
        /// Nothing is held for later release, so maintenance and disposal do nothing.
        /// </summary>
        public void Mantenimiento() { }
        public void Dispose() { }
    }
}
