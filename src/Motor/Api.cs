/*
 * Serves a loopback-only HTTP interface: static files embedded in the assembly, plus a JSON API
 * for schedules, date exceptions, audio files, history, settings and the licence. Iniciar loads or
 * creates the access key, records the port, starts an HttpListener and a background loop that
 * hands each request to the thread pool. Atender serves static files and the ping without a key,
 * checks the key and Origin for everything else, then Enrutar dispatches on the first path segment
 * after /api/. Handlers read from almacen.Instantanea() and write through almacen.Cambiar. An
 * InvalidDataException becomes a 400 and any other exception a 500.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using GestorAvisos.Motor.Sonido;

namespace GestorAvisos.Motor {

/// API HTTP local (127.0.0.1) que da servicio a la interfaz.
public class Api {
    private readonly Almacen almacen;
    private readonly Historial historial;
    private readonly Ejecutor ejecutor;
    private readonly ISalidaAudio audio;
    /// <summary>
    /// Called once per request to get the current instant, which every handler then uses. The
    /// result is compared with UTC instants such as InicioUtc and passed to Iso, so it must return
    /// UTC.
    /// </summary>
    private readonly Func<DateTime> reloj;
    /// <summary>
    /// Folder handed to Demo.Cargar by the /api/demo route.
    /// </summary>
    private readonly string carpetaDemo;

    private HttpListener http;
    private Thread hilo;
    /// <summary>
    /// Written by Detener on the caller's thread and read by the Bucle thread; volatile so the loop
    /// sees the change without a lock.
    /// </summary>
    private volatile bool parar;
    private readonly DateTime arranque = DateTime.UtcNow;

    /// <summary>
    /// Secret that every /api/ call except ping must present; fixed by Iniciar and compared in
    /// Autorizado.
    /// </summary>
    public string Llave { get; private set; }
    public int Puerto { get; private set; }

    public Api(Almacen a, Historial h, Ejecutor e, ISalidaAudio s, Func<DateTime> reloj, string carpetaDemo) {
        almacen = a; historial = h; ejecutor = e; audio = s; this.reloj = reloj; this.carpetaDemo = carpetaDemo;
    }

    /// <summary>
    /// Must run before any request arrives, because Autorizado and Bucle depend on Llave and http.
    /// Rutas.Config must already exist, since both files are written there.
    /// </summary>
    public void Iniciar(int puerto) {
        Puerto = puerto;
        // Llave local: la interfaz del navegador la presenta en cada llamada (X-GA-Llave). Impide que
        // cualquier otra web abierta en el mismo equipo pueda leer o mover la configuración.
        string acceso = Path.Combine(Rutas.Config, "acceso.txt");
        Llave = File.Exists(acceso) ? File.ReadAllText(acceso).Trim() : "";
        // A missing or short stored key is replaced. 24 random bytes give "AB-CD-…" from
        // BitConverter; dropping the dashes and lowercasing gives 48 hex characters, so a
        // regenerated key passes this check on the next start.
        if (Llave.Length < 32) {
            byte[] b = new byte[24];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            Llave = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
            File.WriteAllText(acceso, Llave);
        }
        // The port is written with the invariant culture so other readers of puerto.txt see plain
        // digits.
        File.WriteAllText(Path.Combine(Rutas.Config, "puerto.txt"), puerto.ToString(CultureInfo.InvariantCulture));
        http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
        http.Start();
        // A background thread, so it never keeps the process alive on exit.
        hilo = new Thread(Bucle) { IsBackground = true, Name = "API" };
        hilo.Start();
        Registro.Info("Interfaz disponible en http://127.0.0.1:" + puerto + "/");
    }

    public void Detener() {
        // The flag is set before Stop, so the exception that GetContext then throws in Bucle is
        // read as shutdown rather than as an error to retry.
        parar = true;
        try { http.Stop(); http.Close(); } catch { }
    }

    private void Bucle() {
        while (!parar) {
            HttpListenerContext ctx;
            // GetContext blocks until a request arrives. On failure the loop ends if stopping;
            // otherwise it waits 100 ms before retrying, so it does not spin.
            try { ctx = http.GetContext(); } catch { if (parar) break; Thread.Sleep(100); continue; }
            // Each request runs on the thread pool so a slow handler never blocks accepting.
            // Handlers can therefore run concurrently and share state only through almacen,
            // historial and ejecutor.
            ThreadPool.QueueUserWorkItem(_ => Atender(ctx));
        }
    }

    // ---------------------------------------------------------------------------------------------------
    // HTTP
    private static void Enviar(HttpListenerContext c, int codigo, string tipo, byte[] b, string descarga = null) {
        // Writes the whole body with an exact Content-Length. Write failures, such as a client
        // that disconnected, are ignored, and the finally block closes the response in every case.
        try {
            c.Response.StatusCode = codigo;
            c.Response.ContentType = tipo;
            c.Response.Headers["Cache-Control"] = "no-store";
            c.Response.Headers["X-Content-Type-Options"] = "nosniff";
            // A non-null descarga makes the browser save the body as a file with that name instead
            // of showing it.
            if (descarga != null) c.Response.Headers["Content-Disposition"] = "attachment; filename=\"" + descarga + "\"";
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
        } catch { } finally { try { c.Response.Close(); } catch { } }
    }
    private static void Responder(HttpListenerContext c, object o, int codigo = 200) {
        // The shared JSON path: any object is serialized by Json.Escribir and sent as UTF-8.
        Enviar(c, codigo, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Json.Escribir(o)));
    }
    /// <summary>
    /// Error bodies always take the shape { ok: false, mensaje }, with the given status code.
    /// </summary>
    private static void Error(HttpListenerContext c, int codigo, string mensaje) { Responder(c, new { ok = false, mensaje }, codigo); }
    private static byte[] Cuerpo(HttpListenerContext c) {
        // With no body this returns an empty array instead of reading the stream.
        if (!c.Request.HasEntityBody || c.Request.InputStream == null) return new byte[0];
        using (MemoryStream ms = new MemoryStream()) { c.Request.InputStream.CopyTo(ms); return ms.ToArray(); }
    }
    private static Dictionary<string, object> CuerpoJson(HttpListenerContext c) { return Json.Objeto(Encoding.UTF8.GetString(Cuerpo(c))); }

    /// <summary>
    /// Content types for embedded static files, keyed by lowercase extension; Estatico falls back
    /// to application/octet-stream for anything else.
    /// </summary>
    private static readonly Dictionary<string, string> Tipos = new Dictionary<string, string> {
        { ".html", "text/html; charset=utf-8" }, { ".css", "text/css; charset=utf-8" }, { ".js", "application/javascript; charset=utf-8" },
        { ".svg", "image/svg+xml" }, { ".woff2", "font/woff2" }, { ".png", "image/png" }, { ".ico", "image/x-icon" }, { ".mp3", "audio/mpeg" }
    };
    private void Estatico(HttpListenerContext c, string ruta) {
        if (ruta == "/" || ruta == "") ruta = "/index.html";
        // The URL path maps to a resource name by turning slashes into dots: "/css/app.css"
        // becomes "wwwroot.css.app.css", and "/" becomes "wwwroot.index.html". The first resource
        // whose name ends with that string, ignoring case, is served.
        string nombre = "wwwroot" + ruta.Replace('/', '.');
        Assembly asm = Assembly.GetExecutingAssembly();
        string recurso = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(nombre, StringComparison.OrdinalIgnoreCase));
        if (recurso == null) { Enviar(c, 404, "text/plain", Encoding.UTF8.GetBytes("No encontrado")); return; }
        using (Stream s = asm.GetManifestResourceStream(recurso))
        using (MemoryStream ms = new MemoryStream()) {
            s.CopyTo(ms);
            // The content type comes from the extension of the requested path, lowercased, so
            // ".CSS" also matches.
            string tipo; Tipos.TryGetValue(Path.GetExtension(ruta).ToLowerInvariant(), out tipo);
            Enviar(c, 200, tipo ?? "application/octet-stream", ms.ToArray());
        }
    }
    /// <summary>
    /// A call passes only if the key (header X-GA-Llave, or query parameter llave) matches Llave
    /// exactly, any Origin header equals this server's own origin, and the remote address is
    /// loopback.
    /// </summary>
    private bool Autorizado(HttpListenerContext c) {
        string llave = c.Request.Headers["X-GA-Llave"] ?? c.Request.QueryString["llave"];
        if (string.IsNullOrEmpty(llave) || llave.Length != Llave.Length) return false;
        int diferencias = 0;
        // The XOR differences are OR-ed over every character rather than stopping at the first
        // mismatch. Any differing character leaves diferencias non-zero.
        for (int i = 0; i < llave.Length; i++) diferencias |= llave[i] ^ Llave[i];
        string origen = c.Request.Headers["Origin"];   // las peticiones del navegador desde otra web se rechazan
        // Browsers send Origin on cross-site calls, so a page served from another host or port is
        // refused even if it knows the key. Requests with no Origin header skip this check.
        if (!string.IsNullOrEmpty(origen) && origen != "http://127.0.0.1:" + Puerto) return false;
        return diferencias == 0 && IPAddress.IsLoopback(c.Request.RemoteEndPoint.Address);
    }

    /// <summary>
    /// The checks run in this order: non-API paths, the open ping, the authorization check, then
    /// routing.
    /// </summary>
    private void Atender(HttpListenerContext c) {
        string ruta = c.Request.Url.AbsolutePath;
        string metodo = c.Request.HttpMethod;
        try {
            // Static files need no key, so the interface page can load and then present the key on
            // its API calls.
            if (!ruta.StartsWith("/api/")) { Estatico(c, ruta); return; }
            // Ping needs no key and reports the version.
            if (ruta == "/api/ping") { Responder(c, new { ok = true, version = AppInfo.Version }); return; }
            if (!Autorizado(c)) { Error(c, 401, "Abre el programa desde el icono «Gestor de Avisos»."); return; }
            Enrutar(c, metodo, ruta);
        } catch (InvalidDataException e) {
            // Handlers throw InvalidDataException for expected user-facing failures, such as a
            // record that no longer exists, and its message goes to the client as a 400.
            Error(c, 400, e.Message);
        } catch (Exception e) {
            // Any other failure is logged with the method and path, and its message is returned as
            // a 500.
            Registro.Error("Error en " + metodo + " " + ruta, e);
            Error(c, 500, "Error interno del motor: " + e.Message);
        }
    }

    private void Enrutar(HttpListenerContext c, string m, string r) {
        // Substring(5) drops "/api/", and empty segments are discarded. For example,
        // "/api/eventos/abc/duplicar" gives seg1 "eventos", seg2 "abc" and seg3 "duplicar"; absent
        // segments are "".
        string[] t = r.Substring(5).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        string seg1 = t.Length > 0 ? t[0] : "";
        string seg2 = t.Length > 1 ? t[1] : "";
        string seg3 = t.Length > 2 ? t[2] : "";
        // The clock is read once so every computation within this request shares the same instant.
        DateTime ahora = reloj();
        switch (seg1) {
            case "estado":
                Responder(c, Estado(ahora)); break;

            case "dia": {
                // An unreadable or missing date in the path falls back to today's date in the
                // executor's time zone.
                DateTime f; if (!Planificador.LeerFecha(seg2, out f)) f = ZonaHoraria.ALocal(ahora, ejecutor.Zona).Date;
                Responder(c, PlanDto(Planificador.PlanDe(almacen.Instantanea(), f, ejecutor.Zona), ahora)); break;
            }
            case "semana":
                Responder(c, Semana(ahora)); break;

            case "eventos":
                Eventos(c, m, seg2, seg3, ahora); break;

            case "excepciones":
                Excepciones(c, m, seg2, seg3, ahora); break;

            case "audios":
                Audios(c, m, seg2, seg3); break;

            case "emitir": {
                Dictionary<string, object> b = CuerpoJson(c);
                // Repeticiones is raised to at least 1, so 0 or a missing value plays once.
                // EmitirAhora returns an error text, or null on success.
                string e = ejecutor.EmitirAhora(Json.Str(b, "AudioId"), (int)Math.Max(1, Json.Num(b, "Repeticiones")), false, ahora);
                if (e != null) Error(c, 400, e); else Responder(c, new { ok = true });
                break;
            }
            case "probar": {
                Dictionary<string, object> b = CuerpoJson(c);
                // A test plays once and passes true where a normal emission passes false.
                string e = ejecutor.EmitirAhora(Json.Str(b, "AudioId"), 1, true, ahora);
                if (e != null) Error(c, 400, e); else Responder(c, new { ok = true });
                break;
            }
            case "detener":
                Responder(c, new { ok = true, parados = ejecutor.Detener(ahora) });
                break;

            case "grabar-salida": {
                int seg = 10;
                // The duration is clamped to 1–60 seconds: 0 becomes 1 and 90 becomes 60. If the
                // body cannot be read or parsed, the default of 10 stays.
                try { seg = Math.Max(1, Math.Min(60, (int)Json.Num(CuerpoJson(c), "Segundos"))); } catch { }
                string baseWav = Path.Combine(Rutas.Temporal, "grabacion.wav");
                // The recording runs on its own background thread so the response returns at once;
                // the resulting file paths and any error are only written to the log.
                new Thread(delegate () {
                    try { foreach (string p in Diagnostico.GrabarSalidas(seg, baseWav)) { Registro.Info("Grabación de la salida: " + p); } }
                    catch (Exception e) { Registro.Error("Grabación de la salida", e); }
                }) { IsBackground = true }.Start();
                Responder(c, new { ok = true }); break;
            }

            case "historial":
                HistorialRuta(c, ahora); break;

            case "dispositivos":
                Responder(c, audio.Dispositivos()); break;

            case "ajustes":
                AjustesRuta(c, m); break;

            case "licencia":
                LicenciaRuta(c, m, seg2); break;

            case "copia": {
                if (seg2 == "restaurar" && m == "POST") {
                    // The executor is stopped before the data is replaced underneath it.
                    ejecutor.Parar(ahora, "Parado para restaurar una copia de seguridad.");
                    string e = Copias.Restaurar(almacen, historial, Cuerpo(c));
                    // Success is reported when Restaurar returns null or a message starting with
                    // "Restaurada"; that message is passed through either way.
                    Responder(c, new { ok = e == null || e.StartsWith("Restaurada"), mensaje = e });
                } else Enviar(c, 200, "application/zip", Copias.Crear(almacen), "GestorAvisos-copia-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".zip");
                break;
            }

            case "demo": {
                string e = Demo.Cargar(almacen, carpetaDemo, ahora); if (e != null) Error(c, 400, e); else Responder(c, new { ok = true });
                break;
            }
            case "zonas":
                Responder(c, ZonaHoraria.Disponibles.ToList()); break;

            case "prueba-programada": {
                // Minutos is taken as an integer from the body; on success the message is returned
                // in field a.
                string mensaje; string err = Demo.ProgramarPrueba(almacen, (int)Json.Num(CuerpoJson(c), "Minutos"), ahora, out mensaje);
                if (err != null) Error(c, 400, err); else Responder(c, new { ok = true, a = mensaje });
                break;
            }
            default: Error(c, 404, "Ruta desconocida."); break;
        }
    }

    // ---------------------------------------------------------------------------------------------------
    private static string Iso(DateTime utc) { return Historial.Iso(utc); }

    /// Proyección de una ocurrencia a lo que entiende la interfaz. La hora va ya en el uso horario del
    /// centro. Si se pide el estado, también dice si esa vuelta llegó a reproducirse.
    private object OcDto(Ocurrencia o, Datos d, DateTime ahora, bool conEstado) {
        // An occurrence whose audio is unknown shows "(sin audio)" but has audioFalta false.
        // audioFalta is true only for a known audio whose Estado is not "ok".
        Audio a = d.Audios.FirstOrDefault(x => x.Id == o.AudioId);
        string resultado = null, motivo = null;
        if (conEstado) {
            // The latest execution is the one with the greatest RealUtc. ISO timestamps sort
            // chronologically under ordinal comparison, and a null RealUtc counts as "" and sorts
            // first.
            Ejecucion e = historial.DeClave(o.Clave).OrderBy(x => x.RealUtc ?? "", StringComparer.Ordinal).LastOrDefault();
            if (e != null) { resultado = e.Resultado; motivo = e.Motivo; }
            else if (o.Tipo == "franja" && o.InicioUtc <= ahora && ahora < o.FinUtc) resultado = "Pendiente";
        }
        return new {
            clave = o.Clave, eventoId = o.EventoId, tipo = o.Tipo, nombre = o.Nombre,
            audioId = o.AudioId, audio = a == null ? "(sin audio)" : a.Nombre, audioFalta = a != null && a.Estado != "ok",
            hora = o.Hora, horaFin = o.HoraFin, inicioUtc = Iso(o.InicioUtc), finUtc = Iso(o.FinUtc),
            repeticiones = o.Repeticiones, intervalo = o.IntervaloSeg, origen = o.Origen, turno = o.Turno, coinciden = o.Coinciden,
            nota = o.Nota, resultado, motivo
        };
    }

    private object PlanDto(PlanDia p, DateTime ahora) {
        // A fresh snapshot is taken to resolve audio names for the occurrences.
        Datos d = almacen.Instantanea();
        return new {
            fecha = Planificador.Fecha(p.Fecha), fechaTexto = Textos.FechaLarga(p.Fecha),
            modo = p.Modo, mensaje = p.Mensaje, excepcion = p.ExcepcionNombre,
            ocurrencias = p.Ocurrencias.Select(o => OcDto(o, d, ahora, true)).ToList()
        };
    }

    private object Semana(DateTime ahora) {
        Datos d = almacen.Instantanea();
        TimeZoneInfo tz = ejecutor.Zona;
        DateTime hoy = ZonaHoraria.ALocal(ahora, tz).Date;
        // Steps back to Monday. DayOfWeek numbers Sunday as 0, so Sunday gives (0+6)%7 = 6 days
        // back, Wednesday gives (3+6)%7 = 2, and Monday gives 0.
        DateTime lunes = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));
        List<object> dias = new List<object>();
        for (int i = 0; i < 7; i++) {
            DateTime f = lunes.AddDays(i);
            // All seven days are planned from the same snapshot and zone, without execution state,
            // which keeps the week view consistent and avoids history lookups.
            PlanDia p = Planificador.PlanDe(d, f, tz);
            dias.Add(new {
                fecha = Planificador.Fecha(f), fechaTexto = Textos.FechaCorta(f), hoy = (f == hoy),
                modo = p.Modo, mensaje = p.Mensaje, excepcion = p.ExcepcionNombre,
                ocurrencias = p.Ocurrencias.Select(o => OcDto(o, d, ahora, false)).ToList()
            });
        }
        return new { lunes = Planificador.Fecha(lunes), dias };
    }

    private object Estado(DateTime ahora) {
        Datos d = almacen.Instantanea();
        // If the executor has no zone yet, the zone named in the settings is used.
        TimeZoneInfo tz = ejecutor.Zona ?? ZonaHoraria.Buscar(d.Ajustes.ZonaHoraria);
        DateTime local = ZonaHoraria.ALocal(ahora, tz);
        PlanDia hoy = Planificador.PlanDe(d, local.Date, tz);
        object siguiente = null; string cuando = null;
        // Searches today plus up to 14 more days and stops at the first day with an occurrence
        // starting after now, taking the first such occurrence in that plan's list order. Today's
        // plan is reused rather than recomputed.
        for (int i = 0; i < 15 && siguiente == null; i++) {
            DateTime f = local.Date.AddDays(i);
            PlanDia p = i == 0 ? hoy : Planificador.PlanDe(d, f, tz);
            Ocurrencia o = p.Ocurrencias.FirstOrDefault(x => x.InicioUtc > ahora);
            // Day 0 is labelled "Hoy", day 1 "Mañana", and later days with their long date.
            if (o != null) { siguiente = OcDto(o, d, ahora, false); cuando = i == 0 ? "Hoy" : (i == 1 ? "Mañana" : Textos.FechaLarga(f)); }
        }
        Ejecucion ultima = historial.Ultima();
        string err; bool emulado;
        Dispositivo disp = audio.Resolver(d.Ajustes, out err, out emulado);
        Permiso lic = Licencia.Actual;
        // Counts today's occurrences that have not started yet; the dia block puts this next to
        // the total.
        int pendientes = hoy.Ocurrencias.Count(o => o.InicioUtc > ahora);
        return new {
            hora = Iso(ahora), horaLocal = local.ToString("HH:mm:ss"), fechaLocal = Textos.FechaLarga(local), zona = d.Ajustes.ZonaHoraria,
            motor = new { vivo = (DateTime.UtcNow - ejecutor.UltimoPasoUtc).TotalSeconds < 5, version = AppInfo.Version, arranque = Iso(ejecutor.ArranqueUtc), equipo = Environment.MachineName, reloj = false },
            dia = new { modo = hoy.Modo, mensaje = hoy.Mensaje, excepcion = hoy.ExcepcionNombre, eventos = hoy.Ocurrencias.Count, pendientes },
            siguiente, cuando,
            ultima, ahora = ejecutor.Estado(), dispositivo = new { listo = disp != null, nombre = disp == null ? d.Ajustes.DispositivoNombre : disp.Nombre, emulado, error = err ?? ejecutor.UltimoErrorSalida, configurado = d.Ajustes.DispositivoNombre },
            licencia = LicDto(lic),
            avisos = new { audios = d.Audios.Count, sinAudio = d.Audios.Count(a => a.Estado != "ok"), faltan = d.Audios.Where(a => a.Estado != "ok").Select(a => a.Nombre).ToList() },
            eventos = d.Eventos.Count,
            soporte = new { empresa = "Soporte Técnico", web = "soporte.example", telefono = "000 000 000", movil = "000 000 001", email = "clientes@soporte.example" }
        };
    }

    private static object LicDto(Permiso p) {
        // Remaining days are floored: 2.7 days left gives 2, and an expiry half a day ago gives
        // -1. No expiry date gives null.
        int? dias = p.VenceUtc.HasValue ? (int?)Math.Floor((p.VenceUtc.Value - DateTime.UtcNow).TotalDays) : null;
        return new {
            estado = p.Estado.ToString(), mensaje = p.Mensaje, activo = Licencia.Permitido, sinConexion = p.SinConexion,
            modelo = p.Modelo,
            fechaFin = p.VenceUtc.HasValue ? p.VenceUtc.Value.ToLocalTime().ToString("dd/MM/yyyy") : null,
            diasRestantes = dias,
            hastaLocal = p.HastaUtc > DateTime.MinValue.AddDays(1) ? p.HastaUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : null,
            comprobado = p.ComprobadoUtc > DateTime.MinValue ? p.ComprobadoUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : null,
            instalacion = Licencia.InstallId, @base = "gestor-avisos"
        };
    }

    // ---------------------------------------------------------------------------------------------------
    private Evento EventoDe(Dictionary<string, object> b) {
        // Builds an Evento from a request body. Activo defaults to true when the key is absent,
        // and Repeticiones is at least 1.
        Evento e = new Evento {
            Id = Json.Str(b, "Id"), Tipo = Json.Str(b, "Tipo"), Nombre = Json.Str(b, "Nombre").Trim(), Dias = (int)Json.Num(b, "Dias"),
            Hora = Normalizar(Json.Str(b, "Hora")), HoraFin = Normalizar(Json.Str(b, "HoraFin")), AudioId = Json.Str(b, "AudioId"),
            Repeticiones = (int)Math.Max(1, Json.Num(b, "Repeticiones")), IntervaloSeg = (int)Json.Num(b, "IntervaloSeg"),
            Activo = !b.ContainsKey("Activo") || Json.Bool(b, "Activo"), Orden = (int)Json.Num(b, "Orden")
        };
        // A franja always has one repetition and no interval; any other type drops HoraFin. This
        // lets validation and overlap checks rely on these fields per type.
        if (e.Tipo == "franja") { e.Repeticiones = 1; e.IntervaloSeg = 0; } else e.HoraFin = "";
        return e;
    }
    private static string Normalizar(string h) {
        TimeSpan t;
        // A time that Planificador.LeerHora accepts is rewritten as two-digit hours and minutes,
        // so 9 hours 5 minutes becomes "09:05". Anything else is returned unchanged, and null
        // becomes "".
        return Planificador.LeerHora(h, out t) ? t.ToString("hh\\:mm") : (h ?? "");
    }

    private object Revisar(Evento e, Datos d, IEnumerable<Evento> otros, bool mismoDia, string diasTexto = null) {
        List<Observacion> obs = Validacion.Evento(e, d, mismoDia);
        // Overlaps are analyzed only when basic validation found no error, so a malformed event
        // produces its own errors instead of misleading conflicts.
        if (!obs.Any(o => o.Nivel == "error")) obs.AddRange(Solapamientos.Analizar(e, otros, d, mismoDia));
        Audio a = d.Audios.FirstOrDefault(x => x.Id == e.AudioId);
        // valido is false as soon as either stage yields an error-level observation; warnings and
        // info messages do not affect it.
        return new { texto = Textos.Resumen(e, a == null ? null : a.Nombre, diasTexto), observaciones = obs, valido = !obs.Any(o => o.Nivel == "error") };
    }

    private void Eventos(HttpListenerContext c, string m, string id, string accion, DateTime ahora) {
        Datos actual = almacen.Instantanea();
        // The event list is sorted by the Hora string (ordinal, which works for the "hh:mm" form)
        // and then by Orden.
        if (m == "GET") {
            Responder(c, actual.Eventos.OrderBy(e => e.Hora, StringComparer.Ordinal).ThenBy(e => e.Orden).Select(e => new {
                id = e.Id, tipo = e.Tipo, nombre = e.Nombre, dias = e.Dias, hora = e.Hora, horaFin = e.HoraFin, audioId = e.AudioId,
                repeticiones = e.Repeticiones, intervalo = e.IntervaloSeg, activo = e.Activo, orden = e.Orden, diasTexto = Textos.DiasTexto(e.Dias),
                resumen = Textos.Resumen(e, NombreAudio(actual, e.AudioId), null),
                audioFalta = actual.Audios.Any(a => a.Id == e.AudioId && a.Estado != "ok")
            }).ToList()); return;
        }
        // The "revisar" check must come before the generic POST branch, since both use POST; it
        // validates a draft without saving it.
        if (m == "POST" && id == "revisar") {
            Evento e = EventoDe(CuerpoJson(c));
            // The draft gets the Orden it would take when saved (the highest existing plus 1, or 1
            // if there are none), or keeps the stored event's Orden. This lets the overlap
            // analysis place it where the real save would.
            if (string.IsNullOrEmpty(e.Id)) e.Orden = actual.Eventos.Count == 0 ? 1 : actual.Eventos.Max(x => x.Orden) + 1;
            else { Evento previo = actual.Eventos.FirstOrDefault(x => x.Id == e.Id); if (previo != null) e.Orden = previo.Orden; }
            Responder(c, Revisar(e, actual, actual.Eventos, false)); return;
        }
        if (m == "POST" && accion == "duplicar") {
            // The copy gets a new 12-character id, " (copia)" appended to its name, the next
            // Orden, and a start from now, and it starts inactive so it never fires twice
            // alongside its source. A missing source becomes a 400.
            Evento nuevo = almacen.Cambiar(d => { Evento src = d.Eventos.FirstOrDefault(e => e.Id == id); if (src == null) throw new InvalidDataException("Ese evento ya no existe."); Evento copia = src.Clonar(); copia.Id = Guid.NewGuid().ToString("N").Substring(0, 12); copia.Nombre = src.Nombre + " (copia)"; copia.Orden = d.Eventos.Max(e => e.Orden) + 1; copia.VigenteDesdeUtc = Iso(ahora); copia.Activo = false; d.Eventos.Add(copia); return copia; });
            Registro.Info("Evento duplicado: " + nuevo.Nombre); Responder(c, new { ok = true, id = nuevo.Id }); return;
        }
        // Swaps Orden with the previous "aviso" at the same Hora. For orders 3 and 5, moving up
        // the second gives 5 and 3. If the event is first, missing, or not an aviso, nothing
        // changes.
        if (m == "POST" && accion == "subir") { almacen.Cambiar(d => { Evento e = d.Eventos.FirstOrDefault(x => x.Id == id); if (e == null) return 0; var lista = d.Eventos.Where(x => x.Hora == e.Hora && x.Tipo == "aviso").OrderBy(x => x.Orden).ToList(); int i = lista.IndexOf(e); if (i > 0) { int tmp = lista[i - 1].Orden; lista[i - 1].Orden = e.Orden; e.Orden = tmp; } return 0; }); Responder(c, new { ok = true }); return; }
        if (m == "POST" && accion == "activar") {
            Dictionary<string, object> b = CuerpoJson(c);
            // An unknown id is ignored. VigenteDesdeUtc is reset to now even if Activo did not
            // actually change.
            almacen.Cambiar(d => { Evento e = d.Eventos.FirstOrDefault(x => x.Id == id); if (e != null) { e.Activo = Json.Bool(b, "Activo"); e.VigenteDesdeUtc = Iso(ahora); } return 0; });
            Responder(c, new { ok = true }); return;
        }
        if (m == "POST" || m == "PUT") {
            Evento e = EventoDe(CuerpoJson(c));
            bool nuevo = string.IsNullOrEmpty(e.Id);
            // Validation and overlap checks run against the snapshot taken at the start of the
            // request, before Cambiar applies the change; the first error found is returned as a
            // 400.
            List<Observacion> obs = Validacion.Evento(e, actual, false);
            if (obs.Any(o => o.Nivel == "error")) { Error(c, 400, obs.First(o => o.Nivel == "error").Texto); return; }
            List<Observacion> sol = Solapamientos.Analizar(e, actual.Eventos, actual, false).Where(o => o.Nivel == "error").ToList();
            if (sol.Count > 0) { Error(c, 400, sol[0].Texto); return; }
            Evento g = almacen.Cambiar(d => {
                // A new event gets a 12-character id, the next Orden (1 when the list is empty)
                // and a start from now.
                if (nuevo) { e.Id = Guid.NewGuid().ToString("N").Substring(0, 12); e.Orden = d.Eventos.Count == 0 ? 1 : d.Eventos.Max(x => x.Orden) + 1; e.VigenteDesdeUtc = Iso(ahora); d.Eventos.Add(e); return e; }
                Evento viejo = d.Eventos.FirstOrDefault(o => o.Id == e.Id);
                // This covers an edit whose event was deleted between the snapshot and the write;
                // it becomes a 400 through Atender.
                if (viejo == null) throw new InvalidDataException("Ese evento ya no existe (¿lo ha borrado otra persona?).");
                // Si cambia la hora, días o tipo, el cambio aplica a partir de ahora.
                bool cambia = viejo.Hora != e.Hora || viejo.Dias != e.Dias || viejo.Tipo != e.Tipo;
                // The stored Orden always wins over the one sent. The start moment moves to now
                // only when hora, días or tipo change, so renaming or changing the audio keeps the
                // existing start.
                e.Orden = viejo.Orden; e.VigenteDesdeUtc = cambia ? Iso(ahora) : viejo.VigenteDesdeUtc;
                // The whole record is replaced in place, so the list position is preserved.
                d.Eventos[d.Eventos.IndexOf(viejo)] = e; return e;
            });
            Registro.Info((nuevo ? "Evento creado: " : "Evento modificado: ") + Textos.Resumen(g, NombreAudio(actual, g.AudioId), null));
            Responder(c, new { ok = true, g.Id }); return;
        }
        if (m == "DELETE") {
            // Every event with that id is removed; deleting an unknown id still answers ok.
            almacen.Cambiar(d => d.Eventos.RemoveAll(e => e.Id == id)); Registro.Info("Evento borrado: " + id); Responder(c, new { ok = true }); return;
        }
        Error(c, 405, "Operación no permitida.");
    }

    private static string NombreAudio(Datos d, string id) { Audio a = d.Audios.FirstOrDefault(x => x.Id == id); return a == null ? null : a.Nombre; }

    /// <summary>
    /// Result of RevisarExcepcion: the observations, whether none of them is an error, and a
    /// before-and-after preview of the first day.
    /// </summary>
    private class RevisionExc { public List<Observacion> Observaciones; public bool Valido; public object Vista; }

    private Excepcion ExcepcionDe(Dictionary<string, object> b) {
        Excepcion x = new Excepcion {
            Id = Json.Str(b, "Id"), Nombre = Json.Str(b, "Nombre").Trim(), Tipo = Json.Str(b, "Tipo"),
            Desde = Json.Str(b, "Desde"), Hasta = Json.Str(b, "Hasta")
        };
        // An empty Hasta makes the exception a single day.
        if (string.IsNullOrEmpty(x.Hasta)) x.Hasta = x.Desde;
        object e;
        if (b.TryGetValue("Eventos", out e) && e is ArrayList) {
            int orden = 1;
            foreach (object o in (ArrayList)e) {
                // Each element of Eventos must be a JSON object. Events without an id get a
                // 10-character one, are numbered 1, 2, 3… in the order sent, and apply on every
                // day of the week.
                Evento ev = EventoDe((Dictionary<string, object>)o);
                if (string.IsNullOrEmpty(ev.Id)) ev.Id = Guid.NewGuid().ToString("N").Substring(0, 10);
                ev.Orden = orden++; ev.Dias = Dias.Todos;     // una excepción concreta se da todos los días
                x.Eventos.Add(ev);
            }
        }
        // The events are dropped after parsing, so a "cancelar" never stores any even if some were
        // sent.
        if (x.Tipo == "cancelar") x.Eventos.Clear();   // cancelado es cancelado
        return x;
    }

    private RevisionExc RevisarExcepcion(Excepcion x, Datos d) {
        List<Observacion> o = new List<Observacion>();
        // Only "cancelar", "sustituir" and "extra" are accepted as types.
        if (x.Tipo != "cancelar" && x.Tipo != "sustituir" && x.Tipo != "extra")
            o.Add(new Observacion("error", "Elige qué quieres hacer ese día."));
        DateTime desde, hasta;
        if (!Planificador.LeerFecha(x.Desde, out desde)) o.Add(new Observacion("error", "Elige la fecha."));
        // An unreadable Hasta falls back to Desde, which keeps the range at one day.
        if (!Planificador.LeerFecha(x.Hasta, out hasta)) hasta = desde;
        if (hasta < desde) o.Add(new Observacion("error", "La fecha final es anterior a la inicial."));
        // Ranges longer than 366 days are rejected; a 366-day span is still allowed.
        if ((hasta - desde).TotalDays > 366) o.Add(new Observacion("error", "Como máximo, un año seguido."));
        if (string.IsNullOrWhiteSpace(x.Nombre)) o.Add(new Observacion("error", "Ponle un nombre (por ejemplo «Día de Andalucía»)."));
        if (x.Tipo != "cancelar" && x.Eventos.Count == 0) o.Add(new Observacion("error", x.Tipo == "extra" ? "Añade el aviso extraordinario." : "Añade al menos un aviso o música al horario especial."));
        foreach (Evento e in x.Eventos) {
            // Each event's observations are prefixed with its name, or its time if it has none, so
            // the user can tell which event they refer to.
            foreach (Observacion v in Validacion.Evento(e, d, true))
                o.Add(new Observacion(v.Nivel, "«" + (e.Nombre == "" ? e.Hora : e.Nombre) + "»: " + v.Texto));
            // Dentro de ese día solo importan los conflictos de verdad.
            foreach (Observacion s in Solapamientos.Analizar(e, x.Eventos.Where(y => !ReferenceEquals(y, e)), d, true))
                if (s.Nivel != "info") o.Add(s);
        }
        // The preview works on a deep copy made by a JSON round trip. Any stored version of this
        // exception is removed from the copy and the candidate is added, so the live snapshot is
        // never touched.
        Datos td = Json.Leer<Datos>(Json.Escribir(d)); td.Excepciones.RemoveAll(y => y.Id == x.Id);
        Excepcion nueva = Json.Leer<Excepcion>(Json.Escribir(x));
        if (string.IsNullOrEmpty(nueva.Id)) nueva.Id = "nueva";
        nueva.Creado = "9999";
        td.Excepciones.Add(nueva);
        object vista = null;
        if (Planificador.LeerFecha(x.Desde, out desde)) {
            // Only the first day of the range is previewed: pd is that day with the candidate
            // applied, and pb is the same day without it.
            PlanDia pd = Planificador.PlanDe(td, desde, ejecutor.Zona);
            PlanDia pb = Planificador.PlanDe(d.Excepciones.Any(y => y.Id == x.Id) ? QuitarExc(d, x.Id) : d, desde, ejecutor.Zona);
            vista = new {
                fecha = Textos.FechaLarga(desde), mensaje = pd.Mensaje, modo = pd.Modo,
                dias = (int)((hasta < desde ? desde : hasta) - desde).TotalDays + 1,
                conExcepcion = pd.Ocurrencias.Select(oc => new { oc.Hora, oc.HoraFin, oc.Tipo, oc.Nombre, audio = NombreAudio(d, oc.AudioId) ?? "(sin audio)", oc.Repeticiones, oc.Turno, oc.Coinciden }).ToList(),
                sin = pb.Ocurrencias.Select(oc => new { oc.Hora, oc.HoraFin, oc.Tipo, oc.Nombre }).ToList()
            };
        }
        return new RevisionExc { Observaciones = o, Valido = !o.Any(x2 => x2.Nivel == "error"), Vista = vista };
    }
    /// <summary>
    /// Works on a JSON-round-tripped copy so the snapshot from almacen stays unchanged.
    /// </summary>
    private static Datos QuitarExc(Datos d, string id) { Datos c = Json.Leer<Datos>(Json.Escribir(d)); c.Excepciones.RemoveAll(x => x.Id == id); return c; }

    private void Excepciones(HttpListenerContext c, string m, string id, string accion, DateTime ahora) {
        Datos d = almacen.Instantanea();
        if (m == "GET") {
            DateTime hoy = ZonaHoraria.ALocal(ahora, ejecutor.Zona).Date;
            // Exceptions are listed by the Desde string. pasada means the last day is before
            // today; enCurso means today lies within the range, both judged in the centre's time
            // zone.
            Responder(c, d.Excepciones.OrderBy(x => x.Desde, StringComparer.Ordinal).Select(x => {
                DateTime a; Planificador.LeerFecha(x.Desde, out a);
                                // A missing or unreadable Hasta treats the exception as a single
                                // day.
                                DateTime z; if (!Planificador.LeerFecha(x.Hasta, out z)) z = a;
                return new { id = x.Id, nombre = x.Nombre, tipo = x.Tipo, desde = x.Desde, hasta = x.Hasta, eventos = x.Eventos, pasada = (z < hoy), enCurso = (a <= hoy && hoy <= z),
                    texto = (a == z ? Textos.FechaLarga(a) : "Del " + a.ToString("d 'de' MMMM", Textos.Es) + " al " + z.ToString("d 'de' MMMM 'de' yyyy", Textos.Es)) };
            }).ToList()); return;
        }
        if (m == "POST" && id == "revisar") { Responder(c, RevisarExcepcion(ExcepcionDe(CuerpoJson(c)), d)); return; }
        if (m == "POST" || m == "PUT") {
            Excepcion x = ExcepcionDe(CuerpoJson(c));
            // The full review is rerun against the snapshot, and the save is rejected with its
            // first error.
            Observacion e = RevisarExcepcion(x, d).Observaciones.FirstOrDefault(o => o.Nivel == "error");
            if (e != null) { Error(c, 400, e.Texto); return; }
            bool nuevo = string.IsNullOrEmpty(x.Id);
            almacen.Cambiar(dd => {
                // Inside the write, Creado and every contained event's start are set to now, so
                // edited exceptions also restart from this moment.
                x.Creado = Iso(ahora);
                foreach (Evento ev in x.Eventos) ev.VigenteDesdeUtc = Iso(ahora);
                if (nuevo) { x.Id = Guid.NewGuid().ToString("N").Substring(0, 12); dd.Excepciones.Add(x); }
                else {
                    // An edit replaces the stored exception wholesale; if it has been deleted in
                    // the meantime, a 400 is returned.
                    int i = dd.Excepciones.FindIndex(z => z.Id == x.Id);
                    if (i < 0) throw new InvalidDataException("Esa excepción ya no existe.");
                    dd.Excepciones[i] = x;
                }
                return 0;
            });
            Registro.Info((nuevo ? "Excepción creada: " : "Excepción modificada: ") + x.Nombre + " (" + x.Tipo + " " + x.Desde + "→" + x.Hasta + ")");
            Responder(c, new { ok = true, x.Id }); return;
        }
        // Delete answers ok whether or not the id existed.
        if (m == "DELETE") { almacen.Cambiar(dd => dd.Excepciones.RemoveAll(x => x.Id == id)); Responder(c, new { ok = true }); return; }
        Error(c, 405, "Operación no permitida.");
    }

    private void Audios(HttpListenerContext c, string m, string id, string accion) {
        Datos d = almacen.Instantanea();
        if (m == "GET" && id == "") {
            // Each audio is listed with the places that use it, as reported by Biblioteca.UsadoEn,
            // so the interface can warn before deleting.
            Responder(c, d.Audios.OrderBy(a => a.Nombre).Select(a => new { id = a.Id, nombre = a.Nombre, duracion = a.DuracionMs, bytes = a.Bytes, importado = a.Importado, estado = a.Estado, motivo = a.Motivo, usadoEn = Biblioteca.UsadoEn(d, a.Id) }).ToList()); return;
        }
        if (m == "GET" && accion == "archivo") {
            Audio a = d.Audios.FirstOrDefault(x => x.Id == id); if (a == null) { Error(c, 404, "No existe."); return; }
            // The file lives under Rutas.Audios with its stored Archivo name. A known record whose
            // file has disappeared gets a 404 of its own.
            string ruta = Path.Combine(Rutas.Audios, a.Archivo); if (!File.Exists(ruta)) { Error(c, 404, "Falta el fichero."); return; }
            string ext = Path.GetExtension(ruta).ToLowerInvariant();
            // The content type follows the file extension, and anything unlisted is sent as
            // audio/mpeg.
            string tipo = ext == ".m4a" ? "audio/mp4" : ext == ".aac" ? "audio/aac" : ext == ".wav" ? "audio/wav" : ext == ".flac" ? "audio/flac" : ext == ".wma" ? "audio/x-ms-wma" : "audio/mpeg";
            Enviar(c, 200, tipo, File.ReadAllBytes(ruta));
            return;
        }
        if (m == "POST" && id == "") {
            // The client URL-encodes the original file name in X-Nombre; without that header, the
            // name "audio.mp3" is used. The raw request body is the file itself.
            string nombre = Uri.UnescapeDataString(c.Request.Headers["X-Nombre"] ?? "audio.mp3");
            Audio a = Biblioteca.Importar(almacen, nombre, Cuerpo(c));
            Responder(c, new { ok = true, id = a.Id, nombre = a.Nombre, duracion = a.DuracionMs }); return;
        }
        if (m == "POST" && accion == "renombrar") {
            Dictionary<string, object> b = CuerpoJson(c);
            string n = Json.Str(b, "Nombre").Trim();
            if (n == "") { Error(c, 400, "Escribe un nombre."); return; }
            // A name without ".mp3" gets it appended, so "Timbre" becomes "Timbre.mp3". An unknown
            // id is ignored.
            if (!n.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)) n += ".mp3";
            almacen.Cambiar(dd => { Audio a = dd.Audios.FirstOrDefault(x => x.Id == id); if (a != null) a.Nombre = n; return 0; });
            Responder(c, new { ok = true }); return;
        }
        if (m == "DELETE") {
            List<string> donde = Biblioteca.UsadoEn(d, id);
            // Deletion is refused with 409 while the audio is in use, and the answer lists where
            // it is used.
            if (donde.Count > 0) { Responder(c, new { ok = false, mensaje = "No se puede eliminar: se usa en " + donde.Count + (donde.Count == 1 ? " sitio." : " sitios."), usadoEn = donde }, 409); return; }
            Audio a = d.Audios.FirstOrDefault(x => x.Id == id);
            almacen.Cambiar(dd => dd.Audios.RemoveAll(z => z.Id == id));
            // The record is removed first; a failure to delete the file afterwards is ignored.
            if (a != null) { try { File.Delete(Path.Combine(Rutas.Audios, a.Archivo)); } catch { } }
            Responder(c, new { ok = true }); return;
        }
        Error(c, 405, "Operación no permitida.");
    }

    // ---------------------------------------------------------------------------------------------------

    private void HistorialRuta(HttpListenerContext c, DateTime ahora) {
        NameValueCollection q = c.Request.QueryString;
        TimeZoneInfo tz = ejecutor.Zona;
        DateTime dDesde, dHasta;
        DateTime hoy = ZonaHoraria.ALocal(ahora, tz).Date;
        // The default range is the last seven local days including today: from hoy-6 to hoy.
        if (!Planificador.LeerFecha(q["desde"], out dDesde)) dDesde = hoy.AddDays(-6);
        if (!Planificador.LeerFecha(q["hasta"], out dHasta)) dHasta = hoy;
        // Las fechas se piden en hora del centro; para compararlas contra las marcas (que están en
        // UTC) se convierten los límites del día.
        string hint1, hint2;
        // The end bound is the start of the day after dHasta, so the whole last day is included.
        // Both bounds are converted from the centre's time zone to UTC before querying.
        DateTime desde = ZonaHoraria.AUtc(dDesde, tz, out hint1), hasta = ZonaHoraria.AUtc(dHasta.AddDays(1), tz, out hint2);
        List<Ejecucion> es = historial.Lista(desde, hasta);
        string res = q["resultado"];
        // The resultado filter requires an exact match; an absent or empty filter keeps every
        // entry.
        if (!string.IsNullOrEmpty(res)) es = es.Where(x => x.Resultado == res).ToList();
        if (q["formato"] == "csv") {
            // The CSV starts with a byte-order mark and uses semicolons and CRLF line breaks.
            // Every field is quoted, inner double quotes become apostrophes, and nulls become "".
            StringBuilder csv = new StringBuilder("\uFEFFPrevista;Real;Fin;Nombre;Tipo;Audio;Dispositivo;Resultado;Motivo\r\n");
            // The type column reads "Prueba" for tests, "Manual" for manual plays, and otherwise
            // the recorded Tipo.
            foreach (Ejecucion e in es) csv.Append(string.Join(";", new[] { L(e.PrevistaUtc, tz), L(e.RealUtc, tz), L(e.FinUtc, tz), e.Nombre, e.EsPrueba ? "Prueba" : (e.EsManual ? "Manual" : e.Tipo), e.Audio, e.Dispositivo, e.Resultado, e.Motivo }.Select(s => "\"" + (s ?? "").Replace("\"", "'") + "\"")) + "\r\n");
            Enviar(c, 200, "text/csv; charset=utf-8", Encoding.UTF8.GetBytes(csv.ToString()), "historial-avisos-" + Planificador.Fecha(dDesde) + "_" + Planificador.Fecha(dHasta) + ".csv");
            return;
        }
        // The JSON answer keeps only the first 2000 entries in the order historial.Lista returns
        // them; the CSV has no such cap.
        Responder(c, new { desde = Planificador.Fecha(dDesde), hasta = Planificador.Fecha(dHasta), lineas = es.Take(2000).Select(e => new { e.Id, e.Nombre, tipo = e.Tipo, e.Audio, e.Dispositivo, e.Resultado, e.Motivo, esPrueba = e.EsPrueba, esManual = e.EsManual, e.Repeticiones, prevista = L(e.PrevistaUtc, tz), real = L(e.RealUtc, tz), fin = L(e.FinUtc, tz) }).ToList() });
    }

    private static string L(string isoUtc, TimeZoneInfo tz) {
        DateTime u;
        // The stored text is parsed as UTC; null, empty or unparsable text yields "".
        if (string.IsNullOrEmpty(isoUtc) || !DateTime.TryParse(isoUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out u)) return "";
        return ZonaHoraria.ALocal(u, tz).ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
    }

    private void AjustesRuta(HttpListenerContext c, string m) {
        // GET returns the stored settings object as is. Any other method updates only the keys
        // present in the body.
        if (m == "GET") { Responder(c, almacen.Instantanea().Ajustes); return; }
        Dictionary<string, object> b = CuerpoJson(c);
        almacen.Cambiar(d => {
            Ajustes a = d.Ajustes;
            // The device name is stored together with the id, so the status view can show the
            // configured name even when the device is not found.
            if (b.ContainsKey("DispositivoId")) { a.DispositivoId = Json.Str(b, "DispositivoId"); a.DispositivoNombre = Json.Str(b, "DispositivoNombre"); }
                        if (b.ContainsKey("CambioAutomaticoSalida")) a.CambioAutomaticoSalida = Json.Bool(b, "CambioAutomaticoSalida");
            // The tolerance is clamped to 0–120 and the volume (below) to 0–100: 150 becomes 120,
            // and -5 becomes 0.
            if (b.ContainsKey("ToleranciaMin")) { a.ToleranciaMin = (int)Math.Max(0, Math.Min(120, Json.Num(b, "ToleranciaMin"))); }
            if (b.ContainsKey("ImpedirSuspension")) a.ImpedirSuspension = Json.Bool(b, "ImpedirSuspension");
            if (b.ContainsKey("Volumen")) { a.Volumen = (int)Math.Max(0, Math.Min(100, Json.Num(b, "Volumen"))); }
            if (b.ContainsKey("NombreCentro")) { a.NombreCentro = Json.Str(b, "NombreCentro").Trim(); }
            // A zone that is not in ZonaHoraria.Disponibles is ignored without an error, and the
            // previous zone stays.
            if (b.ContainsKey("ZonaHoraria")) { string z = Json.Str(b, "ZonaHoraria"); if (ZonaHoraria.Disponibles.Contains(z)) a.ZonaHoraria = z; }
            return 0;
        });
        Registro.Info("Ajustes guardados.");
        Responder(c, new { ok = true });
    }

    private void LicenciaRuta(HttpListenerContext c, string m, string accion) {
        // Any method other than GET acts on the licence according to the path segment.
        if (m == "GET") { Responder(c, LicDto(Licencia.Actual)); return; }
        string e = null;
        if (accion == "activar") e = Licencia.Activar(Json.Str(CuerpoJson(c), "Clave"));
        else if (accion == "liberar") e = Licencia.Liberar();
        else if (accion == "comprobar") Licencia.Comprobar();
        if (e != null) { Error(c, 400, e); return; }
        Responder(c, new { ok = true, licencia = LicDto(Licencia.Actual) });
    }
}
}
