/*
 * Describes one audio output device as listed, with its state and whether it is the default.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace GestorAvisos.Motor.Sonido
{
    public class Dispositivo
    {
        public string Id { get; set; }
        public string Nombre { get; set; }
        public string Estado { get; set; }
        public bool PorDefecto { get; set; }
    }
}
