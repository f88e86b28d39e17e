/*
 * Keeps a run log as monthly append-only JSON Lines files plus two in-memory indexes: runs by Id,
 * and the set of every Clave ever seen. A run's state changes by appending a new line with the
 * same Id, never by editing old lines. Cargar rebuilds the indexes by replaying the files in
 * order, so the latest line for an Id wins. Reclamar and ReclamarId reserve a run only if no
 * earlier entry blocks it. All reads return JSON copies, so callers cannot alter the indexed
 * entries. Every public member takes the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GestorAvisos.Motor
{
    /// <summary>Qué ha pasado, y lo que está a punto de pasar (EnCola/EnCurso). Reservar es un append.</summary>
    public class Historial
    {
        private readonly object cerrojo = new object();
        private readonly Dictionary<string, Ejecucion> porId = new Dictionary<string, Ejecucion>();
        private readonly HashSet<string> claves = new HashSet<string>();

        public void Cargar()
        {
            lock (cerrojo)
            {
                porId.Clear(); claves.Clear();
                // Month names of the form yyyy-MM have a fixed width, so an ordinal string
                // comparison orders them by time. Files whose month is before this cutoff, 13
                // months back in UTC, are skipped.
                string desde = DateTime.UtcNow.AddMonths(-13).ToString("yyyy-MM");
                foreach (var f in System.IO.Directory.GetFiles(Rutas.Historial, "ejecuciones-*.jsonl").OrderBy(x => x, StringComparer.Ordinal))
                {
                    if (string.CompareOrdinal(System.IO.Path.GetFileNameWithoutExtension(f).Replace("ejecuciones-", ""), desde) < 0) continue;
                    string[] lineas;
                    try { lineas = System.IO.File.ReadAllLines(f, System.Text.Encoding.UTF8); }
                    catch (UnauthorizedAccessException e)
                    {
                        throw new System.UnauthorizedAccessException("Sin permiso para leer el historial «" + f +
                            "». Vuelve a ejecutar el instalador del Gestor de Avisos (repara los permisos).", e);
                    }
                    foreach (var linea in lineas)
                    {
                        if (string.IsNullOrWhiteSpace(linea)) continue;
                        try
                        {
                            var e = Json.Leer<Ejecucion>(linea);
                            if (e == null || e.Id == null) continue;
                            // Files are read in month order and lines in file order, so a later
                            // line for the same Id replaces the earlier one. For example, a run
                            // first stored as EnCola and later saved as finished ends up as
                            // finished. Keys are only ever added to the set.
                            porId[e.Id] = e;
                            if (e.Clave != null) claves.Add(e.Clave);
                        }
                        catch { /* línea dañada: se ignora */ }
                    }
                }
            }
        }

        private void Anotar(Ejecucion e)
        {
            // Callers must already hold cerrojo. The line goes to the file for the current UTC
            // month.
            string linea = Json.Escribir(e) + "\n";
            string ruta = System.IO.Path.Combine(Rutas.Historial, "ejecuciones-" + DateTime.UtcNow.ToString("yyyy-MM") + ".jsonl");
            var bytes = System.Text.Encoding.UTF8.GetBytes(linea);
            // The append is written through and flushed to disk before the indexes change, so if
            // the write throws, memory still matches the file.
            using (var fs = new System.IO.FileStream(ruta, System.IO.FileMode.Append, System.IO.FileAccess.Write,
                                                     System.IO.FileShare.Read, 4096, System.IO.FileOptions.WriteThrough))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true);
            }
            porId[e.Id] = e;
            if (e.Clave != null) claves.Add(e.Clave);
        }

        public bool Reclamar(Ejecucion e)
        {
            lock (cerrojo)
            {
                // Returns true only for the first claimant: a run is refused if its Clave or its
                // Id is already known.
                if (claves.Contains(e.Clave) || porId.ContainsKey(e.Id)) return false;
                Anotar(e);
                return true;
            }
        }

        /// <summary>Reserva comprobando solo el Id.</summary>
        public bool ReclamarId(Ejecucion e)
        {
            lock (cerrojo)
            {
                // Unlike Reclamar, a run whose Clave was already recorded is still accepted, as
                // long as its Id is new.
                if (porId.ContainsKey(e.Id)) return false;
                Anotar(e);
                return true;
            }
        }

        public void Guardar(Ejecucion e) { lock (cerrojo) Anotar(e); }

        public bool Existe(string clave) { lock (cerrojo) return claves.Contains(clave); }

        public List<Ejecucion> DeClave(string clave)
        {
            // Scans every indexed run, so the cost grows with the loaded history.
            lock (cerrojo) return porId.Values.Where(e => e.Clave == clave).Select(Copia).ToList();
        }

        public Ejecucion Buscar(string id)
        {
            lock (cerrojo) { Ejecucion e; return porId.TryGetValue(id, out e) ? Copia(e) : null; }
        }

        private static Ejecucion Copia(Ejecucion e) { return Json.Leer<Ejecucion>(Json.Escribir(e)); }

        public List<Ejecucion> Lista(DateTime desdeUtc, DateTime hastaUtc)
        {
            lock (cerrojo)
            {
                // Runs whose PrevistaUtc does not parse are left out, and the range is half-open.
                // Descending ordinal order on the Iso strings is newest first.
                return porId.Values
                    .Where(e => { DateTime p; return DateTime.TryParse(e.PrevistaUtc, System.Globalization.CultureInfo.InvariantCulture,
                                   System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out p)
                                   && p >= desdeUtc && p < hastaUtc; })
                    .OrderByDescending(e => e.PrevistaUtc, StringComparer.Ordinal)
                    .ThenByDescending(e => e.RealUtc, StringComparer.Ordinal)
                    .Select(Copia).ToList();
            }
        }

        public Ejecucion Ultima()
        {
            // Ignores runs still queued or running. It ranks by end time, or by planned time when
            // FinUtc is empty, and returns null when nothing qualifies.
            lock (cerrojo)
                return porId.Values.Where(e => e.Resultado != "EnCola" && e.Resultado != "EnCurso")
                    .OrderByDescending(e => string.IsNullOrEmpty(e.FinUtc) ? e.PrevistaUtc : e.FinUtc, StringComparer.Ordinal)
                    .Select(Copia).FirstOrDefault();
        }

        /// <summary>EnCurso/EnCola que quedaron de otra sesión: se cierran como Interrumpido.</summary>
        public int CerrarPendientes(DateTime ahoraUtc)
        {
            lock (cerrojo)
            {
                int n = 0;
                // ToList takes a snapshot first, because Anotar writes into porId while the loop
                // runs. An end time that is already present is kept. The count returned is the
                // number of lines appended.
                foreach (var e in porId.Values.Where(x => x.Resultado == "EnCurso" || x.Resultado == "EnCola").ToList())
                {
                    var d = Copia(e);
                    d.Motivo = e.Resultado == "EnCurso"
                        ? "El motor se cerró de forma inesperada mientras sonaba (apagón, reinicio forzado o cierre del programa)."
                        : "El motor se cerró antes de que le llegara el turno.";
                    d.Resultado = "Interrumpido";
                    if (string.IsNullOrEmpty(d.FinUtc)) d.FinUtc = Iso(ahoraUtc);
                    Anotar(d); n++;
                }
                return n;
            }
        }

        public static string Iso(DateTime utc)
        {
            // Always has milliseconds and a Z suffix at a fixed width, so ordinal comparison of
            // these strings matches time order.
            return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
