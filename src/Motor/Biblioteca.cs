using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GestorAvisos.Motor.Sonido;

namespace GestorAvisos.Motor {
  /// <summary>Revisión de la biblioteca de audios.</summary>
  public static class Biblioteca {
    public static Audio Importar(Almacen almacen, string nombreOriginal, byte[] contenido) {
      string nombre = Path.GetFileName(nombreOriginal ?? "audio.mp3");
      if (string.IsNullOrWhiteSpace(nombre)) nombre = "audio.mp3";
      if (!nombre.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("Solo se admiten ficheros MP3. \u00ab" + nombre + "\u00bb no es un MP3.");
      if (contenido == null || contenido.Length == 0) throw new InvalidDataException("El fichero est\u00e1 vac\u00edo.");
      if (contenido.Length > 200L * 1024 * 1024) throw new InvalidDataException("El fichero es demasiado grande (m\u00e1ximo 200 MB).");

      // Nombre con extensión .mp3 pero contenido real en otro formato: el OGG
      // se rechaza; cualquier otro que Media Foundation pueda leer se guarda
      // con su extensión real. Se miran los primeros 256 KB.
      string formatoReal = Decodificacion.FormatoReal(contenido.Length > 256 * 1024
                               ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(contenido, 256 * 1024))
                               : contenido);
      if (formatoReal == ".ogg")
        throw new InvalidDataException("\u00ab" + nombre + "\u00bb es un audio OGG con nombre de MP3. Convi\u00e9rtelo a MP3 y vuelve a importarlo.");
      if (formatoReal == "")
        throw new InvalidDataException("\u00ab" + nombre + "\u00bb no se puede usar: no es un audio (no se reconoce el formato).");
      if (formatoReal != ".mp3" && !Decodificacion.UsarMediaFoundation)
        throw new InvalidDataException("\u00ab" + nombre + "\u00bb es en realidad un audio " + formatoReal.Substring(1).ToUpperInvariant() + " y este Windows no tiene los c\u00f3decs para leerlo. Convi\u00e9rtelo a MP3.");
      if (formatoReal != ".mp3")
        Registro.Info("\u00ab" + nombre + "\u00bb es en realidad " + formatoReal.Substring(1).ToUpperInvariant() + " (no MP3): se guarda como tal para que suene bien.");

      string id = Guid.NewGuid().ToString("N").Substring(0, 12);
      string archivo = id + formatoReal;
      string destino = Path.Combine(Rutas.Audios, archivo);
      string temp = Path.Combine(Rutas.Temporal, archivo);
      File.WriteAllBytes(temp, contenido);
      long dur;
      try { dur = Sonido.AnalizadorMp3.DuracionMs(temp); }
      catch (InvalidDataException ex) { File.Delete(temp); throw new InvalidDataException("\u00ab" + nombre + "\u00bb no se puede usar: " + ex.Message); }
      catch (Exception ex) { try { File.Delete(temp); } catch { } throw new InvalidDataException("\u00ab" + nombre + "\u00bb no se puede usar: " + ex.Message); }
      MoverConReintentos(temp, destino); // antivirus/indexador/cloud pueden bloquearlo un momento

      Audio a = new Audio { Id = id, Nombre = nombre, Archivo = archivo, DuracionMs = dur,
        Bytes = contenido.Length, Importado = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) };
      almacen.Cambiar(delegate(Datos d) {
        string baseN = Path.GetFileNameWithoutExtension(nombre); int n = 2;
        while (d.Audios.Exists(delegate(Audio x) { return x.Nombre.Equals(a.Nombre, StringComparison.OrdinalIgnoreCase); }))
          a.Nombre = baseN + " (" + (n++) + ").mp3";
        d.Audios.Add(a); return 0;
      });
      Registro.Info("Audio importado: " + a.Nombre + " (" + (dur/1000.0).ToString("0.0") + " s, formato " + formatoReal.Substring(1).ToUpperInvariant() + ")");
      string descError = Decodificacion.Comparar(destino);
      if (descError != null) Registro.Info("  Comprobaci\u00f3n de decodificaci\u00f3n: " + descError);
      return a;
    }

    /// <summary>Mueve el fichero reintentando unas veces: el cliente de nube,
    /// el antivirus o un indexador pueden tener el fichero abierto en el
    /// instante de moverlo. Es un bloqueo momentáneo: con reintentos vale. Si
    /// tras todos los intentos sigue bloqueado, se copia como último
    /// recurso.</summary>
    private static void MoverConReintentos(string origen, string destino) {
      for (int intento = 0; ; intento++) {
        try { File.Move(origen, destino); break; }
        catch (IOException) when (intento < 10) { System.Threading.Thread.Sleep(200); }
        catch (IOException) { File.Copy(origen, destino, true); try { File.Delete(origen); } catch { } break; }
      }
    }

