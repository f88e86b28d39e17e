using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GestorAvisos
{
    /// Una emisión prevista del día.
    public class Ocurrencia
    {
        /// Clave que identifica esta emisión entre recálculos.
        public string Clave { get; set; }
        public string EventoId { get; set; }
        /// "aviso" | "pausa"
        public string Tipo { get; set; }
        public string Nombre { get; set; }
        public string AudioId { get; set; }
        /// "normal" | "excepcion" | "simulacro"
        public string Origen { get; set; }
        /// "HH:mm" copiado del evento (rótulo).
        public string Hora { get; set; }
        /// "HH:mm" o vacío copiado del evento.
        public string HoraFin { get; set; }
        public DateTime InicioLocal { get; set; }   // hora local de la zona de trabajo
        public DateTime FinLocal { get; set; }
        public DateTime InicioUtc { get; set; }
        public DateTime FinUtc { get; set; }
        public int Repeticiones { get; set; }
        public int IntervaloSeg { get; set; }
        public int Orden { get; set; }
        public int Turno { get; set; }
        public int Coinciden { get; set; }
        public string VigenteDesdeUtc { get; set; }
        /// Nota visible (cambio de hora, etc.).
        public string Nota { get; set; }
    }

    /// Plan de UN día, ya calculado.
    public class PlanDia
    {
        /// Día del calendario que representa.
        public DateTime Fecha { get; set; }
        /// "normal" | "excepcion" | "simulacro" | "mantenimiento" | "error"
        public string Modo { get; set; }
        /// Texto visible si no hay plan (mantenimiento, error, etc.).
        public string Mensaje { get; set; }
        /// Nombre de la pauta excepcional que cubre este día, o vacío.
        public string ExcepcionNombre { get; set; }
        public List<Ocurrencia> Ocurrencias { get; set; }
        public long Revision { get; set; }

        public PlanDia()
        {
            Ocurrencias = new List<Ocurrencia>();
            Modo = "normal";
            Mensaje = "";
            ExcepcionNombre = "";
        }
    }

    /// Registro auditable de una emisión.
    public class Ejecucion
    {
        public string Id { get; set; }
        /// Clave de la Ocurrencia.
        public string Clave { get; set; }
        public string EventoId { get; set; }
        public string Nombre { get; set; }
        public string Tipo { get; set; }
        public string PrevistaUtc { get; set; }
        public string RealUtc { get; set; }
        public string FinUtc { get; set; }
        public string Audio { get; set; }
        public string Dispositivo { get; set; }
        public string Resultado { get; set; }
        public string Motivo { get; set; }
        public bool EsPrueba { get; set; }
        public bool EsManual { get; set; }
        public int Repeticiones { get; set; }

        public Ejecucion()
        {
            Motivo = "";
            Dispositivo = "";
            this.Audio = "";
            RealUtc = "";
            FinUtc = "";
        }
    }

    /// Observación del diagnóstico.
    public class Observacion
    {
        public string Nivel { get; set; }
        public string Texto { get; set; }
        public Observacion() { }
        public Observacion(string nivel, string texto) { Nivel = nivel; Texto = texto; }
    }
}
