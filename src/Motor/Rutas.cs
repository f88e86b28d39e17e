/*
 * Resolves the data folders. The base is the GESTORAVISOS_DATOS environment variable if it is
 * non-empty, otherwise GestorAvisos under CommonApplicationData. Each subfolder property creates
 * its directory on every access, so callers can write into it without checking that it exists.
 */
using System;
using System.IO;

namespace GestorAvisos.Motor {
  /// <summary>Rutas de datos del sistema, compartidas por motor e interfaz.</summary>
  public static class Rutas {
    public static string Base {
      get {
        string over = Environment.GetEnvironmentVariable("GESTORAVISOS_DATOS");
        if (!string.IsNullOrEmpty(over)) return over;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GestorAvisos");
      }
    }
    public static string Config     { get { return Dir("config"); } }
    public static string Audios     { get { return Dir("audios"); } }
    public static string Historial  { get { return Dir("historial"); } }
    public static string Registros  { get { return Dir("registros"); } }
    public static string Temporal   { get { return Dir("temporal"); } }
    private static string Dir(string n) { string d = Path.Combine(Base, n); Directory.CreateDirectory(d); return d; }
  }
}
