/*
 * Plays music and alerts through a shared-mode WASAPI device. Sources go into a Conmutador, which
 * FloatABytes turns into bytes for WasapiOut. Callers resolve a Dispositivo and then start music
 * or an alert; each start reopens the device only when it is not already playing on it, and
 * replaces any earlier source. Stopping during playback asks the mixer to fade and queues the
 * source for later disposal, and Mantenimiento, called periodically, disposes due sources and
 * closes the idle output. Alert state is polled through Aviso, which reads the mixer's flags. When
 * both locks are needed, c is taken before the mixer's Cerrojo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace GestorAvisos.Motor.Sonido
{
    /// <summary>
    /// Salida de audio por WASAPI en modo compartido. Mezcla música y avisos con
    /// <see cref="Conmutador"/>, explica por qué no se puede usar la salida elegida, cierra la
    /// salida tras unos segundos sin uso y vigila los equipos conectados y desconectados
    /// (IMMNotificationClient).
    /// </summary>
    public class SalidaWasapi : ISalidaAudio, IMMNotificationClient
    {
        /// <summary>
        /// Raised with the logged text when the system reports that a device was added or removed
        /// or changed state; exceptions thrown by handlers are swallowed.
        /// </summary>
        public event Action<string> CambioDispositivos;
        MMDeviceEnumerator enumerador;

        readonly object c = new object();
        WasapiOut salida;
        Conmutador mezcla;
        Mp3Fuente musica;
        FuenteAviso aviso;
        EstadoAviso estadoAviso;
        string errorAviso, errorMusica;
        string abiertoId = "", abiertoNombre = "";
        /// <summary>
        /// MinValue means the idle timer is not running.
        /// </summary>
        DateTime inactivoDesde = DateTime.MinValue;
        float volumen = 1f;
        /// <summary>
        /// Sources waiting to be disposed, each paired with the UTC time after which its fade has
        /// ended.
        /// </summary>
        readonly List<KeyValuePair<DateTime, IDisposable>> cerrarLuego = new List<KeyValuePair<DateTime, IDisposable>>();

        public SalidaWasapi()
        {
            enumerador = new MMDeviceEnumerator();
            // If registration fails, only device-change notices are lost; playback still works.
            try { enumerador.RegisterEndpointNotificationCallback(this); }
            catch (Exception ex) { Registro.Aviso("No se pudo vigilar el cambio de dispositivos: " + ex.Message); }
        }

        /// <summary>
        /// Resolver and the sort both compare against "Conectado", so this label must match them
        /// exactly.
        /// </summary>
        static string TextoEstado(DeviceState s)
        {
            switch (s)
            {
                case DeviceState.Active: return "Conectado";
                case DeviceState.Unplugged: return "Desconectado";
                case DeviceState.Disabled: return "Desactivado";
                default: return "No presente";
            }
        }

        public List<Dispositivo> Dispositivos()
        {
            var salida = new List<Dispositivo>();
            string porDefecto = "";
            try
            {
                // If there is no default device the call throws, and the catch leaves porDefecto
                // empty so that no entry is marked as default.
                using (var d = enumerador.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) porDefecto = d.ID;
            }
            catch { }
            foreach (var d in enumerador.EnumerateAudioEndPoints(DataFlow.Render,
                DeviceState.Active | DeviceState.Disabled | DeviceState.Unplugged))
            {
                // A device whose properties cannot be read is skipped, but it is still disposed in
                // finally.
                try
                {
                    salida.Add(new Dispositivo
                    {
                        Id = d.ID,
                        Nombre = d.FriendlyName,
                        Estado = TextoEstado(d.State),
                        PorDefecto = d.ID == porDefecto,
                    });
                }
                catch { }
                finally { d.Dispose(); }
            }
            // Connected devices first, then alphabetical by name, so the first connected entry is
            // also the first by name.
            return salida.OrderByDescending(x => x.Estado == "Conectado").ThenBy(x => x.Nombre).ToList();
        }

        public Dispositivo Resolver(Ajustes a, out string error, out bool alternativa)
        {
            error = null;
            alternativa = false;
            var lista = Dispositivos();
            // A saved id takes precedence; without one, the connected default is used, or else the
            // first connected device.
            if (!string.IsNullOrEmpty(a.DispositivoId))
            {
                var elegido = lista.FirstOrDefault(x => x.Id == a.DispositivoId);
                if (elegido != null && elegido.Estado == "Conectado") return elegido;

                string nombre = string.IsNullOrEmpty(a.DispositivoNombre) ? "elegida" : "«" + a.DispositivoNombre + "»";
                // Built from the lowercased state label, so an unplugged device reads "está
                // desconectado".
                string motivo = elegido == null ? "no aparece en el equipo" : "está " + elegido.Estado.ToLowerInvariant();
                if (!a.CambioAutomaticoSalida)
                {
                    error = "La salida de audio " + nombre + " " + motivo + ". Revisa el cable o el amplificador, o elige otra salida en Ajustes.";
                    return null;
                }
                // The fallback prefers the connected system default, then the first connected
                // device in sort order.
                var alt = lista.FirstOrDefault(x => x.PorDefecto && x.Estado == "Conectado")
                       ?? lista.FirstOrDefault(x => x.Estado == "Conectado");
                if (alt == null) { error = "La salida " + nombre + " " + motivo + " y no hay ninguna otra salida de audio conectada."; return null; }
                alternativa = true;
                Registro.Aviso("Salida " + nombre + " " + motivo + ": se usa la alternativa «" + alt.Nombre + "» (cambio automático activado).");
                return alt;
            }
            var defecto = lista.FirstOrDefault(x => x.PorDefecto && x.Estado == "Conectado")
                       ?? lista.FirstOrDefault(x => x.Estado == "Conectado");
            if (defecto == null) error = "No hay ninguna salida de audio conectada en este equipo.";
            return defecto;
        }

        void AbrirSi(Dispositivo d)
        {
            // Reuses the open output only if it is on the same device and still playing. Any other
            // case rebuilds it: Cerrar disposes every queued source, and the new mixer starts with
            // no music or alert.
            if (salida != null && abiertoId == d.Id && salida.PlaybackState == PlaybackState.Playing) return;
            Cerrar();
            var dev = enumerador.GetDevice(d.Id);
            // The mixer runs at the device's shared mix format, and sources are adapted to that
            // rate and channel count.
            var mix = dev.AudioClient.MixFormat;
            mezcla = new Conmutador(mix.SampleRate, mix.Channels) { Volumen = volumen };
            // Event-driven shared mode with a latency of 200 ms.
            salida = new WasapiOut(dev, AudioClientShareMode.Shared, true, 200);
            salida.PlaybackStopped += (s2, e2) =>
            {
                // A normal stop, such as the one in Cerrar, carries no exception and is ignored.
                if (e2.Exception == null) return;
                lock (c)
                {
                    // Sea música o aviso, lo que suena depende de esta salida: si se cae, lo que
                    // estuviera sonando se da por perdido.
                    string txt = "La salida de audio dejó de funcionar mientras sonaba (" + e2.Exception.Message + "). ¿Se ha desconectado?";
                    // Only an alert that is still sounding becomes Fallido. Music keeps its field
                    // but now has an error, which makes MusicaSonando false.
                    if (aviso != null && estadoAviso == EstadoAviso.Sonando) { estadoAviso = EstadoAviso.Fallido; errorAviso = txt; }
                    if (musica != null) errorMusica = txt;
                    Registro.Error("Fallo de la salida de audio", e2.Exception);
                }
            };
            // Conmutador.Read always returns the full count, filling with silence, so the output
            // keeps running until it is closed.
            salida.Init(new FloatABytes(mezcla));
            salida.Play();
            // Set only after playback has started, so if opening throws, the ids stay empty from
            // Cerrar.
            abiertoId = d.Id; abiertoNombre = d.Nombre;
            Registro.Info("Salida de audio abierta: " + d.Nombre + " (" + mix.SampleRate + " Hz, " + mix.Channels + " canales).");
        }

        void Cerrar()
        {
            // Closing disposes every queued source at once, without waiting for its time.
            foreach (var p in cerrarLuego) { try { p.Value.Dispose(); } catch { } }
            cerrarLuego.Clear();
            if (salida != null)
            {
                try { salida.Stop(); } catch { }
                try { salida.Dispose(); } catch { }
                salida = null;
                Registro.Info("Salida de audio cerrada.");
            }
            abiertoId = ""; abiertoNombre = "";
        }

        public void IniciarMusica(string archivo, Dispositivo d)
        {
            lock (c)
            {
                errorMusica = null;
                AbrirSi(d);
                var m = new Mp3Fuente(archivo, true);
                Registro.Info("  Decodificador: " + m.Decodificador + " (" + m.WaveFormat.SampleRate + " Hz, " + m.WaveFormat.Channels + " canales)");
                // The mixer gets the adapted source, while musica keeps the decoder so that it can
                // be disposed later.
                var mUsar = Formato.Adaptar(m, mezcla.WaveFormat.SampleRate, mezcla.WaveFormat.Channels);
                // Swapping under the mixer lock keeps the audio thread from reading the old source
                // while it is disposed.
                lock (mezcla.Cerrojo)
                {
                    // La música anterior se libera, siga sonando o no: la nueva la sustituye.
                    if (musica != null) musica.Dispose();
                    musica = m;
                    // PonerMusica resets the gain to zero, so the new music fades in over one
                    // second, or stays silent while an alert is sounding.
                    mezcla.PonerMusica(mUsar);
                }
            }
        }

        public void DetenerMusica()
        {
            lock (c)
            {
                var m = musica; musica = null;
                errorMusica = null;
                // A fade only makes sense while the output is running; otherwise the source is
                // removed from the mixer and disposed straight away.
                if (mezcla != null && salida != null && salida.PlaybackState == PlaybackState.Playing)
                {
                    // En vez de cortarla de golpe, se baja el volumen antes de quitarla.
                    lock (mezcla.Cerrojo) { if (mezcla.Musica != null) mezcla.MusicaParando = true; }
                    // The three-second delay covers the mixer's two-second music fade-out;
                    // Mantenimiento disposes the source after that time has passed.
                    if (m != null) cerrarLuego.Add(new KeyValuePair<DateTime, IDisposable>(DateTime.UtcNow.AddSeconds(3), m));
                }
                else
                {
                    if (mezcla != null) lock (mezcla.Cerrojo) mezcla.Musica = null;
                    if (m != null) m.Dispose();
                }
            }
        }

        /// <summary>
        /// Goes through the ErrorMusica property, so a decoding failure inside the mixer also stops
        /// counting as playing.
        /// </summary>
        public bool MusicaSonando { get { lock (c) return musica != null && ErrorMusica == null; } }
        /// <summary>
        /// An output failure text takes precedence; the mixer's read error shows only while music
        /// is set.
        /// </summary>
        public string ErrorMusica { get { lock (c) return errorMusica ?? (musica != null && mezcla != null ? mezcla.ErrorMusica : null); } }

        public void IniciarAviso(string archivo, int reps, int intervaloSeg, Dispositivo d)
        {
            lock (c)
            {
                errorAviso = null;
                AbrirSi(d);
                // Built at the mixer's format; PonerAviso restarts the alert at full gain and
                // clears the mixer's finished flag and error.
                var f = new FuenteAviso(archivo, reps, intervaloSeg, mezcla.WaveFormat.SampleRate, mezcla.WaveFormat.Channels);
                lock (mezcla.Cerrojo)
                {
                    if (aviso != null) aviso.Dispose();
                    aviso = f;
                    mezcla.PonerAviso(f);
                }
                // Set outside the mixer lock but still under c, which every reader of estadoAviso
                // holds.
                estadoAviso = EstadoAviso.Sonando;
            }
        }

        public void DetenerAviso()
        {
            lock (c)
            {
                var f = aviso; aviso = null; estadoAviso = EstadoAviso.Ninguno;
                if (mezcla != null && salida != null && salida.PlaybackState == PlaybackState.Playing)
                {
                    // The mixer lowers the alert's gain to zero over one second and then drops it.
                    lock (mezcla.Cerrojo) { if (mezcla.Aviso != null && !mezcla.AvisoParando) mezcla.AvisoParando = true; }
                    // The two-second delay covers the one-second alert fade.
                    if (f != null) cerrarLuego.Add(new KeyValuePair<DateTime, IDisposable>(DateTime.UtcNow.AddSeconds(2), f));
                }
                else
                {
                    if (mezcla != null) lock (mezcla.Cerrojo) mezcla.Aviso = null;
                    if (f != null) f.Dispose();
                }
            }
        }

        public EstadoAviso Aviso
        {
            get
            {
                lock (c)
                {
                    // The mixer sets AvisoAcabado when the source runs short or its fade reaches
                    // zero. A read error recorded by the mixer turns the result into Fallido with
                    // that message, and the finished source is disposed here.
                    if (estadoAviso == EstadoAviso.Sonando && mezcla != null && mezcla.AvisoAcabado)
                    { estadoAviso = mezcla.ErrorAviso == null ? EstadoAviso.Terminado : EstadoAviso.Fallido; errorAviso = mezcla.ErrorAviso; if (aviso != null) { aviso.Dispose(); aviso = null; } }
                    if (estadoAviso == EstadoAviso.Sonando)
                    {
                        // Si la salida se ha parado mientras hay aviso, se da por perdido en vez de
                        // seguir «sonando» para siempre contra una salida que ya no está.
                        if (salida == null || salida.PlaybackState != PlaybackState.Playing)
                        { estadoAviso = EstadoAviso.Fallido; errorAviso = errorAviso ?? "La salida de audio se ha parado."; }
                    }
                    return estadoAviso;
                }
            }
        }

        public string ErrorAviso { get { lock (c) return errorAviso; } }

        public float Volumen
        {
            get { return volumen; }
            set
            {
                // Clamped to the range 0–1, so 1.5 becomes 1 and -0.2 becomes 0. The stored value
                // also sets the volume of any mixer created later in AbrirSi.
                volumen = Math.Max(0f, Math.Min(1f, value));
                lock (c) { if (mezcla != null) mezcla.Volumen = volumen; }
            }
        }
        public string DispositivoAbierto { get { lock (c) return abiertoNombre; } }

        public void Mantenimiento()
        {
            lock (c)
            {
                // Walks backwards so that RemoveAt does not skip entries.
                for (int i = cerrarLuego.Count - 1; i >= 0; i--)
                    if (DateTime.UtcNow >= cerrarLuego[i].Key) { try { cerrarLuego[i].Value.Dispose(); } catch { } cerrarLuego.RemoveAt(i); }
                // Sin nada sonando ni pendiente de cerrar, la salida se cierra pasados unos segundos.
                if (musica != null || estadoAviso == EstadoAviso.Sonando || cerrarLuego.Count > 0) { inactivoDesde = DateTime.MinValue; return; }
                if (salida == null) return;
                // The first idle call only starts the timer; a later idle call more than 4 seconds
                // after it closes the output.
                if (inactivoDesde == DateTime.MinValue) { inactivoDesde = DateTime.UtcNow; return; }
                if ((DateTime.UtcNow - inactivoDesde).TotalSeconds > 4) { Cerrar(); inactivoDesde = DateTime.MinValue; }
            }
        }

        public void Dispose()
        {
            // Closes the output, which disposes queued sources, then disposes the current music
            // and alert before releasing the enumerator.
            lock (c) { Cerrar(); if (musica != null) musica.Dispose(); if (aviso != null) aviso.Dispose(); }
            try { enumerador.UnregisterEndpointNotificationCallback(this); } catch { }
            try { enumerador.Dispose(); } catch { }
        }

        // Avisos de salidas de audio que se conectan, se desconectan o cambian de estado.
        void Avisar(string m) { Registro.Info(m); var h = CambioDispositivos; if (h != null) { try { h(m); } catch { } } }
        /// <summary>
        /// The message gives only the new state, not which device changed.
        /// </summary>
        public void OnDeviceStateChanged(string deviceId, DeviceState newState) { Avisar("Cambio en una salida de audio: ahora está " + TextoEstado(newState).ToLowerInvariant() + "."); }
        public void OnDeviceAdded(string pwstrDeviceId) { Avisar("Se ha añadido una salida de audio."); }
        public void OnDeviceRemoved(string deviceId) { Avisar("Se ha quitado una salida de audio."); }
        /// <summary>
        /// Default-device changes are not reported; Dispositivos reads the default again on every
        /// call.
        /// </summary>
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) { }
        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
    }
}