    /// <summary>Vuelve a comprobar cada audio en la biblioteca y devuelve
    /// cuántos están dañados.</summary>
    public static int Revisar(Almacen almacen) {
      // Lo primero: ver si algún fichero con extensión .mp3 es en realidad
      // otro formato: se renombra con su extensión real para que el motor lo
      // lea por el camino que toca.
      CorregirExtensiones(almacen);

      Datos d = almacen.Instantanea();

      // Con Media Foundation, la decodificación de los primeros 30 audios se
      // comprueba en otro hilo para no retrasar el arranque.
      if (Decodificacion.UsarMediaFoundation) {
        List<Audio> primeros = new List<Audio>(System.Linq.Enumerable.Take(d.Audios, 30));
        new System.Threading.Thread(delegate() {
          foreach (Audio a in primeros) {
            string r = System.IO.Path.Combine(Rutas.Audios, a.Archivo ?? "");
            try { if (System.IO.File.Exists(r)) { string comp = Decodificacion.Comparar(r); if (comp != null) Registro.Info("Audio \u00ab" + a.Nombre + "\u00bb: " + comp); } } catch { }
          }
        }) { IsBackground = true, Name = "Comprobar audios", Priority = System.Threading.ThreadPriority.BelowNormal }.Start();
      }

      Dictionary<string, KeyValuePair<string, string>> cambios =
        new Dictionary<string, KeyValuePair<string, string>>();
      int danados = 0;
      foreach (Audio a in d.Audios) {
        string ruta = System.IO.Path.Combine(Rutas.Audios, a.Archivo ?? "");
        string estado = "ok", motivo = "";
        if (!System.IO.File.Exists(ruta)) { estado = "danado"; motivo = "Falta el fichero en la biblioteca."; }
        else {
          long tam = new System.IO.FileInfo(ruta).Length;
          if (a.Bytes > 0 && tam != a.Bytes) {
            // El tamaño cambia ante cualquier reescritura; sólo marcar si
            // tampoco se puede decodificar (fichero realmente dañado).
            try { Sonido.AnalizadorMp3.DuracionMs(ruta); } catch (Exception ex) { estado = "danado"; motivo = ex.Message; }
          }
        }
        if (estado != "ok") danados++;
        if (estado == a.Estado && motivo == (a.Motivo ?? "")) continue;
        cambios[a.Id] = new KeyValuePair<string, string>(estado, motivo);
      }
      if (cambios.Count > 0) {
        almacen.Cambiar(delegate(Datos x) {
          foreach (Audio a in x.Audios) {
            KeyValuePair<string, string> c;
            if (cambios.TryGetValue(a.Id, out c)) { a.Estado = c.Key; a.Motivo = c.Value; }
          }
          return 0;
        });
      }
      foreach (KeyValuePair<string, KeyValuePair<string, string>> c in cambios)
        if (c.Value.Key != "ok") Registro.Aviso("Audio dañado (" + c.Key + "): " + c.Value.Value);
      return danados;
    }

    /// <summary>Renombra los ficheros cuya extensión no coincide con su
    /// contenido real, para que se lean por el camino que les corresponde.
    /// No toca los OGG, que se rechazan al importar.</summary>
    private static void CorregirExtensiones(Almacen almacen) {
      Dictionary<string, string> renombrados = new Dictionary<string, string>();
      foreach (Audio a in almacen.Instantanea().Audios) {
        try {
          string ruta = Path.Combine(Rutas.Audios, a.Archivo ?? "");
          if (!File.Exists(ruta)) continue;
          byte[] cab;
          using (FileStream fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
            cab = new byte[Math.Min(fs.Length, 256 * 1024)];
            int leido = 0, n2;
            while (leido < cab.Length && (n2 = fs.Read(cab, leido, cab.Length - leido)) > 0) leido += n2;
          }
          string real = Decodificacion.FormatoReal(cab);
          if (real == "" || real == ".ogg" || real.Equals(Path.GetExtension(ruta), StringComparison.OrdinalIgnoreCase)) continue;
          string nuevo = Path.GetFileNameWithoutExtension(a.Archivo) + real;
          File.Move(ruta, Path.Combine(Rutas.Audios, nuevo));
          renombrados[a.Id] = nuevo;
          Registro.Info("«" + a.Nombre + "» era en realidad " + real.Substring(1).ToUpperInvariant() + ": corregido para que suene bien.");
        } catch (Exception ex) { Registro.Error("No se pudo revisar el formato de «" + a.Nombre + "»", ex); }
      }
      if (renombrados.Count > 0) {
        almacen.Cambiar(delegate(Datos d) {
          foreach (Audio a in d.Audios) { string nuevo; if (renombrados.TryGetValue(a.Id, out nuevo)) a.Archivo = nuevo; }
          return 0;
        });
      }
    }

    public static List<string> UsadoEn(Datos d, string audioId) {
      List<string> r = new List<string>(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(d.Eventos, delegate(Evento e) { return e.AudioId == audioId; }), delegate(Evento e) { return e.Nombre + " · " + e.Hora; }));
      foreach (Excepcion x in d.Excepciones)
        foreach (Evento e in System.Linq.Enumerable.Where(x.Eventos, delegate(Evento ev) { return ev.AudioId == audioId; }))
          r.Add(x.Nombre + " · " + e.Hora);
      return r;
    }
  }
}
