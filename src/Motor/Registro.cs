/*
 * Appends timestamped lines, tagged with their level, to a daily log file under Rutas.Registros. A
 * single lock serializes the writes, and each line is optionally echoed to the console. If the
 * file write fails, only ERROR lines fall back to the Windows event log; other levels survive only
 * as console output. Limpiar deletes old daily files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace GestorAvisos.Motor {
  /// <summary>Diario persistente de fallos.</summary>
  public static class Registro {
    private static readonly object Cerrojo = new object();
    public static bool Consola;

    public static void Info(string m) { Escribir("INFO ", m); }
    public static void Aviso(string m) { Escribir("AVISO", m); }
    /// <summary>
    /// Only the exception's type name and message are added, not its stack trace.
    /// </summary>
    public static void Error(string m, Exception ex = null) { Escribir("ERROR", m + (ex == null ? "" : " :: " + ex.GetType().Name + ": " + ex.Message)); }

    /// <summary>Visor de eventos: respaldo cuando el fichero .log no está
    /// disponible.</summary>
    public static void VisorEventos(string m, bool error) {
      if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
      try {
        if (!EventLog.SourceExists("GestorAvisos")) EventLog.CreateEventSource("GestorAvisos", "Application");
        // Messages are cut to 30000 characters before writing; the entry uses event id 100.
        EventLog.WriteEntry("GestorAvisos", m.Length > 30000 ? m.Substring(0, 30000) : m,
                            error ? EventLogEntryType.Error : EventLogEntryType.Information, 100);
      } catch { }
    }

    private static void Escribir(string nivel, string m) {
      string linea = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + nivel + " " + m;
      lock (Cerrojo) {
        try {
          string archivo = Path.Combine(Rutas.Registros, "motor-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
          File.AppendAllText(archivo, linea + Environment.NewLine, Encoding.UTF8);
          if (Consola) Console.WriteLine(linea);
        } catch (Exception ex) {
          if (Consola) Console.WriteLine(linea);
          if (nivel.StartsWith("ERROR")) VisorEventos(linea + " [registro no disponible: " + ex.Message + "]", true);
        }
      }
    }

    /// <summary>
    /// For example, dias = 7 deletes each log last written more than seven days ago. Any failure
    /// silently ends the cleanup.
    /// </summary>
    public static void Limpiar(int dias) {
      try {
        foreach (string f in Directory.GetFiles(Rutas.Registros, "motor-*.log"))
          if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-dias)) File.Delete(f);
      } catch { }
    }
  }
}
