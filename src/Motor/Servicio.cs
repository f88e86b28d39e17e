/*
 * Runs the engine as the Windows service GestorAvisosMotor. OnStart builds a Nucleo and starts it
 * on a separate thread, OnStop and OnShutdown stop it with a reason for the log, and resume
 * notices are passed on to it.
 */
using System;
using System.ServiceProcess;
using System.Threading;

namespace GestorAvisos.Motor
{
    public class Servicio : ServiceBase
    {
        private Nucleo nucleo;

        public Servicio()
        {
            ServiceName = "GestorAvisosMotor";
            CanHandlePowerEvent = true;
            CanShutdown = true;
            CanStop = true;
            // With AutoLog off, ServiceBase writes no start and stop entries of its own; power and
            // shutdown notices are accepted.
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            // el arranque entero en hilo aparte, para no retener a Windows en OnStart
            nucleo = new Nucleo();
            // OnStart returns at once while Iniciar, which can wait about 28 s for the port, runs
            // on this background thread.
            new Thread(() =>
            {
                try
                {
                    if (!nucleo.Iniciar(Program.Puerto()))
                    {
                        // si no se ha podido arrancar, se sale para que Windows lo reintente
                        Registro.Error("El motor no ha podido arrancar; Windows lo reintentará.", null);
                        // Ending the whole process with exit code 1 stops the service as failed
                        // instead of leaving it running with no engine.
                        Environment.Exit(1);
                    }
                }
                catch (Exception e)
                {
                    Registro.Error("Fallo grave al arrancar el motor; Windows lo reintentará", e);
                    Registro.VisorEventos("Gestor de Avisos " + AppInfo.Version + ": el motor no ha podido arrancar.\r\n" + e, true);
                    Environment.Exit(1);
                }
            }) { IsBackground = true, Name = "Arranque" }.Start();
        }

        protected override void OnStop()
        {
            // nucleo is null only if OnStart never ran.
            if (nucleo != null) nucleo.Parar("Servicio detenido (actualización, desinstalación o parada manual).");
        }

        protected override void OnShutdown()
        {
            if (nucleo != null) nucleo.Parar("El equipo se está apagando o reiniciando.");
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus s)
        {
            if (s == PowerBroadcastStatus.Suspend) Registro.Info("El equipo entra en suspensión.");
            // Both kinds of resume trigger an immediate executor pass; returning true accepts the
            // event.
            if (s == PowerBroadcastStatus.ResumeAutomatic || s == PowerBroadcastStatus.ResumeSuspend)
                if (nucleo != null) nucleo.Reanudado();
            return true;
        }
    }
}
