using System;
using System.Collections.Generic;
using System.Linq;

namespace GestorAvisos
{
    /// Zona horaria IANA -> registro Windows, y conversiones local <-> UTC.
    public static class ZonaHoraria
    {
        // IANA -> Windows (TimeZoneInfoId).
        private static readonly Dictionary<string, string> IanaAWindows =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "Europe/Madrid", "Romance Standard Time" },
            { "Africa/Ceuta", "Romance Standard Time" },
            { "Atlantic/Canary", "GMT Standard Time" },
            { "Europe/Lisbon", "GMT Standard Time" },
            { "Europe/London", "GMT Standard Time" },
            { "Europe/Paris", "Romance Standard Time" },
            { "Europe/Brussels", "Romance Standard Time" },
            { "Europe/Berlin", "W. Europe Standard Time" },
            { "Europe/Rome", "W. Europe Standard Time" },
            { "Europe/Amsterdam", "W. Europe Standard Time" },
            { "UTC", "UTC" },
            { "America/Mexico_City", "Central Standard Time (Mexico)" },
            { "America/Bogota", "SA Pacific Standard Time" },
            { "America/Argentina/Buenos_Aires", "Argentina Standard Time" },
            { "America/Santiago", "Pacific SA Standard Time" },
            { "America/Lima", "SA Pacific Standard Time" },
        };

        public static IEnumerable<string> Disponibles { get { return IanaAWindows.Keys; } }

        public static TimeZoneInfo Buscar(string iana)
        {
            if (string.IsNullOrWhiteSpace(iana)) iana = "Europe/Madrid";
            try { return TimeZoneInfo.FindSystemTimeZoneById(iana); }
            catch { /* IANA no es el id de este sistema */ }
            string windows;
            if (IanaAWindows.TryGetValue(iana, out windows))
                try { return TimeZoneInfo.FindSystemTimeZoneById(windows); }
                catch { /* tampoco el Windows asociado */ }
            try { return TimeZoneInfo.FindSystemTimeZoneById("Romance Standard Time"); }
            catch { /* y en último caso el id buscado explícitamente */ }
            try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid"); }
            catch { /* y la zona local del sistema */ }
            return TimeZoneInfo.Local;
        }

        /// Convierte una hora LOCAL a instante UTC con política determinista ante el
        /// cambio de hora: si no existe (salto de primavera) adelanta a la siguiente
        /// hora real que exista; si se repite (retroceso de otoño) toma la PRIMERA
        /// ocurrencia. La nota sale para verla en el panel/registro.
        public static DateTime AUtc(DateTime local, TimeZoneInfo tz, out string nota)
        {
            nota = "";
            local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            if (tz.IsInvalidTime(local))
            {
                DateTime despues = local;
                for (int i = 0; i < 180 && tz.IsInvalidTime(despues); i++) despues = despues.AddMinutes(1);
                nota = "Esa hora no existe hoy por el cambio de hora; sonará a las " + despues.ToString("HH:mm") + ".";
                return TimeZoneInfo.ConvertTimeToUtc(despues, tz);
            }
            if (tz.IsAmbiguousTime(local))
            {
                // Dos respuestas posibles: gana la primera (offset mayor = la de antes
                // del cambio, que es la primera ocurrencia).
                var offsets = tz.GetAmbiguousTimeOffsets(local);
                TimeSpan mayor = offsets.Max();
                nota = "Esa hora se repite hoy por el cambio de hora; sonará solo la primera vez.";
                return DateTime.SpecifyKind(local - mayor, DateTimeKind.Utc);
            }
            return TimeZoneInfo.ConvertTimeToUtc(local, tz);
        }

        public static DateTime ALocal(DateTime utc, TimeZoneInfo tz)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), tz);
        }
    }
}
