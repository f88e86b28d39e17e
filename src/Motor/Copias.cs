/*
 * Builds and restores backup ZIPs holding the serialized data snapshot, a readme, the library
 * audio files and the monthly history files. Crear assembles everything in memory and returns the
 * bytes. Restaurar reads the whole archive into memory and validates it before touching disk. It
 * then saves a backup of the current state using Crear, writes the audios and any missing history
 * months, and replaces the stored data. Finally it reloads the history and rechecks the library.
 * It returns null on full success and a user-facing message otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace GestorAvisos.Motor {
  /// <summary>Copias de seguridad: un ZIP con la configuración, los audios y
  /// el historial.</summary>
  public static class Copias {
    public static byte[] Crear(Almacen almacen) {
      using (MemoryStream ms = new MemoryStream()) {
        // leaveOpen is true so that disposing the archive writes the central directory into ms
        // without closing it. ToArray therefore runs only after the inner using has completed the
        // ZIP.
        using (ZipArchive z = new ZipArchive(ms, ZipArchiveMode.Create, true)) {
          Datos d = almacen.Instantanea();
          Escribir(z, "datos.json", Encoding.UTF8.GetBytes(Json.Escribir(d)));
          Escribir(z, "LEEME.txt", Encoding.UTF8.GetBytes(
            "Copia de seguridad del Gestor de Avisos (Welvetor · proveedor.example · 900 000 000)\r\n" +
            "Creada: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + "\r\n" +
            "Equipo: " + Environment.MachineName + "\r\n" +
            "Rest\u00e1urala desde Ajustes \u203a Copia de seguridad \u203a Restaurar.\r\n" +
            "La licencia NO va en la copia: en el PC nuevo se activa con la misma clave (lib\u00e9rala antes en el viejo).\r\n"));
          // Audios whose file is absent are skipped silently; Restaurar later reports them by name
          // as missing.
          foreach (Audio a in d.Audios) {
            string r = Path.Combine(Rutas.Audios, a.Archivo);
            if (File.Exists(r)) z.CreateEntryFromFile(r, "audios/" + a.Archivo);
          }
          // Every .jsonl in the history folder goes in, whether or not the data refers to it.
          string[] meses = Directory.GetFiles(Rutas.Historial, "*.jsonl");
          foreach (string m in meses) z.CreateEntryFromFile(m, "historial/" + Path.GetFileName(m));
        }
        return ms.ToArray();
      }
    }
    private static void Escribir(ZipArchive z, string n, byte[] b) {
      using (Stream s = z.CreateEntry(n).Open()) { s.Write(b, 0, b.Length); }
    }

    public static string Restaurar(Almacen almacen, Historial historial, byte[] zipBytes) {
      Dictionary<string, byte[]> audios = new Dictionary<string, byte[]>();
      Datos datos; Dictionary<string, byte[]> meses = new Dictionary<string, byte[]>();
      try {
        using (MemoryStream ms = new MemoryStream(zipBytes))
        using (ZipArchive z = new ZipArchive(ms, ZipArchiveMode.Read)) {
          ZipArchiveEntry e = z.GetEntry("datos.json");
          if (e == null) return "Ese fichero no es una copia del Gestor de Avisos (no contiene datos.json).";
          using (StreamReader sr = new StreamReader(e.Open(), Encoding.UTF8)) datos = Json.Leer<Datos>(sr.ReadToEnd());
          foreach (ZipArchiveEntry en in z.Entries) {
            // Entries are keyed by file name only, so a deeper path under audios/ is reduced to
            // its last segment, and a later entry with the same name replaces an earlier one.
            if (en.FullName.StartsWith("audios/") && en.Name.Length > 0) audios[en.Name] = Leer(en);
            if (en.FullName.StartsWith("historial/") && en.Name.EndsWith(".jsonl")) meses[en.Name] = Leer(en);
          }
        }
      } catch (Exception ex) { return "No se ha podido leer la copia: " + ex.Message; }
      if (datos == null) return "La copia está dañada.";
      // A single audio file name that is empty, "." or "..", or that contains a character invalid
      // in file names (which includes folder separators), rejects the whole backup before anything
      // is written.
      if (datos.Audios != null && datos.Audios.Exists(delegate(Audio a) { return !NombreSimple(a.Archivo); }))
        return "La copia está dañada.";
      // These audios are listed in datos.json but have no matching entry in the ZIP; the restore
      // still goes ahead and names them in the returned message.
      List<string> faltan = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
        System.Linq.Enumerable.Where(datos.Audios, delegate(Audio a) { return !audios.ContainsKey(a.Archivo); }),
        delegate(Audio a) { return a.Nombre; }));
      // copia de seguridad previa del estado actual antes de restaurar
      try { File.WriteAllBytes(Path.Combine(Rutas.Config, "antes-de-restaurar-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip"), Crear(almacen)); } catch { }
      // Library files with the same name are overwritten.
      foreach (KeyValuePair<string, byte[]> kv in audios) File.WriteAllBytes(Path.Combine(Rutas.Audios, kv.Key), kv.Value);
      foreach (KeyValuePair<string, byte[]> kv in meses) {
        string dest = Path.Combine(Rutas.Historial, kv.Key);
        // History months already on disk are kept; only absent months are taken from the backup.
        if (!File.Exists(dest)) File.WriteAllBytes(dest, kv.Value);
      }
      Datos actual = almacen.Instantanea();
      // The device identity stays this machine's rather than the one recorded in the backup.
      datos.Ajustes.DispositivoId = actual.Ajustes.DispositivoId;
      datos.Ajustes.DispositivoNombre = actual.Ajustes.DispositivoNombre;
      string ahora = Historial.Iso(DateTime.UtcNow);
      // Every restored event is marked as valid from the moment of restoring.
      foreach (Evento x in datos.Eventos) x.VigenteDesdeUtc = ahora;
      // The data is replaced first so that the history reload and Biblioteca.Revisar see it.
      // Revisar also fixes file extensions and flags damaged audios.
      almacen.Reemplazar(datos);
      historial.Cargar();
      Biblioteca.Revisar(almacen);
      Registro.Info("Copia restaurada: " + datos.Eventos.Count + " eventos, " + datos.Excepciones.Count + " excepciones, " + datos.Audios.Count + " audios.");
      if (faltan.Count > 0) return "Restaurada, pero faltan estos audios en la copia: " + string.Join(", ", faltan);
      return null;
    }
    /// <summary>Nombre de fichero sin carpetas: queda dentro de la biblioteca.</summary>
    private static bool NombreSimple(string n) {
      return !string.IsNullOrEmpty(n) && n != "." && n != ".."
             && n.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }
    private static byte[] Leer(ZipArchiveEntry e) {
      using (Stream s = e.Open()) using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }
  }
}
