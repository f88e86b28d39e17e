using System;
using System.IO;
using System.Text;

namespace GestorAvisos.Motor {
  /// <summary>Escritura robusta: ficheros escritos con WriteThrough +
  /// escritura atómica (temporal y reemplazo), para que un failover/corte
  /// eléctrico no deje ficheros truncados o vacíos.</summary>
  public static class Disco {
    /// <summary>Escribe de forma atómica: al terminar, el fichero o el
    /// anterior completo, nunca uno a medias.</summary>
    public static void EscribirAtomico(string ruta, string contenido) {
      string tmp = ruta + ".tmp";
      byte[] bytes = new UTF8Encoding(false).GetBytes(contenido);
      using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write,
                                            FileShare.None, 4096, FileOptions.WriteThrough)) {
        fs.Write(bytes, 0, bytes.Length);
        fs.Flush(true);
      }
      if (File.Exists(ruta)) {
        string bak = ruta + ".anterior";
        try {
          File.Replace(tmp, ruta, bak, true);
          return;
        } catch (PlatformNotSupportedException) {
          File.Copy(ruta, bak, true);
          File.Delete(ruta);
        } catch (IOException) {
          File.Copy(ruta, bak, true);
          File.Delete(ruta);
        }
      }
      File.Move(tmp, ruta);
    }

    /// <summary>Lee el fichero; si no se puede, el anterior; si no, lo del
    /// .tmp huérfano.</summary>
    public static string LeerSeguro(string ruta, Func<string, bool> valido) {
      string[] candidatos = new string[] { ruta, ruta + ".anterior", ruta + ".tmp" };
      foreach (string c in candidatos) {
        try {
          if (!File.Exists(c)) continue;
          string txt = File.ReadAllText(c, Encoding.UTF8);
          if (!valido(txt)) continue;
          return txt;
        } catch (UnauthorizedAccessException) {
          throw;
        } catch (System.Security.SecurityException) {
          throw;
        } catch {
        }
      }
      return null;
    }
  }
}
