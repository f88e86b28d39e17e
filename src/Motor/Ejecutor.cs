using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GestorAvisos.Motor.Sonido;

namespace GestorAvisos.Motor;

/// <summary>Una reproducción pendiente o sonando.</summary>
public class EnCola
{
    public Ejecucion Fila = null!;      // registro del historial
    public string? Archivo;             // ruta física del audio
    public string AudioNombre = "";
    public int Repeticiones;
    public int IntervaloSeg;
    public bool Manual;
}

/// <summary>
/// Planifica, decide y emite. Es el corazón del motor: convierte el plan del día en
/// reproducciones reales, respeta la tolerancia, evita repetir tras un reinicio y
/// reanuda las franjas a mitad.
///
/// El bucle llama a <see cref="Paso"/>. Todo el estado vive bajo el mismo cerrojo.
/// </summary>
public class Ejecutor
{
    private readonly object cerrojo = new();
    private readonly Almacen almacen;
    private readonly Historial historial;
    private readonly ISalidaAudio audio;
    private readonly Func<bool> licenciaOk;
    private readonly Func<string> licenciaMotivo;

    private Datos datos = null!;
    private long revision = -1;
    private DateTime fechaPlan = DateTime.MinValue;
    private PlanDia plan = null!;
    private TimeZoneInfo tz = TimeZoneInfo.Utc;

    private EnCola? sonando;
    private readonly LinkedList<EnCola> cola = new();

    // Franja de música en curso.
    private Ejecucion? musica;
    private DateTime musicaFinUtc;
    private string? musicaClave;
    private readonly HashSet<string> franjasDetenidas = new();   // el usuario paró a mano
    private DateTime reintentoMusica = DateTime.MinValue;

    public DateTime ArranqueUtc { get; private set; }
    public string? UltimoErrorSalida { get; private set; }
    public DateTime UltimoPasoUtc { get; private set; }

    public Ejecutor(Almacen a, Historial h, ISalidaAudio s, Func<bool> licenciaOk, Func<string> licenciaMotivo)
    {
        almacen = a; historial = h; audio = s;
        this.licenciaOk = licenciaOk; this.licenciaMotivo = licenciaMotivo;
    }

    /// <summary>Al arrancar, cualquier ejecución que quedara abierta se cierra como
    /// «Interrumpido»: sabemos que no siguió (el proceso no existía) y no se repetirá.</summary>
    public void Arrancar(DateTime ahoraUtc)
    {
        ArranqueUtc = ahoraUtc;
        int n = historial.CerrarPendientes(ahoraUtc);
        if (n > 0) Registro.Aviso($"{n} ejecución(es) quedaron a medias por un cierre inesperado: anotadas como «Interrumpido».");
    }

    public string? Archivo(string audioId)
    {
        var a = datos == null ? null : datos.Audios.FirstOrDefault(x => x.Id == audioId);
        return a == null ? null : System.IO.Path.Combine(Rutas.Audios, a.Archivo);
    }

    private void Recargar(DateTime ahoraUtc)
    {
        if (almacen.Revision != revision)
        {
            datos = almacen.Instantanea();
            revision = datos.Revision;
            tz = ZonaHoraria.Buscar(datos.Ajustes.ZonaHoraria);
            audio.Volumen = Math.Max(0, Math.Min(100, datos.Ajustes.Volumen)) / 100f;
            fechaPlan = DateTime.MinValue;   // cambió el programa: hay que replanificar hoy
        }
        var hoy = ZonaHoraria.ALocal(ahoraUtc, tz).Date;
        if (hoy != fechaPlan)
        {
            plan = Planificador.PlanDe(datos, hoy, tz);
            fechaPlan = hoy;
        }
    }

    /// <summary>Plan del día en curso (para el panel de Estado). No toca nada: se llama
    /// desde otro hilo y solo copia referencias.</summary>
    public PlanDia? PlanHoy { get { lock (cerrojo) return plan; } }
    public Datos? DatosActuales { get { lock (cerrojo) return datos; } }
    public TimeZoneInfo Zona { get { lock (cerrojo) return tz; } }

    private static DateTime Utc(string iso)
        => DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : DateTime.MinValue;

