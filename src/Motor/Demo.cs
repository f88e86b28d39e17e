using System;
using System.Collections.Generic;
using System.Linq;

namespace GestorAvisos.Motor;

/// <summary>
/// Carga la demostración: tres audios y un paquete de eventos que cubre todos los tipos
/// de evento y de excepción.
/// </summary>
public static class Demo
{
    public static string Cargar(Almacen almacen, string carpetaDemo, DateTime ahoraUtc)
    {
        string[] audios = ["Timbre de entrada.mp3", "Aviso de recreo.mp3", "Musica de entrada.mp3"];
        foreach (var nombre in audios)
            if (!System.IO.File.Exists(System.IO.Path.Combine(carpetaDemo, nombre))) return "Falta el audio de demostración: " + nombre;

        var antes = almacen.Instantanea();

        // --- Audios (si ya existen por nombre, se reutilizan).
        List<string> ids = new();
        foreach (var nombre in audios)
        {
            var existente = antes.Audios.FirstOrDefault(a => a.Nombre == nombre);
            ids.Add(existente != null
                ? existente.Id
                : Biblioteca.Importar(almacen, nombre, System.IO.File.ReadAllBytes(System.IO.Path.Combine(carpetaDemo, nombre))).Id);
        }

        var tz = ZonaHoraria.Buscar(antes.Ajustes.ZonaHoraria);
        var local = ZonaHoraria.ALocal(ahoraUtc, tz);

        // Prueba rápida de hoy: un minuto entero + 2, para que cuando acabes de revisar y
        // guardar todavía falten unos segundos. Si se sale del día, se va a las 23:50.
        var ini = local.AddMinutes(2);
        ini = new DateTime(ini.Year, ini.Month, ini.Day, ini.Hour, ini.Minute, 0);
        var fin = ini.AddMinutes(3);
        if (fin.Date != local.Date) { fin = local.Date.AddHours(23); ini = fin.AddMinutes(50); }

        var desde = Historial.Iso(ahoraUtc);
        int anio = local.Year;

        almacen.Cambiar(d =>
        {
            // Limpia una demostración anterior para que volver a cargarla no duplique.
            d.Eventos.RemoveAll(e => e.Id.StartsWith("demo-"));
            d.Excepciones.RemoveAll(x => x.Id.StartsWith("demo-"));

            int orden = d.Eventos.Count == 0 ? 0 : d.Eventos.Max(e => e.Orden);
            void Ev(Evento e) { e.Orden = ++orden; e.VigenteDesdeUtc = desde; d.Eventos.Add(e); }

            // --- Horario habitual lectivo (L-V): 09:00 entrada, 11:30 recreo, 08:45–09:00 música.
            Ev(new Evento { Id = "demo-musica", Tipo = "franja", Nombre = "Música de entrada", Dias = Dias.LunesAViernes,
                Hora = "08:45", HoraFin = "09:00", AudioId = ids[2] });
            Ev(new Evento { Id = "demo-entrada", Tipo = "aviso", Nombre = "Entrada", Dias = Dias.LunesAViernes,
                Hora = "09:00", AudioId = ids[0], Repeticiones = 1 });
            Ev(new Evento { Id = "demo-recreo", Tipo = "aviso", Nombre = "Recreo", Dias = Dias.LunesAViernes,
                Hora = "11:30", AudioId = ids[1], Repeticiones = 2, IntervaloSeg = 5 });

            // --- Los tres tipos de excepción, con fechas fijas de diciembre.
            d.Excepciones.Add(new Excepcion
            {
                Id = "demo-festivo", Nombre = "Día de la Inmaculada (festivo)", Tipo = "cancelar",
                Desde = $"{anio}-12-08", Hasta = $"{anio}-12-08", Creado = desde,
            });

            d.Excepciones.Add(new Excepcion
            {
                Id = "demo-especial", Nombre = "Último día antes de Navidad", Tipo = "sustituir",
                Desde = $"{anio}-12-22", Hasta = $"{anio}-12-22", Creado = desde,
                Eventos =
                [
                    new Evento { Id = "demo-e1", Tipo = "aviso", Nombre = "Entrada", Hora = "09:00", AudioId = ids[0], Orden = 1 },
                    new Evento { Id = "demo-e2", Tipo = "aviso", Nombre = "Salida anticipada", Hora = "13:00", AudioId = ids[1], Repeticiones = 2, IntervaloSeg = 3, Orden = 2 },
                ],
            });

            d.Excepciones.Add(new Excepcion
            {
                Id = "demo-hoy", Nombre = "Prueba rápida de la demostración", Tipo = "extra",
                Desde = Planificador.Fecha(local.Date), Hasta = Planificador.Fecha(local.Date), Creado = desde,
                Eventos =
                [
                    new Evento { Id = "demo-h1", Tipo = "franja", Nombre = "Música (prueba)",
                        Hora = ini.ToString("HH:mm"), HoraFin = ini.AddMinutes(3).ToString("HH:mm"), AudioId = ids[2], Orden = 1 },
                    new Evento { Id = "demo-h2", Tipo = "aviso", Nombre = "Aviso extraordinario (prueba)",
                        Hora = ini.AddMinutes(1).ToString("HH:mm"), AudioId = ids[0], Orden = 2 },
                ],
            });

            return 0;
        });

        Registro.Info($"Demostración cargada. Prueba rápida hoy: música a las {ini:HH:mm} y aviso a las {ini.AddMinutes(1):HH:mm}.");
        return null;
    }

