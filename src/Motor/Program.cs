/*
 * Picks the run mode from the arguments. Two diagnostic tools print their results and exit,
 * console mode runs with --consola or off Windows, and otherwise the program runs as the Windows
 * service. Console and service modes both take the API port from Puerto.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using GestorAvisos.Motor.Sonido;

namespace GestorAvisos.Motor
{
    public static class Program
    {
        public static int Puerto()
        {
            int p;
            // A missing, non-numeric or low value falls back to 47800: GESTORAVISOS_PUERTO=8080
            // gives 8080, and 80 gives 47800.
            if (!int.TryParse(Environment.GetEnvironmentVariable("GESTORAVISOS_PUERTO"), out p) || p <= 1024) return 47800;
            return p;
        }

        public static int Main(string[] args)
        {
            // Registered first so an unhandled exception in any mode reaches the log.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Registro.Error("Error no controlado", e.ExceptionObject as Exception);

            // herramientas de diagnóstico (no tocan la instalación)
            if (Array.IndexOf(args, "--dispositivos") >= 0)
            {
                Registro.Consola = true;
                // Lists the output devices, marking the default one with an asterisk.
                using (var audio = Nucleo.CrearSalida())
                    foreach (var d in audio.Dispositivos())
                        Console.WriteLine((d.PorDefecto ? "* " : "  ") + d.Nombre + "  [" + d.Estado + "]  " + d.Id);
                return 0;
            }

            int s = Array.IndexOf(args, "--grabar-salida");
            // Needs both a seconds value and a path after the flag; int.Parse throws if the
            // seconds are not a whole number.
            if (s >= 0 && args.Length > s + 2)
            {
                int segs = int.Parse(args[s + 1]);
                foreach (string linea in Diagnostico.GrabarSalidas(segs, args[s + 2]))
                    Console.WriteLine(linea);
                return 0;
            }

            if (Array.Exists(args, a => a == "--consola") || !Nucleo.EsWindows)
            {
                Registro.Consola = true;
                try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }
                var nucleo = new Nucleo();
                if (!nucleo.Iniciar(Puerto())) return 1;
                Console.WriteLine("Motor en marcha. Interfaz: http://127.0.0.1:" + Puerto() + "/   (Ctrl+C para salir)");
                var fin = new ManualResetEvent(false);
                // Cancelling the Ctrl+C event keeps the process alive, so the main thread wakes
                // and calls Parar before returning.
                Console.CancelKeyPress += (o, e) => { e.Cancel = true; fin.Set(); };
                fin.WaitOne();
                nucleo.Parar("Cerrado desde la consola.");
                return 0;
            }

            // Blocks until the service controller ends the service.
            ServiceBase.Run(new Servicio());
            return 0;
        }
    }
}