    /// <summary>Fila de historial a partir de la ocurrencia; si no se indica Id, se usa la clave.</summary>
    private Ejecucion Fila(Ocurrencia o, string? id = null)
    {
        var a = datos.Audios.FirstOrDefault(x => x.Id == o.AudioId);
        return new Ejecucion
        {
            Id = id ?? o.Clave, Clave = o.Clave, EventoId = o.EventoId,
            Nombre = o.Nombre, Tipo = o.Tipo,
            PrevistaUtc = Historial.Iso(o.InicioUtc),
            Audio = a == null ? "(audio borrado)" : a.Nombre,
            Repeticiones = o.Repeticiones,
        };
    }

    /// <summary>Un tic del reloj.</summary>
    public void Paso(DateTime ahoraUtc)
    {
        lock (cerrojo)
        {
            UltimoPasoUtc = ahoraUtc;
            Recargar(ahoraUtc);
            var tolerancia = TimeSpan.FromMinutes(Math.Max(0, datos.Ajustes.ToleranciaMin));
            bool lic = licenciaOk();

            // --- Avisos puntuales: la tolerancia manda aunque el motor lleve horas sin
            // mirar. Vencida sin lanzar, se anota el porqué y NUNCA se emite luego.
            foreach (var o in plan.Ocurrencias.Where(x => x.Tipo == "aviso" && x.InicioUtc <= ahoraUtc))
            {
                if (historial.Existe(o.Clave)) continue;

                // Nacía tras su hora: no retroacumular al guardar el programa.
                var nacida = Utc(o.VigenteDesdeUtc);
                if (nacida != DateTime.MinValue && o.InicioUtc < nacida) continue;

                var retraso = ahoraUtc - o.InicioUtc;
                var fila = Fila(o);
                if (!lic)
                {
                    // Sin licencia válida: se anota el porqué y no sonará luego.
                    fila.Resultado = "Omitido";
                    fila.Motivo = "No sonó porque no hay una licencia válida: " + licenciaMotivo();
                    historial.Reclamar(fila);
                }
                else if (retraso > tolerancia)
                {
                    fila.Resultado = "Omitido";
                    fila.Motivo = "No sonó a su hora (el equipo estaba apagado o suspendido, o el motor parado). " +
                                  $"Llegó {Minutos(retraso)} tarde y la tolerancia es de {datos.Ajustes.ToleranciaMin} min.";
                    historial.Reclamar(fila);
                }
                else
                {
                    fila.Resultado = "EnCola";
                    if (retraso.TotalSeconds > 5)
                        fila.Motivo = "Suena con " + Minutos(retraso) + " de retraso (dentro de la tolerancia).";
                    // Reclamar puede fallar si otra instancia del programa se ha adelantado:
                    // a la cola solo va lo que esta instancia ha conseguido apuntar.
                    if (historial.Reclamar(fila))
                        cola.AddLast(new EnCola { Fila = fila, Archivo = Archivo(o.AudioId), AudioNombre = fila.Audio,
                            Repeticiones = o.Repeticiones, IntervaloSeg = o.IntervaloSeg });
                }
            }

            // --- Lo que está sonando: ¿ha terminado?
            if (sonando != null)
            {
                var est = audio.Aviso;
                if (est == EstadoAviso.Terminado || est == EstadoAviso.Fallido || est == EstadoAviso.Ninguno)
                {
                    var f = sonando.Fila;
                    f.FinUtc = Historial.Iso(ahoraUtc);
                    if (est == EstadoAviso.Fallido) { f.Resultado = "Fallido"; f.Motivo = audio.ErrorAviso ?? "La salida de audio falló."; UltimoErrorSalida = f.Motivo; }
                    else f.Resultado = "Completado";
                    historial.Guardar(f);
                    sonando = null;
                }
            }

            // --- Si está libre, toca el siguiente de la cola.
            if (sonando == null && cola.Count > 0)
            {
                var q = cola.First!.Value;
                cola.RemoveFirst();
                Emitir(q, ahoraUtc);
            }

            // --- Franja de música.
            Franja(ahoraUtc, lic);

            audio.Mantenimiento();
        }
    }