    /// <summary>Programa para hoy, unos minutos por delante, un aviso único de prueba con la
    /// campanilla del programa. Reiniciando el equipo y esperando en la pantalla de inicio de
    /// sesión se comprueba que a esa hora suena.</summary>
    public static string? ProgramarPrueba(Almacen almacen, int minutos, DateTime ahoraUtc, out string? mensaje)
    {
        mensaje = null;
        minutos = Math.Max(2, Math.Min(60, minutos));

        // Tono de prueba: se importa la primera vez y se reutiliza desde el catálogo.
        var antes = almacen.Instantanea();
        var tono = antes.Audios.FirstOrDefault(a => a.Nombre == "Campanilla de prueba.mp3" && a.Estado == "ok");
        if (tono == null)
        {
            var origen = System.IO.Path.Combine(Rutas.Config, "prueba-sonido.mp3");
            if (!System.IO.File.Exists(origen)) return "Falta la campanilla de prueba del programa. Reinstala el Gestor de Avisos.";
            tono = Biblioteca.Importar(almacen, "Campanilla de prueba.mp3", System.IO.File.ReadAllBytes(origen));
        }

        var tz = ZonaHoraria.Buscar(antes.Ajustes.ZonaHoraria);
        var local = ZonaHoraria.ALocal(ahoraUtc, tz).AddMinutes(minutos);
        local = new DateTime(local.Year, local.Month, local.Day, local.Hour, local.Minute, 0);
        if (local.Date != ZonaHoraria.ALocal(ahoraUtc, tz).Date)
            return "Ya es casi medianoche: prueba mañana.";
        var hora = local.ToString("HH:mm");
        var vigente = Historial.Iso(ahoraUtc);
        var idTono = tono.Id;

        almacen.Cambiar(d =>
        {
            d.Excepciones.Add(new Excepcion
            {
                Id = "prueba-" + Guid.NewGuid().ToString("N").Substring(0, 8),
                Nombre = "Prueba de instalación " + hora,
                Tipo = "extra",
                Desde = Planificador.Fecha(local.Date),
                Hasta = Planificador.Fecha(local.Date),
                Creado = vigente,
                Eventos = [new Evento
                {
                    Id = "p" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    Tipo = "aviso", Nombre = "Prueba de instalación",
                    Hora = hora, AudioId = idTono, Repeticiones = 3, IntervaloSeg = 3, Orden = 1,
                    Dias = Dias.Todos, VigenteDesdeUtc = vigente,
                }],
            });
            return 0;
        });

        mensaje = $"Prueba programada para hoy a las {hora}. Reinicia el PC y déjalo en la pantalla de inicio de sesión: a esa hora tiene que sonar la campanilla 3 veces.";
        Registro.Info(mensaje);
        return null;
    }
}
