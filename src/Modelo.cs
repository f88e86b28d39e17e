using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GestorAvisos
{
    /// Bits de días de la semana (codifica 1..7): L=01, M=02, X=04, J=08, V=16, S=32, D=64.
    public static class Dias
    {
        public const int L = 1, M = 2, X = 4, J = 8, V = 16, S = 32, D = 64;
        public const int LunesAViernes = 31;
        public const int FinDeSemana = 96;
        public const int Todos = 127;

        /// Convierte el DayOfWeek de .NET (Domingo=0) al bit de este módulo.
        public static int Bit(DayOfWeek d) { return d == DayOfWeek.Sunday ? D : 1 << ((int)d - 1); }

        public static bool Incluye(int dias, DayOfWeek d) { return (dias & Bit(d)) != 0; }
    }

    /// Audio importado (se guarda copia propia en audios/).
    public class Audio
    {
        public string Id { get; set; }
        public string Nombre { get; set; }
        public string Archivo { get; set; }   // ruta relativa dentro del directorio de trabajo, p. ej. audios\xxxx.mp3
        public long DuracionMs { get; set; }
        public long Bytes { get; set; }
        public string Importado { get; set; }  // ISO 8601 UTC
        public string Estado { get; set; }      // "ok" | "aviso"
        public string Motivo { get; set; }      // por qué avisa

        public Audio() { Estado = "ok"; Motivo = ""; }
    }

    /// Un evento: AVISO (suena) o PAUSA (silencia).
    public class Evento
    {
        public string Id { get; set; }
        /// "aviso" | "pausa"
        public string Tipo { get; set; }
        public string Nombre { get; set; }
        /// Bits L..D (ver Dias).
        public int Dias { get; set; }
        /// Hora de inicio en hora local, "HH:mm" (24 h).
        public string Hora { get; set; }
        /// Hora de fin, "HH:mm". Opcional.
        public string HoraFin { get; set; }
        /// Para Tipo=aviso: id del audio.
        public string AudioId { get; set; }
        /// Repeticiones del audio. Solo aviso.
        public int Repeticiones { get; set; }
        /// Segundos entre el fin de una repetición y el inicio de la siguiente. Solo aviso.
        public int IntervaloSeg { get; set; }
        public bool Activo { get; set; }
        /// Orden dentro de igual instante.
        public int Orden { get; set; }
        /// Vigencia del evento (ISO UTC): no tiene efecto antes de esa fecha.
        public string VigenteDesdeUtc { get; set; }

        public Evento()
        {
            Tipo = "aviso";
            Repeticiones = 1;
            Activo = true;
            Nombre = "";
            HoraFin = "";
        }

        /// Copia superficial del evento.
        public Evento Clonar()
        {
            return (Evento)this.MemberwiseClone();
        }
    }

    /// Excepción o temporada: dice CUÁNDO rige cada pauta y QUÉ suena ese día.
    /// Si Desde..Hasta no cubre el día, la ventana no existe y rige la base.
    /// Naturaleza: "excepción" (suceso puntual) o "temporada" (pauta estable).
    public class Excepcion
    {
        public string Id { get; set; }
        public string Nombre { get; set; }
        /// "excepcion" | "temporada"
        public string Tipo { get; set; }
        /// "yyyy-MM-dd" (inclusive).
        public string Desde { get; set; }
        /// "yyyy-MM-dd" (inclusive).
        public string Hasta { get; set; }
        /// LA PAUTA completa del período: lo que se oye cada día de la ventana.
        public List<Evento> Eventos { get; set; }
        public string Creado { get; set; }

        public Excepcion()
        {
            Eventos = new List<Evento>();
            Nombre = "";
        }
    }

    /// Ajustes generales.
    public class Ajustes
    {
        /// Zona horaria IANA, p. ej. "Europe/Madrid".
        public string ZonaHoraria { get; set; }
        /// id de dispositivo de salida (vacío = predeterminado del sistema).
        public string DispositivoId { get; set; }
        public string DispositivoNombre { get; set; }
        public bool CambioAutomaticoSalida { get; set; }
        /// Tolerancia en minutos para sonar si el equipo se durmió en la hora exacta.
        public int ToleranciaMin { get; set; }
        /// Impedir suspensión por inactividad mientras corre.
        public bool ImpedirSuspension { get; set; }
        /// Volumen del dispositivo 0..100.
        public int Volumen { get; set; }
        public string NombreCentro { get; set; }

        public Ajustes()
        {
            ZonaHoraria = "Europe/Madrid";
            DispositivoId = "";
            DispositivoNombre = "";
            ToleranciaMin = 5;
            ImpedirSuspension = true;
            Volumen = 100;
            NombreCentro = "";
        }
    }

    /// Raíz del JSON (schema v1).
    public class Datos
    {
        public int Esquema { get; set; }
        public long Revision { get; set; }
        public List<Audio> Audios { get; set; }
        public List<Evento> Eventos { get; set; }
        public List<Excepcion> Excepciones { get; set; }
        public Ajustes Ajustes { get; set; }

        public Datos()
        {
            Esquema = 1;
            Audios = new List<Audio>();
            Eventos = new List<Evento>();
            Excepciones = new List<Excepcion>();
            Ajustes = new Ajustes();
        }
    }
}