    private void Emitir(EnCola q, DateTime ahoraUtc)
    {
        var f = q.Fila;
        f.RealUtc = Historial.Iso(ahoraUtc);
        if (q.Archivo == null || !System.IO.File.Exists(q.Archivo))
        {
            f.Resultado = "Fallido"; f.FinUtc = f.RealUtc;
            f.Motivo = $"El audio «{q.AudioNombre}» no está en la biblioteca (borrado o dañado). Vuelve a importarlo en Audios.";
            historial.Guardar(f);
            return;
        }
        var dispositivo = audio.Resolver(datos.Ajustes, out string? error, out bool alternativa);
        if (dispositivo == null)
        {
            f.Resultado = "Fallido"; f.FinUtc = f.RealUtc; f.Motivo = error!;
            UltimoErrorSalida = error;
            historial.Guardar(f);
            Registro.Error($"Aviso «{f.Nombre}» no emitido: {error}", null);
            return;
        }
        try
        {
            audio.IniciarAviso(q.Archivo, q.Repeticiones, q.IntervaloSeg, dispositivo);
            f.Dispositivo = dispositivo.Nombre + (alternativa ? " (salida alternativa)" : "");
            f.Resultado = "EnCurso";
            historial.Guardar(f);
            sonando = q;
            UltimoErrorSalida = null;
            Registro.Info($"Suena «{f.Nombre}» ({q.AudioNombre}) por {dispositivo.Nombre}" + (f.EsPrueba ? " [PRUEBA]" : f.EsManual ? " [MANUAL]" : ""));
        }
        catch (Exception ex)
        {
            f.Resultado = "Fallido"; f.FinUtc = f.RealUtc; f.Motivo = "No se pudo reproducir: " + ex.Message;
            historial.Guardar(f);
            Registro.Error("Error al reproducir «" + f.Nombre + "»", ex);
        }
    }

