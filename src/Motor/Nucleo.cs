/*
 * Starts, runs and stops the whole engine in the same way for the Windows service and for the
 * console. Iniciar must be called first. It takes a machine-wide mutex and loads the store and
 * history. It then builds the audio output, executor and web API in that order, because each later
 * one is handed the earlier ones, and starts two background threads. The executor thread calls
 * Ejecutor.Paso about every 250 ms and applies the keep-awake setting, while the licence thread
 * rechecks the licence on its own schedule. Reanudado wakes the executor thread early, and Parar
 * sets the shared stop flag and releases what Iniciar acquired.
 */
using System;
using System.IO;
using System.Threading;
using GestorAvisos.Motor.Sonido;

namespace GestorAvisos.Motor
{
    /// <summary>
    /// el motor entero: el almacén, el historial, el ejecutor, el audio y la API.
    /// Lo mismo sirve para el servicio de Windows que para ejecutarlo en una consola.
    /// </summary>
    public class Nucleo
    {
        public Almacen Almacen;
        public Historial Historial;
        public Ejecutor Ejecutor;
        public Api Api;
        public ISalidaAudio Audio;

        /// <summary>
        /// Set by Reanudado so the executor loop ends its 250 ms wait at once; the loop resets it
        /// after every wait.
        /// </summary>
        private readonly ManualResetEvent despertar = new ManualResetEvent(false);
        private Thread hilo;
        private Thread hiloLic;
        /// <summary>
        /// Shared stop flag read by both background loops; volatile so each loop sees the write
        /// from Parar on its next pass.
        /// </summary>
        private volatile bool parar;
        /// <summary>
        /// Held from Iniciar until Parar, so a second engine finds the name taken and quits.
        /// </summary>
        private Mutex unico;

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        public static string CarpetaPrograma { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        public bool Iniciar(int puerto)
        {
            // un único motor por equipo
            bool nuevo;
            // On Windows the Global\ name is shared by all sessions, so a service and a console
            // run see each other; elsewhere the name includes the user. The mutex is created
            // owned, and nuevo is false when the name already existed.
            unico = new Mutex(true, EsWindows ? @"Global\GestorAvisos.Motor" : "GestorAvisos.Motor." + Environment.UserName, out nuevo);
            if (!nuevo)
            {
                Registro.Error("Ya hay otro motor del Gestor de Avisos funcionando en este equipo. Este se cierra.", null);
                return false;
            }

            Registro.Info("==== Arranca el motor " + AppInfo.Version + " en " + Environment.MachineName + " (" + (Environment.UserInteractive ? "consola" : "servicio") + ", usuario " + Environment.UserName + ") ====");
            Registro.Limpiar(60);

            // sonido de prueba: copia siempre la última versión empaquetada
            string demo = Path.Combine(CarpetaPrograma, "demo");
            string prueba = Path.Combine(Rutas.Config, "prueba-sonido.mp3");
            // The packaged test sound overwrites the copy in the config folder on every start; if
            // copying fails, the previous file (or none) stays and startup goes on.
            try { if (File.Exists(Path.Combine(demo, "prueba-sonido.mp3"))) File.Copy(Path.Combine(demo, "prueba-sonido.mp3"), prueba, true); }
            catch { }

            Almacen = new Almacen();
            Almacen.Cargar();
            Historial = new Historial();
            Historial.Cargar();
            // Runs only after Cargar, since it works on the loaded store.
            Biblioteca.Revisar(Almacen);

            Audio = CrearSalida();
            // The licence is passed as delegates, so the executor reads the current permission and
            // message each time it asks, not the state at start-up.
            Ejecutor = new Ejecutor(Almacen, Historial, Audio,
                () => Licencia.Permitido, () => Licencia.Actual.Mensaje);
            Api = new Api(Almacen, Historial, Ejecutor, Audio, () => DateTime.UtcNow, demo);

            // con el motor recién arrancado el puerto puede estar aún ocupado
            // por la instancia anterior: se espera a que se libere
            int reintentos = 0;
            // Only listener or socket errors are retried: 15 attempts 2 s apart, about 28 s in
            // all, then Iniciar returns false; any other exception leaves Iniciar uncaught.
            while (true)
            {
                try { Api.Iniciar(puerto); break; }
                catch (Exception e) when (e is System.Net.HttpListenerException || e is System.Net.Sockets.SocketException)
                {
                    if (++reintentos >= 15)
                    {
                        Registro.Error("No se puede abrir el puerto " + puerto + " (¿hay otro motor funcionando?). Este se cierra sin tocar nada.", e);
                        return false;
                    }
                    Registro.Aviso("El puerto " + puerto + " aún está ocupado (intento " + reintentos + "): se reintenta en 2 s.");
                    Thread.Sleep(2000);
                }
            }

            // The executor starts only once the API is listening, and the loop threads only after
            // that, so the first Paso finds everything built.
            Ejecutor.Arrancar(DateTime.UtcNow);
            Licencia.CargarLocal();

            // Background threads do not keep the process alive; the executor thread gets
            // above-normal priority.
            hilo = new Thread(Bucle) { IsBackground = true, Name = "Ejecutor", Priority = ThreadPriority.AboveNormal };
            hilo.SetApartmentState(ApartmentState.MTA);
            hilo.Start();
            hiloLic = new Thread(BucleLicencia) { IsBackground = true, Name = "Licencia" };
            hiloLic.Start();
            return true;
        }

        public static bool EsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>
        /// la salida de audio real, o simulada si no hay Windows o si se pide (pruebas sin tarjeta)
        /// </summary>
        internal static ISalidaAudio CrearSalida()
        {
            // GESTORAVISOS_AUDIO=simulado forces the silent output even on Windows; a failure
            // building the WASAPI output also falls back to it.
            if (EsWindows && Environment.GetEnvironmentVariable("GESTORAVISOS_AUDIO") != "simulado")
            {
                try { return new SalidaWasapi(); }
                catch (Exception e) { Registro.Error("No se pudo iniciar el audio de Windows; se usa salida simulada", e); }
            }
            Registro.Aviso("Salida de audio SIMULADA (no suena nada). Solo para pruebas.");
            return new SalidaSimulada();
        }

        private void Bucle()
        {
            // Tracks whether this loop has asked Windows to stay awake, so the request is
            // withdrawn once when the setting is turned off instead of on every pass.
            bool normaActiva = false;
            while (!parar)
            {
                try
                {
                    Ejecutor.Paso(DateTime.UtcNow);
                    // si así está configurado, el equipo no se suspende solo
                    bool mantener = Almacen.Instantanea().Ajustes.ImpedirSuspension;
                    // ES_CONTINUOUS with ES_SYSTEM_REQUIRED keeps the request in force until
                    // changed, and ES_CONTINUOUS alone clears it; the setting is reread each pass,
                    // so a change applies within about 250 ms.
                    if (EsWindows && mantener) { SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED); normaActiva = true; }
                    else if (EsWindows && normaActiva) { SetThreadExecutionState(ES_CONTINUOUS); normaActiva = false; }
                }
                catch (Exception e)
                {
                    Registro.Error("Fallo en el paso del motor", e);
                    // After a failure the loop waits an extra second, so a repeating error is not
                    // logged four times a second.
                    Thread.Sleep(1000);
                }
                // Returns after 250 ms or as soon as Reanudado sets the event; Reset makes the
                // next wait block again.
                despertar.WaitOne(250);
                despertar.Reset();
            }
        }

