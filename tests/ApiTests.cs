/*
 * Exercises the engine's HTTP API through the shared Motor helper, with real requests against the
 * single engine started with the demo loaded. Each test checks status codes and JSON fields, and
 * where needed the engine's in-process state: Almacen snapshots, the history and the simulated
 * audio output. Several tests remove what they add in finally blocks, because later tests read the
 * same data and expect the demo plan. Checks that wait on the engine's scheduling loop poll with
 * Motor.Esperar instead of asserting at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using GestorAvisos;
using GestorAvisos.Motor;
using GestorAvisos.Motor.Sonido;
using Xunit;

/// <summary>The HTTP API of the test process's engine, with the demo loaded.</summary>
public class ApiTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this runs before each one; Arrancar returns
    /// at once when Nucleo is already set, so only the first test starts the engine.
    /// </summary>
    public ApiTests() { Motor.Arrancar(); }

    /// <summary>
    /// Today's date in the engine's zone (Ejecutor.Zona), converted from UTC, so it can differ from
    /// the machine's UTC date near midnight.
    /// </summary>
    static DateTime Hoy => ZonaHoraria.ALocal(DateTime.UtcNow, Motor.Nucleo.Ejecutor.Zona).Date;

    /// <summary>
    /// First throws when no audio has that name, so callers rely on the demo audios being loaded.
    /// </summary>
    static string AudioId(string nombre) => Motor.Nucleo.Almacen.Instantanea().Audios.First(a => a.Nombre == nombre).Id;

    /// <summary>A weekday of this December that is neither today nor a demo exception.</summary>
    static DateTime DiaLaborable()
    {
        // Walks forward from 1 December past weekends, today and the 8th and 22nd, the demo's
        // exception days checked below; e.g. if the 1st is a Saturday, the 2nd is skipped too and
        // Monday the 3rd is returned.
        var d = new DateTime(Hoy.Year, 12, 1);
        while (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday || d == Hoy || d.Day == 8 || d.Day == 22) d = d.AddDays(1);
        return d;
    }

    /// <summary>
    /// The optional query string carries filters such as ?resultado=Completado or desde/hasta
    /// dates.
    /// </summary>
    static IEnumerable<dynamic> Filas(string consulta = "") => Motor.Lista((object)Motor.Json("GET", "/api/historial" + consulta)["lineas"]);

    /// <summary>Plays the test sound and waits until the history records it as played.</summary>
    static void ProbarSonido()
    {
        // Earlier test sounds from other tests may already be in the shared history, so the count
        // is taken first and only a growth of it shows that this run completed.
        int antes = Filas("?resultado=Completado").Count(l => l["Nombre"] == "Prueba de sonido");
        Assert.True(Motor.Json("POST", "/api/probar", new { })["ok"]);
        // The POST only starts the sound; the Completado row is written later by the engine, hence
        // the polling.
        Motor.Esperar(() => Filas("?resultado=Completado").Count(l => l["Nombre"] == "Prueba de sonido") > antes);
    }

    [Fact]
    public void LaRaizSirveLaPaginaDeLaInterfaz()
    {
        // No X-GA-Llave header is sent, so this checks that the page itself needs no key.
        var r = Motor.Enviar("GET", "/", llave: "");
        Assert.Equal(200, (int)r.StatusCode);
        Assert.StartsWith("text/html", r.Content.Headers.ContentType.ToString());
        string html = r.Content.ReadAsStringAsync().Result;
        // The page must mention the key header and the API paths its script calls.
        Assert.Contains("X-GA-Llave", html);
        Assert.Contains("/api/estado", html);
        Assert.Contains("/api/dia", html);
    }

    [Fact]
    public void LaApiPideLaLlaveYRechazaOtrosOrigenes()
    {
        const string mensaje = "Abre el programa desde el icono «Gestor de Avisos».";
        // Each of these must get 401 with the same message: a request without the key header, a
        // made-up key of the right length, and the real key sent with a foreign Origin.
        foreach (var r in new[] {
            Motor.Enviar("GET", "/api/estado", llave: ""),
            Motor.Enviar("GET", "/api/estado", llave: new string('0', Motor.Llave.Length)),
            Motor.Enviar("GET", "/api/estado", origen: "http://otra.example") })
        {
            Assert.Equal(401, (int)r.StatusCode);
            Assert.Contains(mensaje, r.Content.ReadAsStringAsync().Result);
        }
        // The engine's own URL as Origin passes, and ping answers without a key, so the 401s above
        // come from the key and origin checks.
        Assert.Equal(200, (int)Motor.Enviar("GET", "/api/estado", origen: Motor.Url).StatusCode);
        Assert.Equal(200, (int)Motor.Enviar("GET", "/api/ping", llave: "").StatusCode);
    }

    [Fact]
    public void ElPlanDeCadaDiaSigueLaDemostracion()
    {
        // Motor points the licence URL at a local port with no listener, so the licence state
        // stays SinPermiso.
        var estado = Motor.Json("GET", "/api/estado");
        Assert.Contains("Prueba rápida de la demostración", (string)estado["dia"]["mensaje"]);
        Assert.Equal("SinPermiso", estado["licencia"]["estado"]);

        // The 8th is suspended: any occurrence still shown must come from an extra exception,
        // never from the weekly plan.
        var festivo = Motor.Json("GET", "/api/dia/" + Hoy.Year + "-12-08");
        Assert.Equal("suspendido", festivo["modo"]);
        Assert.DoesNotContain(Motor.Lista((object)festivo["ocurrencias"]), o => o["origen"] != "extra");

        // The 22nd follows its own schedule; only rows with origin especial are compared, in
        // order.
        var especial = Motor.Json("GET", "/api/dia/" + Hoy.Year + "-12-22");
        Assert.Equal("especial", especial["modo"]);
        Assert.Equal(new[] { "09:00 Entrada", "13:00 Salida anticipada" },
            Motor.Lista((object)especial["ocurrencias"]).Where(o => o["origen"] == "especial").Select(o => o["hora"] + " " + o["nombre"]).ToArray());

        // On an ordinary weekday the weekly plan applies: a franja from 08:45 to 09:00 and the
        // Entrada bell at 09:00.
        var normal = Motor.Lista((object)Motor.Json("GET", "/api/dia/" + Planificador.Fecha(DiaLaborable()))["ocurrencias"]).ToList();
        Assert.Contains(normal, o => o["tipo"] == "franja" && o["hora"] == "08:45" && o["horaFin"] == "09:00" && o["origen"] == "semanal");
        Assert.Contains(normal, o => o["tipo"] == "aviso" && o["nombre"] == "Entrada" && o["hora"] == "09:00" && o["origen"] == "semanal");

        // Seven days starting on the Monday named in lunes, with exactly one flagged as today.
        var semana = Motor.Json("GET", "/api/semana");
        var dias = Motor.Lista((object)semana["dias"]).ToList();
        Assert.Equal(7, dias.Count);
        Assert.Equal(semana["lunes"], dias[0]["fecha"]);
        Planificador.LeerFecha((string)semana["lunes"], out DateTime lunes);
        Assert.Equal(DayOfWeek.Monday, lunes.DayOfWeek);
        Assert.Single(dias, d => d["hoy"]);
    }

    [Fact]
    public void LosEventosSeCreanRevisanDuplicanOrdenanActivanYBorran()
    {
        // The name is empty and 25:00 is not an hour, yet the answer compared is the one about
        // marking a day.
        string timbre = AudioId("Timbre de entrada.mp3");
        Assert.Equal("Marca al menos un día de la semana.",
            Motor.Json("POST", "/api/eventos", new { Tipo = "aviso", Nombre = "", Hora = "25:00", AudioId = timbre }, 400)["mensaje"]);
        // 08:50–09:10 overlaps the demo music on the same days (Dias = 31 is echoed as lunes a
        // viernes), so the event is refused; StartsWith allows further text after it.
        Assert.StartsWith("Se cruza con la música «Música de entrada» (08:45–09:00) de lunes a viernes.",
            (string)Motor.Json("POST", "/api/eventos", new { Tipo = "franja", Nombre = "Otra", Dias = 31, Hora = "08:50", HoraFin = "09:10", AudioId = timbre }, 400)["mensaje"]);

        // Review saves nothing: 8:50 comes back as 08:50, and ringing inside the music band is
        // only an info note, so valido stays true.
        var revision = Motor.Json("POST", "/api/eventos/revisar", new { Tipo = "aviso", Nombre = "Aviso", Dias = 31, Hora = "8:50", AudioId = timbre });
        Assert.True(revision["valido"]);
        Assert.Equal("De lunes a viernes, a las 08:50, sonará Timbre de entrada.mp3 una vez.", revision["texto"]);
        Assert.Contains(Motor.Lista((object)revision["observaciones"]), o => o["Nivel"] == "info" && ((string)o["Texto"]).StartsWith("Sonará durante la música «Música de entrada»"));

        // The original and its copy are deleted in finally, so later tests see only the demo
        // events.
        string id = Motor.Json("POST", "/api/eventos", new { Tipo = "aviso", Nombre = "Simulacro", Dias = 4, Hora = "10:15", AudioId = timbre })["Id"];
        string copia = Motor.Json("POST", "/api/eventos/" + id + "/duplicar")["id"];
        try
        {
            // The list is read again for each check because subir and activar change orden and
            // activo on the server.
            dynamic Ev(string i) => Motor.Lista((object)Motor.Json("GET", "/api/eventos")).Single(e => e["id"] == i);
            // A duplicate gets " (copia)" added to its name, starts inactive and is placed after
            // the original; one subir puts it before it.
            Assert.Equal("Simulacro (copia)", Ev(copia)["nombre"]);
            Assert.False(Ev(copia)["activo"]);
            Assert.True(Ev(copia)["orden"] > Ev(id)["orden"]);

            Motor.Json("POST", "/api/eventos/" + copia + "/subir");
            Assert.True(Ev(copia)["orden"] < Ev(id)["orden"]);
            Motor.Json("POST", "/api/eventos/" + copia + "/activar", new { Activo = true });
            Assert.True(Ev(copia)["activo"]);
        }
        finally
        {
            Motor.Json("DELETE", "/api/eventos/" + id);
            Motor.Json("DELETE", "/api/eventos/" + copia);
        }
        Assert.DoesNotContain(Motor.Lista((object)Motor.Json("GET", "/api/eventos")), e => e["id"] == id || e["id"] == copia);
    }

    [Fact]
    public void LasExcepcionesSeRevisanCreanCambianYBorran()
    {
        // A free weekday keeps this exception clear of today and of the demo exceptions.
        string fecha = Planificador.Fecha(DiaLaborable());
        var pauta = new { Tipo = "sustituir", Nombre = "Jornada intensiva", Desde = fecha,
            Eventos = new[] { new { Tipo = "aviso", Nombre = "Salida", Hora = "13:30", AudioId = AudioId("Aviso de recreo.mp3") } } };

        // Review returns the day both ways: conExcepcion holds only the replacement, while sin
        // still has the weekly Entrada.
        var revision = Motor.Json("POST", "/api/excepciones/revisar", pauta);
        Assert.True(revision["Valido"]);
        Assert.Equal(new[] { "13:30 Salida" }, Motor.Lista((object)revision["Vista"]["conExcepcion"]).Select(o => o["Hora"] + " " + o["Nombre"]).ToArray());
        Assert.Contains(Motor.Lista((object)revision["Vista"]["sin"]), o => o["Nombre"] == "Entrada");

        Assert.Equal("Elige la fecha.", Motor.Json("POST", "/api/excepciones", new { Tipo = "extra", Nombre = "", Desde = "mañana" }, 400)["mensaje"]);

        // Once it is saved, the day becomes especial. PUT replaces the exception by Id, so every
        // field is sent again and only the name differs.
        string id = Motor.Json("POST", "/api/excepciones", pauta)["Id"];
        try
        {
            dynamic Exc() => Motor.Lista((object)Motor.Json("GET", "/api/excepciones")).Single(x => x["id"] == id);
            Assert.Equal("Jornada intensiva", Exc()["nombre"]);
            Assert.Equal("especial", Motor.Json("GET", "/api/dia/" + fecha)["modo"]);
            Motor.Json("PUT", "/api/excepciones", new { Id = id, pauta.Tipo, Nombre = "Jornada de tarde", pauta.Desde, pauta.Eventos });
            Assert.Equal("Jornada de tarde", Exc()["nombre"]);
        }
        finally { Motor.Json("DELETE", "/api/excepciones/" + id); }
        Assert.DoesNotContain(Motor.Lista((object)Motor.Json("GET", "/api/excepciones")), x => x["id"] == id);
        // The day leaving especial after the delete shows that the mode came from this exception.
        Assert.NotEqual("especial", Motor.Json("GET", "/api/dia/" + fecha)["modo"]);
    }

    /// <summary>
    /// The raw bytes go in the body and the name goes URL-escaped in X-Nombre, since names can hold
    /// spaces and accents.
    /// </summary>
    static HttpResponseMessage Importar(string nombre, byte[] contenido)
    {
        var cuerpo = new ByteArrayContent(contenido);
        cuerpo.Headers.Add("X-Nombre", Uri.EscapeDataString(nombre));
        return Motor.Enviar("POST", "/api/audios", cuerpo);
    }

    [Fact]
    public void LosAudiosSeImportanDescarganRenombranYBorranSiNoSeUsan()
    {
        // The demo test tone serves as a real MP3; its reported duracion must lie between 900 and
        // 1200.
        byte[] tono = File.ReadAllBytes(Motor.Demo("prueba-sonido.mp3"));
        var r = Importar("Tono nuevo.mp3", tono);
        Assert.Equal(200, (int)r.StatusCode);
        var a = Json.Objeto(r.Content.ReadAsStringAsync().Result);
        string id = (string)a["id"];
        Assert.Equal("Tono nuevo.mp3", a["nombre"]);
        Assert.InRange(Convert.ToInt64(a["duracion"]), 900, 1200);

        // The download must equal the uploaded bytes; renaming to Campana brings back the .mp3
        // extension in the list.
        Assert.Equal(tono, Motor.Enviar("GET", "/api/audios/" + id + "/archivo").Content.ReadAsByteArrayAsync().Result);
        Motor.Json("POST", "/api/audios/" + id + "/renombrar", new { Nombre = "Campana" });
        Assert.Contains(Motor.Lista((object)Motor.Json("GET", "/api/audios")), x => x["id"] == id && x["nombre"] == "Campana.mp3");

        // A .wav name is refused by its extension; a .mp3 name whose bytes start with the OggS
        // signature is caught by content and reported as OGG.
        r = Importar("tono.wav", tono);
        Assert.Equal(400, (int)r.StatusCode);
        Assert.Contains("Solo se admiten ficheros MP3. «tono.wav» no es un MP3.", r.Content.ReadAsStringAsync().Result);
        r = Importar("falso.mp3", Encoding.ASCII.GetBytes("OggS" + new string('\0', 600)));
        Assert.Equal(400, (int)r.StatusCode);
        Assert.Contains("«falso.mp3» es un audio OGG con nombre de MP3.", r.Content.ReadAsStringAsync().Result);

        // An audio used by an event answers 409, with usadoEn listing the uses as name · hour; the
        // unused new tone then deletes normally.
        var enUso = Motor.Json("DELETE", "/api/audios/" + AudioId("Timbre de entrada.mp3"), null, 409);
        Assert.Contains("Entrada · 09:00", Motor.Lista((object)enUso["usadoEn"]));
        Motor.Json("DELETE", "/api/audios/" + id);
        Assert.DoesNotContain(Motor.Lista((object)Motor.Json("GET", "/api/audios")), x => x["id"] == id);
    }

    [Fact]
    public void SinLicenciaSoloSuenaLaPruebaQueSePuedeDetener()
    {
        Assert.StartsWith("No hay una licencia válida: ",
            (string)Motor.Json("POST", "/api/emitir", new { AudioId = AudioId("Timbre de entrada.mp3") }, 400)["mensaje"]);

        // Without a licence the test sound still plays, as the simulated output's Diario shows:
        // prueba-sonido.mp3, once.
        ProbarSonido();
        Assert.Contains(((SalidaSimulada)Motor.Nucleo.Audio).Diario, l => l.EndsWith("AVISO ON prueba-sonido.mp3 x1"));

        // A second test sound is stopped right away: parados counts what Detener stopped, and the
        // history shows it as Interrumpido with the Detener button as cause.
        Motor.Json("POST", "/api/probar", new { });
        Assert.True(Motor.Json("POST", "/api/detener")["parados"] >= 1);
        Assert.Contains(Filas("?resultado=Interrumpido"), l => l["Nombre"] == "Prueba de sonido" && ((string)l["Motivo"]).Contains("botón Detener"));
    }

    [Fact]
    public void ElHistorialSeFiltraYSeExportaEnCsv()
    {
        // ProbarSonido leaves at least one completed row dated today, so today's filtered list is
        // not empty, while a 2001 range gives none.
        ProbarSonido();
        string hoy = Planificador.Fecha(Hoy);
        var lineas = Filas("?desde=" + hoy + "&hasta=" + hoy + "&resultado=Completado").ToList();
        Assert.NotEmpty(lineas);
        Assert.All(lineas, l => Assert.Equal("Completado", l["Resultado"]));
        Assert.Empty(Filas("?desde=2001-01-01&hasta=2001-01-31"));

        // The CSV is UTF-8 with a byte order mark, semicolon-separated, with CRLF line ends and
        // quoted text fields.
        var csv = Motor.Enviar("GET", "/api/historial?formato=csv");
        Assert.Equal("text/csv; charset=utf-8", csv.Content.Headers.ContentType.ToString());
        string texto = Encoding.UTF8.GetString(csv.Content.ReadAsByteArrayAsync().Result);
        Assert.StartsWith("\uFEFFPrevista;Real;Fin;Nombre;Tipo;Audio;Dispositivo;Resultado;Motivo\r\n", texto);
        Assert.Contains("\"Prueba de sonido\";\"Prueba\";\"Campanilla de prueba\"", texto);
    }

    [Fact]
    public void DispositivosZonasYAjustes()
    {
        var dispositivos = Motor.Lista((object)Motor.Json("GET", "/api/dispositivos")).ToList();
        Assert.Equal(new[] { "sim-aux", "sim-hdmi" }, dispositivos.Select(d => (string)d["Id"]).ToArray());
        Assert.True(dispositivos[0]["PorDefecto"]);
        // Clamped, not refused: volume 150 is stored as 100 and -5 as 0, and an unknown zone
        // leaves Europe/Madrid; finally sets 100 back for later tests.
        Assert.Contains("Europe/Madrid", Motor.Lista((object)Motor.Json("GET", "/api/zonas")));

        try
        {
            Motor.Json("POST", "/api/ajustes", new { Volumen = 150, ZonaHoraria = "Marte/Olimpo" });
            var a = Motor.Json("GET", "/api/ajustes");
            Assert.Equal(100, a["Volumen"]);
            Assert.Equal("Europe/Madrid", a["ZonaHoraria"]);
            Motor.Json("POST", "/api/ajustes", new { Volumen = -5 });
            Assert.Equal(0, Motor.Json("GET", "/api/ajustes")["Volumen"]);
        }
        finally { Motor.Json("POST", "/api/ajustes", new { Volumen = 100 }); }
    }

    [Fact]
    public void LaLicenciaSigueRechazada()
    {
        Assert.Equal("SinPermiso", Motor.Json("GET", "/api/licencia")["estado"]);
        // CW-1 fails the format check with its own message; a well-formed key still ends in 400,
        // liberar fails with no activation, and comprobar leaves SinPermiso and inactive.
        Assert.Equal("Escribe la clave completa (CW-XXXXX-XXXXX-XXXXX-XXXXX).",
            Motor.Json("POST", "/api/licencia/activar", new { Clave = "CW-1" }, 400)["mensaje"]);
        Motor.Json("POST", "/api/licencia/activar", new { Clave = "CW-AAAAA-BBBBB-CCCCC-DDDDD" }, 400);
        Assert.Equal("Este equipo no tiene licencia activada.", Motor.Json("POST", "/api/licencia/liberar", null, 400)["mensaje"]);
        var comprobada = Motor.Json("POST", "/api/licencia/comprobar");
        Assert.Equal("SinPermiso", comprobada["licencia"]["estado"]);
        Assert.False(comprobada["licencia"]["activo"]);
    }

    /// <summary>
    /// The status code is not checked here, so failure cases are read from mensaje.
    /// </summary>
    static dynamic Restaurar(ByteArrayContent zip)
    {
        var r = Motor.Enviar("POST", "/api/copia/restaurar", zip);
        return Json.Objeto(r.Content.ReadAsStringAsync().Result);
    }

    static byte[] Zip(params (string nombre, string texto)[] entradas)
    {
        using (var ms = new MemoryStream())
        {
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, which is when
            // the zip is completed, so ToArray returns a whole file.
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var e in entradas)
                    using (var w = new StreamWriter(z.CreateEntry(e.nombre).Open())) w.Write(e.texto);
            return ms.ToArray();
        }
    }

    [Fact]
    public void LaCopiaDeSeguridadSeCreaYSeRestaura()
    {
        Motor.Json("POST", "/api/probar", new { });   // at least one row in the history
        // The backup must hold datos.json, every audio under audios/ and the monthly history
        // files.
        byte[] copia = Motor.Enviar("GET", "/api/copia").Content.ReadAsByteArrayAsync().Result;
        using (var z = new ZipArchive(new MemoryStream(copia)))
        {
            var nombres = z.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("datos.json", nombres);
            foreach (var a in Motor.Nucleo.Almacen.Instantanea().Audios) Assert.Contains("audios/" + a.Archivo, nombres);
            Assert.Contains(nombres, n => n.StartsWith("historial/ejecuciones-"));
        }
        var r = Restaurar(new ByteArrayContent(copia));
        Assert.True(r["ok"]);

        // Rejected inputs: bytes that are not a zip, a zip without datos.json, and a datos.json
        // whose audio path leaves its folder with ../, reported as damaged.
        Assert.StartsWith("No se ha podido leer la copia: ", (string)Restaurar(new ByteArrayContent(Encoding.ASCII.GetBytes("no es un zip")))["mensaje"]);
        Assert.Equal("Ese fichero no es una copia del Gestor de Avisos (no contiene datos.json).",
            Restaurar(new ByteArrayContent(Zip(("LEEME.txt", "hola"))))["mensaje"]);
        Assert.Equal("La copia está dañada.",
            Restaurar(new ByteArrayContent(Zip(("datos.json", "{\"Audios\":[{\"Id\":\"x\",\"Nombre\":\"x.mp3\",\"Archivo\":\"../x.mp3\"}]}"))))["mensaje"]);
        // The three demo exceptions remain after these refusals, so a rejected copy leaves the
        // current data in place.
        Assert.Equal(3, Motor.Nucleo.Almacen.Instantanea().Excepciones.Count(x => x.Id.StartsWith("demo-")));
    }

    [Fact]
    public void LaDemostracionNoSeDuplicaYLaPruebaProgramadaSeAnadeHoy()
    {
        // Loading the demo twice must not duplicate it: three demo events, three demo exceptions,
        // one entry bell.
        Motor.Json("POST", "/api/demo");
        Motor.Json("POST", "/api/demo");
        var d = Motor.Nucleo.Almacen.Instantanea();
        Assert.Equal(3, d.Eventos.Count(e => e.Id.StartsWith("demo-")));
        Assert.Equal(3, d.Excepciones.Count(x => x.Id.StartsWith("demo-")));
        Assert.Single(d.Audios, a => a.Nombre == "Timbre de entrada.mp3");

        // The scheduled test is stored as a prueba- exception dated today and appears in today's
        // view as an extra occurrence repeating 3 times.
        var r = Motor.Json("POST", "/api/prueba-programada", new { Minutos = 2 });
        Assert.StartsWith("Prueba programada para hoy a las ", (string)r["a"]);
        var prueba = Motor.Nucleo.Almacen.Instantanea().Excepciones.Single(x => x.Id.StartsWith("prueba-"));
        try
        {
            Assert.Equal(Planificador.Fecha(Hoy), prueba.Desde);
            Assert.Contains(Motor.Lista((object)Motor.Json("GET", "/api/dia")["ocurrencias"]),
                o => o["nombre"] == "Prueba de instalación" && o["origen"] == "extra" && o["repeticiones"] == 3);
        }
        finally { Motor.Json("DELETE", "/api/excepciones/" + prueba.Id); }
    }

    [Fact]
    public void UnAvisoPasadoSinLicenciaQuedaOmitidoYNoSuena()
    {
        var n = Motor.Nucleo;
        var timbre = n.Almacen.Instantanea().Audios.First(a => a.Nombre == "Timbre de entrada.mp3");
        // A daily 00:00 event in effect since yesterday, so today's slot is already past when the
        // engine's loop reaches it.
        n.Almacen.Cambiar(d => { d.Eventos.Add(new Evento { Id = "pasado", Nombre = "Pasado", Dias = Dias.Todos, Hora = "00:00",
            AudioId = timbre.Id, VigenteDesdeUtc = Historial.Iso(DateTime.UtcNow.AddDays(-1)) }); return 0; });
        try
        {
            // History rows are keyed date|event id|hour; the row must be Omitido for lack of
            // licence, and the timbre file must never reach the simulated output.
            string clave = Planificador.Fecha(Hoy) + "|pasado|00:00";
            Motor.Esperar(() => n.Historial.Existe(clave));
            var fila = n.Historial.DeClave(clave).Single();
            Assert.Equal("Omitido", fila.Resultado);
            Assert.StartsWith("No sonó porque no hay una licencia válida: ", fila.Motivo);
            Assert.DoesNotContain(((SalidaSimulada)n.Audio).Diario, l => l.Contains(timbre.Archivo));
        }
        finally { n.Almacen.Cambiar(d => d.Eventos.RemoveAll(e => e.Id == "pasado")); }
    }
}
