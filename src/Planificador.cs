/*
 * Turns the stored data into the list of sounds for one calendar day. First the exceptions
 * covering the day are found. A cancel exception suspends the weekly events, and otherwise the
 * newest substitute exception replaces them. Events from extra exceptions are then added in every
 * case. Each event becomes an Ocurrencia with local and UTC start and end times, a key that is
 * unique per day, source and event, and a place in a fixed order. Avisos that start at the same
 * instant are numbered as turns. The shared helpers for parsing times and working out the length
 * of an aviso are also used by the validation and overlap checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GestorAvisos
{
    /// <summary>
    /// Calcula, a partir de los datos y de un día concreto, qué avisos y músicas
    /// están previstos: resuelve la hora «de la pared» (con su zona horaria), las
    /// excepciones y la precedencia entre avisos que coinciden.
    /// </summary>
    public static class Planificador
    {
        public static bool LeerHora(string hhmm, out TimeSpan t)
        {
            t = TimeSpan.Zero;
            if (string.IsNullOrWhiteSpace(hhmm)) return false;
            DateTime d;
            // Accepts, for example, "09:05", "9:05" or "09:05:30". Blank or null input returns
            // false with a zero time.
            if (!DateTime.TryParseExact(hhmm.Trim(), new[] { "HH:mm", "H:mm", "HH:mm:ss" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return false;
            t = d.TimeOfDay;
            return true;
        }

        public static bool LeerFecha(string s, out DateTime d)
        {
            return DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out d);
        }

        public static string Fecha(DateTime d)
        {
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static TimeSpan DuracionAviso(Evento e, long duracionAudioMs)
        {
            // Each play counts at least one second, and pauses sit only between plays. For
            // example, a 4500 ms audio played 3 times with a 10 s interval gives 4500·3 + 10000·2
            // = 33500 ms. A missing audio (0 ms) played twice with no pause gives 2000 ms.
            int n = Math.Max(1, e.Repeticiones);
            long pausas = Math.Max(0, e.IntervaloSeg) * 1000L * (n - 1);
            return TimeSpan.FromMilliseconds(Math.Max(1000, duracionAudioMs) * n + pausas);
        }

        /// <summary>Las excepciones que alcanzan a ese día.</summary>
        public static List<Excepcion> ExcepcionesDe(Datos d, DateTime fecha)
        {
            DateTime dia = fecha.Date;
            var lista = new List<Excepcion>();
            foreach (var x in d.Excepciones)
            {
                DateTime desde, hasta;
                if (!LeerFecha(x.Desde, out desde)) continue;
                // An exception with no end date, or an unreadable one, covers only its start day.
                // The range is inclusive at both ends, and an unreadable start drops the
                // exception.
                if (!LeerFecha(string.IsNullOrEmpty(x.Hasta) ? x.Desde : x.Hasta, out hasta)) hasta = desde;
                if (dia < desde || dia > hasta) continue;
                lista.Add(x);
            }
            return lista;
        }

        /// <summary>El plan del día: qué suena, cuándo y por qué. Función pura.</summary>
        public static PlanDia PlanDe(Datos d, DateTime fecha, TimeZoneInfo tz)
        {
            var plan = new PlanDia { Fecha = fecha.Date, Revision = d.Revision };
            var exc = ExcepcionesDe(d, fecha);

            // Cancel outranks substitute. If several cancels apply, the first in the list is used.
            // If several substitutes apply, the one with the greatest Creado is used, and on a tie
            // the later one in the list, because OrderBy keeps input order.
            var cancelar = exc.FirstOrDefault(x => x.Tipo == "cancelar");
            var sustituir = exc.Where(x => x.Tipo == "sustituir").OrderBy(x => x.Creado).LastOrDefault();
            var extras = exc.Where(x => x.Tipo == "extra").ToList();

            // Qué entra en la programación de base
            var conjunto = new List<KeyValuePair<Evento, string>>(); // evento → sufijo de id
            if (cancelar != null)
            {
                plan.Modo = "suspendido";
                plan.ExcepcionNombre = cancelar.Nombre;
                plan.Mensaje = "Hoy están suspendidos los avisos" +
                               (string.IsNullOrEmpty(cancelar.Nombre) ? "" : " (" + cancelar.Nombre + ")") + ".";
            }
            else if (sustituir != null)
            {
                plan.Modo = "especial";
                plan.ExcepcionNombre = sustituir.Nombre;
                plan.Mensaje = "Hoy se aplica el horario especial" +
                               (string.IsNullOrEmpty(sustituir.Nombre) ? "" : ": " + sustituir.Nombre) + ".";
                foreach (var e in sustituir.Eventos)
                    conjunto.Add(new KeyValuePair<Evento, string>(e, "x:" + sustituir.Id + "/"));
            }
            else
            {
                foreach (var e in d.Eventos.Where(e => e.Activo && Dias.Incluye(e.Dias, fecha.DayOfWeek)))
                    conjunto.Add(new KeyValuePair<Evento, string>(e, ""));
            }
            // Extras are added even on a suspended or special day, so they still sound when the
            // weekly schedule is cancelled.
            foreach (var x in extras)
                foreach (var e in x.Eventos)
                    conjunto.Add(new KeyValuePair<Evento, string>(e, "x:" + x.Id + "/"));

            if (extras.Count > 0)
            {
                string extra = extras.Count == 1
                    ? "Hoy hay un aviso extraordinario: " + extras[0].Nombre + "."
                    : "Hoy hay " + extras.Count + " avisos extraordinarios.";
                plan.Mensaje = (plan.Mensaje + " " + extra).Trim();
                // An extra only relabels a plain "normal" day; "suspendido" and "especial" keep
                // their mode.
                if (plan.Modo == "normal") plan.Modo = "extra";
            }

            // Audio Ids must be unique, because ToDictionary throws on a repeated key.
            var audios = d.Audios.ToDictionary(a => a.Id, a => a);
            foreach (var par in conjunto)
            {
                var e = par.Key;
                TimeSpan inicio;
                // Events with an unreadable start time are silently dropped from the plan.
                if (!LeerHora(e.Hora, out inicio)) continue;
                var o = new Ocurrencia
                {
                    EventoId = e.Id,
                    Tipo = e.Tipo,
                    Nombre = e.Nombre,
                    AudioId = e.AudioId,
                    Hora = e.Hora,
                    HoraFin = e.HoraFin ?? "",
                    Origen = par.Value == "" ? "semanal"
                           : (sustituir != null && par.Value == "x:" + sustituir.Id + "/") ? "especial" : "extra",
                    Repeticiones = Math.Max(1, e.Repeticiones),
                    IntervaloSeg = Math.Max(0, e.IntervaloSeg),
                    Orden = e.Orden,
                    VigenteDesdeUtc = e.VigenteDesdeUtc ?? "",
                };
                // The suffix keeps an event that appears both weekly and inside an exception from
                // sharing a key. Example: weekly event e1 at 09:00 gives "yyyy-MM-dd|e1|09:00",
                // and the same event in exception x7 gives "yyyy-MM-dd|x:x7/e1|09:00".
                o.Clave = Fecha(fecha) + "|" + par.Value + e.Id + "|" + e.Hora;
                o.InicioLocal = fecha.Date + inicio;
                string nota;
                o.InicioUtc = ZonaHoraria.AUtc(o.InicioLocal, tz, out nota);
                o.Nota = nota;

                if (e.Tipo == "franja")
                {
                    TimeSpan fin;
                    // A franja without a valid end after its start is dropped, so it never crosses
                    // midnight.
                    if (!LeerHora(e.HoraFin, out fin) || fin <= inicio) continue;
                    o.FinLocal = fecha.Date + fin;
                    string n2; o.FinUtc = ZonaHoraria.AUtc(o.FinLocal, tz, out n2);
                }
                else
                {
                    // An unknown or null AudioId counts as 0 ms, which DuracionAviso raises to one
                    // second per play. The end in UTC is the UTC start plus the length, not a
                    // second zone conversion.
                    Audio a; long dur = audios.TryGetValue(e.AudioId ?? "", out a) ? a.DuracionMs : 0;
                    var dura = DuracionAviso(e, dur);
                    o.FinLocal = o.InicioLocal + dura;
                    o.FinUtc = o.InicioUtc + dura;
                }
                plan.Ocurrencias.Add(o);
            }

            // Orden y jerarquía de avisos coincidentes
            plan.Ocurrencias = plan.Ocurrencias
                .OrderBy(o => o.InicioUtc)
                .ThenBy(o => o.Tipo == "franja" ? 0 : 1)
                .ThenBy(o => o.Orden)
                .ThenBy(o => o.Nombre, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(o => o.Clave, StringComparer.Ordinal)
                .ToList();
            // The sort puts a franja before an aviso at the same instant, then orders by Orden,
            // then by name, with Clave as the last tie-break so the order is stable. Each group of
            // avisos sharing a UTC start then gets Turno numbers 1..n in that order, and every
            // member of the group gets Coinciden = n.
            foreach (var grupo in plan.Ocurrencias.Where(o => o.Tipo == "aviso").GroupBy(o => o.InicioUtc))
            {
                int i = 1, total = grupo.Count();
                foreach (var o in grupo) { o.Turno = i++; o.Coinciden = total; }
            }

            // Only a day still in "normal" mode is relabelled. An empty suspended or special day
            // keeps its own message.
            if (plan.Ocurrencias.Count == 0 && plan.Modo == "normal")
            {
                plan.Modo = "sin-programacion";
                plan.Mensaje = d.Eventos.Count == 0
                    ? "Todavía no hay ningún aviso programado."
                    : "Hoy no hay avisos programados.";
            }
            return plan;
        }
    }
}