    private void Franja(DateTime ahoraUtc, bool lic)
    {
        // --- Comprobar la que suena.
        if (musica != null)
        {
            // El evento puede editarse mientras suena: se busca la ocurrencia por clave y,
            // si ya no está, la de ese mismo evento que cubre este momento, para actualizar el fin.
            var actual = plan.Ocurrencias.FirstOrDefault(o => o.Clave == musicaClave)
                     ?? plan.Ocurrencias.FirstOrDefault(o => o.Tipo == "franja" && o.EventoId == musica.EventoId
                                                             && o.InicioUtc <= ahoraUtc && ahoraUtc < o.FinUtc);
            if (actual != null) musicaFinUtc = actual.FinUtc;

            var err = audio.ErrorMusica;
            if (err != null)
            {
                // La salida de música ha fallado: se anota y se reintenta en 30 s.
                musica.Resultado = "Fallido"; musica.Motivo = err;
                musica.FinUtc = Historial.Iso(ahoraUtc);
                historial.Guardar(musica);
                audio.DetenerMusica();
                musica = null;
                UltimoErrorSalida = err;
                reintentoMusica = ahoraUtc.AddSeconds(30);
            }
            else if (ahoraUtc >= musicaFinUtc.AddSeconds(-2) || !lic)
            {
                audio.DetenerMusica();
                musica.FinUtc = Historial.Iso(ahoraUtc);
                musica.Resultado = lic ? "Completado" : "Interrumpido";
                if (!lic) musica.Motivo = "Parada: la licencia ha dejado de ser válida.";
                historial.Guardar(musica);
                musica = null;
            }
        }

        if (musica != null) return;   // el reintento no compite con lo que aún está sonando

        var f = plan.Ocurrencias.FirstOrDefault(o => o.Tipo == "franja" && o.InicioUtc <= ahoraUtc && ahoraUtc < o.FinUtc);
        if (f == null || franjasDetenidas.Contains(f.Clave) || ahoraUtc < reintentoMusica) return;

        // Franja que acabó antes de existir el evento: no se recupera.
        var nacida = Utc(f.VigenteDesdeUtc);
        if (nacida != DateTime.MinValue && f.FinUtc <= nacida) return;

        var previo = historial.DeClave(f.Clave);
        if (previo.Any(p => p.Resultado == "Completado" || (p.Resultado == "Interrumpido" && p.Motivo.StartsWith("Detenida por el usuario"))))
            return;

        if (!lic)
        {
            // Una sola fila por franja.
            if (previo.Count == 0)
            {
                var o = Fila(f, f.Clave + "#1");
                o.Resultado = "Omitido";
                o.Motivo = "No sonó porque no hay una licencia válida: " + licenciaMotivo();
                historial.ReclamarId(o);
            }
            return;
        }

        // --- (Re)arrancar.
        var e = Fila(f, f.Clave + "#" + (previo.Count + 1));
        e.RealUtc = Historial.Iso(ahoraUtc);
        if (previo.Count > 0 || ahoraUtc - f.InicioUtc > TimeSpan.FromSeconds(30))
            e.Motivo = previo.Count > 0
                ? "Se reanuda tras " + (previo.Last().Resultado == "Fallido" ? "un fallo de la salida." : "un reinicio del equipo o del motor.")
                : $"Empieza a mitad de franja (el equipo o el motor arrancaron tarde); sonará hasta las {f.HoraFin}.";

        var archivo = Archivo(f.AudioId);
        if (archivo == null || !System.IO.File.Exists(archivo))
        {
            // Si ya hay un «Fallido» de esta franja, no se apilan más filas.
            if (previo.Any(p => p.Resultado == "Fallido")) return;
            e.Resultado = "Fallido"; e.FinUtc = e.RealUtc;
            e.Motivo = $"El audio «{e.Audio}» no está en la biblioteca. Vuelve a importarlo en Audios.";
            historial.ReclamarId(e);
            return;
        }
        var dispositivo = audio.Resolver(datos.Ajustes, out string? error, out bool alternativa);
        if (dispositivo == null)
        {
            // El error puede durar horas: se reintenta cada 30 s y se anota una vez.
            reintentoMusica = ahoraUtc.AddSeconds(30);
            if (previo.Any(p => p.Resultado == "Fallido" && p.Motivo == error)) return;
            e.Resultado = "Fallido"; e.FinUtc = e.RealUtc; e.Motivo = error!;
            UltimoErrorSalida = error;
            historial.ReclamarId(e);
            return;
        }
        try
        {
            audio.IniciarMusica(archivo, dispositivo);
            e.Dispositivo = dispositivo.Nombre + (alternativa ? " (salida alternativa)" : "");
            e.Resultado = "EnCurso";
            if (!historial.ReclamarId(e)) { audio.DetenerMusica(); return; }
            musica = e; musicaClave = f.Clave; musicaFinUtc = f.FinUtc;
            UltimoErrorSalida = null;
            Registro.Info($"Empieza la música «{e.Nombre}» hasta las {f.HoraFin} por {dispositivo.Nombre}");
        }
        catch (Exception ex)
        {
            e.Resultado = "Fallido"; e.FinUtc = e.RealUtc; e.Motivo = "No se pudo reproducir: " + ex.Message;
            historial.ReclamarId(e);
            reintentoMusica = ahoraUtc.AddSeconds(30);
        }
    }

    private static string Minutos(TimeSpan t)
        => t.TotalMinutes < 1 ? $"{(int)t.TotalSeconds} s" : t.TotalHours < 1 ? $"{(int)t.TotalMinutes} min" : $"{(int)t.TotalHours} h {t.Minutes} min";

    // ------------------------------------------------------------------ comandos manuales

