/*
 * Checks an event being edited and reports problems as Observacion entries with a level: "error",
 * "aviso" or "info". Validacion collects every form error at once rather than stopping at the
 * first. Solapamientos reduces the candidate and each other active event to a time span within one
 * day, using the same time parsing and length rules as the planner. It then reports, by kind of
 * clash, whether two franjas cross, whether an aviso falls inside a franja, or whether two avisos
 * start together or overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GestorAvisos
{
    /// <summary>
    /// Validación del formulario de un aviso.
    /// </summary>
    public static class Validacion
    {
        public static List<Observacion> Evento(Evento e, Datos d, bool enExcepcion)
        {
            var o = new List<Observacion>();
            // Every check runs even after an error, so the caller gets the full list.
            if (e.Tipo != "aviso" && e.Tipo != "franja")
                o.Add(new Observacion("error", "Elige si es un aviso a una hora o música durante una franja."));
            // En una excepción no hacen falta los días: se aplican esa sola vez.
            if (!enExcepcion && (e.Dias & Dias.Todos) == 0)
                o.Add(new Observacion("error", "Marca al menos un día de la semana."));

            TimeSpan h;
            if (!Planificador.LeerHora(e.Hora, out h))
                o.Add(new Observacion("error", "Escribe la hora en formato 09:00."));

            if (e.Tipo == "franja")
            {
                TimeSpan fin;
                // The end-after-start check runs only when both times parse; an unreadable start
                // is reported once, above.
                if (!Planificador.LeerHora(e.HoraFin, out fin))
                    o.Add(new Observacion("error", "Escribe la hora de fin en formato 09:30."));
                else if (Planificador.LeerHora(e.Hora, out h) && fin <= h)
                    o.Add(new Observacion("error",
                        "La hora de fin tiene que ser posterior a la de inicio (la franja no puede pasar de medianoche)."));
            }
            else
            {
                // These limits apply only to avisos, since a franja ignores repetitions and
                // pauses.
                if (e.Repeticiones < 1 || e.Repeticiones > 20)
                    o.Add(new Observacion("error", "Las repeticiones van de 1 a 20."));
                if (e.IntervaloSeg < 0 || e.IntervaloSeg > 3600)
                    o.Add(new Observacion("error", "La pausa entre repeticiones va de 0 a 3600 segundos."));
            }

            // The audio must exist and have Estado "ok". A missing audio and a damaged one give
            // different messages.
            var a = d.Audios.FirstOrDefault(x => x.Id == e.AudioId);
            if (a == null)
                o.Add(new Observacion("error", "Elige el audio que va a sonar."));
            else if (a.Estado != "ok")
                o.Add(new Observacion("error", "El audio «" + a.Nombre + "» está dañado: " + a.Motivo +
                                               " Sustitúyelo en Audios."));

            if (string.IsNullOrWhiteSpace(e.Nombre))
                o.Add(new Observacion("error", "Ponle un nombre (por ejemplo «Entrada» o «Recreo»)."));
            return o;
        }
    }

    /// <summary>
    /// Deja constancia del solapamiento en lenguaje llano (siempre como aviso o
    /// información, salvo música contra música, que el sistema no puede hacer a
    /// la vez).
    /// </summary>
    public static class Solapamientos
    {
        /// <summary>
        /// Start and end of an event as times of day within a single day.
        /// </summary>
        private class Tramo
        {
            public Evento E;
            public TimeSpan Ini, Fin;
        }

        private static Tramo TramoDe(Evento e, Datos d)
        {
            TimeSpan ini;
            // Returns null when the times are unreadable, or for a franja whose end is not after
            // its start, so Analizar skips such events.
            if (!Planificador.LeerHora(e.Hora, out ini)) return null;
            if (e.Tipo == "franja")
            {
                TimeSpan fin;
                if (!Planificador.LeerHora(e.HoraFin, out fin) || fin <= ini) return null;
                return new Tramo { E = e, Ini = ini, Fin = fin };
            }
            var a = d.Audios.FirstOrDefault(x => x.Id == e.AudioId);
            // The end of an aviso comes from DuracionAviso, with an unknown audio counted as 0 ms.
            return new Tramo { E = e, Ini = ini, Fin = ini + Planificador.DuracionAviso(e, a == null ? 0 : a.DuracionMs) };
        }

        private static string DiasComunes(int a, int b)
        {
            int c = a & b;
            // Lower-cased because the text is placed mid-sentence, for example "los fines de
            // semana".
            return Textos.DiasTexto(c).ToLowerInvariant();
        }

        /// <summary>
        /// Comprueba el aviso que se está editando contra los demás (activos).
        /// «mismoDia» compara horas por si coinciden en el mismo día, aunque los
        /// días de la semana de cada uno no se solapen.
        /// </summary>
        public static List<Observacion> Analizar(Evento cand, IEnumerable<Evento> otros, Datos d, bool mismoDia)
        {
            var res = new List<Observacion>();
            Tramo tc = TramoDe(cand, d);
            if (tc == null) return res;
            foreach (var e in otros)
            {
                if (e.Id == cand.Id || !e.Activo) continue;
                // Self and inactive events are skipped. With mismoDia the weekdays are ignored;
                // otherwise the two events must share at least one weekday bit.
                if ((mismoDia ? Dias.Todos : (e.Dias & cand.Dias)) == 0) continue;
                Tramo to = TramoDe(e, d);
                if (to == null) continue;
                // The spans are half-open, so spans that only touch do not overlap. For example,
                // franjas 10:00–11:00 and 11:00–12:00 give no error.
                bool se = tc.Ini < to.Fin && to.Ini < tc.Fin;
                string con = mismoDia ? "ese día" : DiasComunes(e.Dias, cand.Dias);

                // A clash between two franjas is the only case reported as an error. An aviso
                // against a franja is reported as info only when the aviso's start falls inside
                // the franja; an aviso that starts before the franja and runs into it adds
                // nothing.
                if (cand.Tipo == "franja" && e.Tipo == "franja" && se)
                    res.Add(new Observacion("error",
                        "Se cruza con la música «" + e.Nombre + "» (" + e.Hora + "–" + e.HoraFin + ") " + con +
                        ". Dos músicas no pueden sonar a la vez: cambia las horas."));
                else if (cand.Tipo == "aviso" && e.Tipo == "franja" && tc.Ini >= to.Ini && tc.Ini < to.Fin)
                    res.Add(new Observacion("info",
                        "Sonará durante la música «" + e.Nombre + "» " + con +
                        ": la música se pausa, suena el aviso y después la música sigue."));
                else if (cand.Tipo == "franja" && e.Tipo == "aviso" && to.Ini >= tc.Ini && to.Ini < tc.Fin)
                    res.Add(new Observacion("info",
                        "El aviso «" + e.Nombre + "» (" + e.Hora + ") interrumpirá esta música " + con +
                        " y después la música seguirá."));
                else if (cand.Tipo == "aviso" && e.Tipo == "aviso")
                {
                    if (tc.Ini == to.Ini)
                    {
                        // The candidate is said to go first only when its Orden is non-zero and
                        // lower than the other's. For example, Orden 1 against 3 puts the
                        // candidate first, while Orden 0 puts the other event first.
                        bool primero = cand.Orden != 0 && cand.Orden < e.Orden;
                        res.Add(new Observacion("aviso",
                            "Coincide a las " + cand.Hora + " con «" + e.Nombre + "» " + con +
                            ". No suenan a la vez: " + (primero
                                ? "este sonará primero y «" + e.Nombre + "» justo después."
                                : "sonará primero «" + e.Nombre + "» y este justo después.")));
                    }
                    else if (se)
                    {
                        // Spans that overlap but start at different times are reported with the
                        // earlier one playing first and the later one waiting.
                        var antes = tc.Ini < to.Ini ? cand : e;
                        var despues = antes == cand ? e : cand;
                        res.Add(new Observacion("aviso",
                            "«" + antes.Nombre + "» (" + antes.Hora + ") todavía estará sonando a las " +
                            despues.Hora + " " + con + ". «" + (despues == cand ? "Este aviso" : despues.Nombre) +
                            "» esperará a que termine."));
                    }
                }
            }
            return res;
        }
    }
}
