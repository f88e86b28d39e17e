using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace GestorAvisos.Motor {
  public static class Json {
    /// <summary>JavaScriptSerializer de .NET sin límite de tamaño (la
    /// instantánea de eventos crece con las excepciones) y con límite de
    /// profundidad.</summary>
    private static JavaScriptSerializer Nuevo() {
      return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
    }
    public static string Escribir(object o) { return Nuevo().Serialize(o); }
    public static T Leer<T>(string s) { return Nuevo().Deserialize<T>(s); }

    /// <summary>Lee JSON como objetos genéricos: el Dictionary&lt;string,object&gt;
    /// nativo del serializador. Devuelve vacío si el JSON está mal formado o no
    /// es un objeto: el llamador debe comprobar d.Count, ya que no puede
    /// distinguir «no era un objeto» de «era un objeto sin campos».</summary>
    public static Dictionary<string, object> Objeto(string s) {
      try { return Nuevo().Deserialize<Dictionary<string, object>>(s)
                   ?? new Dictionary<string, object>(); }
      catch { return new Dictionary<string, object>(); }
    }

    /// <summary>Convierte un valor ya decodificado (p.ej. el que hay dentro de
    /// un Dictionary&lt;string,object&gt;, o el resultado de Objeto) al tipo
    /// indicado, sin pasar por una serialización intermedia.</summary>
    public static T Convertir<T>(object o) { return Nuevo().ConvertToType<T>(o); }
    public static string Str(Dictionary<string, object> d, string k) {
      object v; return d != null && d.TryGetValue(k, out v) && v != null ? System.Convert.ToString(v, CultureInfo.InvariantCulture) : "";
    }
    public static long Num(Dictionary<string, object> d, string k) {
      try { object v; return d != null && d.TryGetValue(k, out v) && v != null ? System.Convert.ToInt64(v, CultureInfo.InvariantCulture) : 0; } catch { return 0; }
    }
    public static bool Bool(Dictionary<string, object> d, string k) {
      object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v;
    }
  }
}