        private void BucleLicencia()
        {
            try { Licencia.Comprobar(); } catch (Exception e) { Registro.Error("Fallo al comprobar la licencia", e); }
            // Next due check: after CadaCuanto while the licence allows running, otherwise in 10
            // minutes, so a refused licence is retried every 10 minutes until it is allowed.
            DateTime previa = DateTime.UtcNow + (Licencia.Permitido ? Licencia.CadaCuanto : TimeSpan.FromMinutes(10));
            while (!parar)
            {
                Thread.Sleep(5000);
                TimeSpan intervalo = Licencia.Permitido ? Licencia.CadaCuanto : TimeSpan.FromMinutes(10);
                // Looked at every 5 s: a check runs at the scheduled time, or sooner when the last
                // recorded check is already older than the current interval.
                if (DateTime.UtcNow >= previa || DateTime.UtcNow - Licencia.Actual.ComprobadoUtc > intervalo)
                {
                    try { Licencia.Comprobar(); } catch (Exception e) { Registro.Error("Fallo al comprobar la licencia", e); }
                    previa = DateTime.UtcNow + (Licencia.Permitido ? Licencia.CadaCuanto : TimeSpan.FromMinutes(10));
                }
            }
        }

        /// <summary>tras despertar de una suspensión: que el reloj y los avisos se pongan al día</summary>
        public void Reanudado()
        {
            Registro.Info("El equipo vuelve de la suspensión: se revisan los avisos pendientes.");
            // Only cuts short the executor loop's wait; the next Ejecutor.Paso then runs with the
            // current time.
            despertar.Set();
        }

        public void Parar(string motivo)
        {
            // Set first so both loops end on their next pass.
            parar = true;
            // Ejecutor is null when Iniciar returned before building it, and then there is nothing
            // else to release.
            if (Ejecutor == null) return;
            // Each step swallows its own error so the later ones still run, in this order:
            // executor, API, audio, power request, then the mutex.
            try { Ejecutor.Parar(DateTime.UtcNow, motivo); } catch { }
            try { Api.Detener(); } catch { }
            try { Audio.Dispose(); } catch { }
            if (EsWindows) { try { SetThreadExecutionState(ES_CONTINUOUS); } catch { } }
            Registro.Info("==== Motor detenido: " + motivo + " ====");
            try { unico.ReleaseMutex(); } catch { }
        }
    }
}
