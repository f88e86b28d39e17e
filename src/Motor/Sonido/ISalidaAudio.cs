/*
 * Declares the audio output contract that the real and simulated outputs implement. It covers
 * listing and resolving devices, starting and stopping music and a repeated alert, polling their
 * state and error texts, volume, and a periodic maintenance call. EstadoAviso reports the alert's
 * progress from none to sounding, then finished or failed.
 */
using System;
using System.Collections.Generic;

namespace GestorAvisos.Motor.Sonido
{
    public enum EstadoAviso { Ninguno, Sonando, Terminado, Fallido }

    public interface ISalidaAudio : IDisposable
    {
        List<Dispositivo> Dispositivos();
        Dispositivo Resolver(Ajustes a, out string error, out bool alternativa);
        void IniciarMusica(string archivo, Dispositivo d);
        void DetenerMusica();
        bool MusicaSonando { get; }
        string ErrorMusica { get; }
        void IniciarAviso(string archivo, int reps, int intervaloSeg, Dispositivo d);
        void DetenerAviso();
        EstadoAviso Aviso { get; }
        string ErrorAviso { get; }
        float Volumen { get; set; }
        string DispositivoAbierto { get; }
        void Mantenimiento();
    }
}
