/*
 * Builds plain Spanish phrases for the interface from day masks, counts, durations, events and
 * dates, formatting dates with the es-ES culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GestorAvisos
{
    /// <summary>
    /// Textos en castellano claro: la aplicación se escribe para quien no sabe de
    /// horarios programados, así que ningún mensaje habla de cron, scripts ni
    /// «DaysOfWeek».
    /// </summary>
    public static class Textos
    {
        private static readonly string[] Nombres = { "lunes", "martes", "miércoles", "jueves", "viernes", "sábados", "domingos" };
        private static readonly string[] NombresSing = { "lunes", "martes", "miércoles", "jueves", "viernes", "sábado", "domingo" };

        public static readonly CultureInfo Es = new CultureInfo("es-ES");

        public static string DiasTexto(int dias)
        {
            dias &= Dias.Todos;
            if (dias == Dias.Todos) return "Todos los días";
            if (dias == Dias.LunesAViernes) return "De lunes a viernes";
            if (dias == Dias.FinDeSemana) return "Los fines de semana";
            if (dias == 0) return "Ningún día";
            var sel = new List<string>();
            for (int i = 0; i < 7; i++) if ((dias & (1 << i)) != 0) sel.Add(Nombres[i]);
            // ¿Son días consecutivos de la semana?
            int ini = -1, fin = -1, n = 0;
            for (int i = 0; i < 7; i++) if ((dias & (1 << i)) != 0) { if (ini < 0) ini = i; fin = i; n++; }
            // Three or more consecutive days become a range, for example "De martes a jueves". The
            // run does not wrap from Sunday to Monday. Two days, or days with gaps, become a list
            // such as "Los lunes, miércoles y viernes" using the plural names.
            if (n >= 3 && fin - ini + 1 == n) return "De " + NombresSing[ini] + " a " + NombresSing[fin];
            return sel.Count == 1 ? "Los " + sel[0]
                 : "Los " + string.Join(", ", sel.Take(sel.Count - 1)) + " y " + sel.Last();
        }

        public static string Veces(int n)
        {
            // Zero and negative counts are also read as "una vez".
            if (n <= 1) return "una vez";
            switch (n)
            {
                case 2: return "dos veces";
                case 3: return "tres veces";
                default: return n + " veces";
            }
        }

        public static string Segundos(int s)
        {
            if (s < 60) return s + (s == 1 ? " segundo" : " segundos");
            // Whole minutes are shown as minutes. For example, 120 gives "2 minutos", 60 gives "1
            // minuto" and 90 gives "1 min 30 s".
            if (s % 60 == 0) return (s / 60) + (s == 60 ? " minuto" : " minutos");
            return (s / 60) + " min " + (s % 60) + " s";
        }

        /// <summary>Frase que resume un aviso, en lenguaje llano.</summary>
        public static string Resumen(Evento e, string audio, string diasTexto = null)
        {
            audio = string.IsNullOrEmpty(audio) ? "(sin audio)" : audio;
            string dias = diasTexto ?? DiasTexto(e.Dias);
            if (e.Tipo == "franja")
                return dias + ", de " + e.Hora + " a " + e.HoraFin + ", sonará " + audio +
                       " como música de fondo; si termina antes, vuelve a empezar y se para a las " + e.HoraFin + ".";
            string s = dias + ", a las " + e.Hora + ", sonará " + audio + " " + Veces(e.Repeticiones);
            // The pause is mentioned only when there is more than one play, and a negative
            // interval is shown as 0.
            if (e.Repeticiones > 1) s += ", con " + Segundos(Math.Max(0, e.IntervaloSeg)) + " de pausa entre cada una";
            return s + ".";
        }

        public static string FechaLarga(DateTime d)
        {
            string t = d.ToString("dddd d 'de' MMMM 'de' yyyy", Es);
            // The es-ES day names begin in lower case, so the first letter is raised.
            return char.ToUpper(t[0]) + t.Substring(1);
        }

        public static string FechaCorta(DateTime d)
        {
            return d.ToString("ddd d MMM", Es);
        }
    }
}