    /// <summary>Emite un aviso fuera de plan. Devuelve null si pudo poner en cola, o el motivo.</summary>
    public string? EmitirAhora(string? audioId, int reps, bool prueba, DateTime ahoraUtc)
    {
        lock (cerrojo)
        {
            Recargar(ahoraUtc);
            if (!prueba && !licenciaOk()) return "No hay una licencia válida: " + licenciaMotivo();
            // La prueba admite estar en blanco: se usa la campanilla de prueba del programa.
            var audio = datos.Audios.FirstOrDefault(a => a.Id == audioId);
            string? archivo, nombre;
            if (audio != null) { archivo = System.IO.Path.Combine(Rutas.Audios, audio.Archivo); nombre = audio.Nombre; }
            else if (prueba)
            {
                archivo = System.IO.Path.Combine(Rutas.Config, "prueba-sonido.mp3");
                nombre = "Campanilla de prueba";
            }
            else return "Elige un audio.";
            var fila = new Ejecucion
            {
                Id = (prueba ? "prueba|" : "manual|") + Guid.NewGuid().ToString("N"),
                Tipo = prueba ? "prueba" : "manual",
                Nombre = prueba ? "Prueba de sonido" : "Emitido a mano",
                PrevistaUtc = Historial.Iso(ahoraUtc), Audio = nombre,
                EsPrueba = prueba, EsManual = !prueba,
                Repeticiones = Math.Max(1, Math.Min(20, reps)), Resultado = "EnCola",
            };
            fila.Clave = fila.Id;
            historial.Reclamar(fila);
            // Al frente: lo pedido ahora no espera detrás de un bloque de avisos.
            cola.AddFirst(new EnCola { Fila = fila, Archivo = archivo, AudioNombre = nombre,
                Repeticiones = fila.Repeticiones, IntervaloSeg = 2, Manual = true });
            return null;
        }
    }

    /// <summary>Detiene la reproducción de aviso y anota en historial. Devuelve cuántas paró.</summary>
    public int Detener(DateTime ahoraUtc)
    {
        lock (cerrojo)
        {
            int n = 0;
            var utc = Historial.Iso(ahoraUtc);
            if (sonando != null)
            {
                audio.DetenerAviso();
                sonando.Fila.Resultado = "Interrumpido";
                sonando.Fila.Motivo = "Detenido por el usuario (botón Detener).";
                sonando.Fila.FinUtc = utc;
                historial.Guardar(sonando.Fila);
                sonando = null; n++;
            }
            foreach (var q in cola)
            {
                // No se quedan como «cola» para siempre en el historial.
                q.Fila.Resultado = "Interrumpido";
                q.Fila.Motivo = "Cancelado con el botón Detener antes de sonar.";
                q.Fila.FinUtc = utc;
                historial.Guardar(q.Fila);
                n++;
            }
            cola.Clear();
            if (musica != null)
            {
                audio.DetenerMusica();
                musica.Resultado = "Interrumpido";
                musica.Motivo = "Detenida por el usuario (botón Detener).";
                musica.FinUtc = utc;
                historial.Guardar(musica);
                franjasDetenidas.Add(musicaClave!);
                musica = null; n++;
            }
            Registro.Info("Detener pulsado: " + n + " reproducción(es) paradas.");
            return n;
        }
    }

    /// <summary>Para el aviso que suena, la cola y la franja de música, y los anota en el
    /// historial como «Interrumpido» con el motivo indicado.</summary>
    public void Parar(DateTime ahoraUtc, string motivo)
    {
        lock (cerrojo)
        {
            var utc = Historial.Iso(ahoraUtc);
            if (sonando != null)
            {
                audio.DetenerAviso();
                sonando.Fila.Resultado = "Interrumpido";
                sonando.Fila.Motivo = motivo;
                sonando.Fila.FinUtc = utc;
                historial.Guardar(sonando.Fila);
                sonando = null;
            }
            foreach (var q in cola)
            {
                q.Fila.Resultado = "Interrumpido";
                q.Fila.Motivo = motivo;
                q.Fila.FinUtc = utc;
                historial.Guardar(q.Fila);
            }
            cola.Clear();
            if (musica != null)
            {
                audio.DetenerMusica();
                musica.Resultado = "Interrumpido";
                musica.Motivo = motivo;
                musica.FinUtc = utc;
                historial.Guardar(musica);
                musica = null;
            }
        }
    }

    /// <summary>Estado breve para el panel (no es pesado: solo copias).</summary>
    public object Estado()
    {
        lock (cerrojo)
        {
            return new
            {
                sonando = sonando == null ? null : new { sonando.Fila.Nombre, audio = sonando.AudioNombre, sonando.Fila.EsPrueba, sonando.Fila.EsManual, sonando.Fila.RealUtc },
                musica = musica == null ? null : new { musica.Nombre, musica.Audio, finUtc = Historial.Iso(musicaFinUtc), sonando = sonando != null },
                cola = cola.Select(q => q.Fila.Nombre).ToList(),
            };
        }
    }
}
