/*
 * Checks the scheduling rules in Planificador, the form checks in Validacion, the overlap messages
 * from Solapamientos and the plain-language texts from Textos. Small builders create one-audio
 * Datos objects with events and exceptions. Each fact asserts both the computed values and the
 * exact Spanish wording shown to the user. Every plan is computed for a fixed Tuesday in the
 * Europe/Madrid zone, except where another day is passed.
 */
using System;
using System.Linq;
using GestorAvisos;
using Xunit;

/// <summary>The rules that the schedule, its forms and its texts rest on.</summary>
public class ReglasTests
{
    /// <summary>
    /// Every plan is computed in this zone, so the daylight-saving fact sees Madrid's own clock
    /// changes.
    /// </summary>
    static readonly TimeZoneInfo Madrid = ZonaHoraria.Buscar("Europe/Madrid");
    /// <summary>
    /// A fixed Tuesday, so weekday masks and exceptions that cover only this day give the same
    /// result on every run.
    /// </summary>
    static readonly DateTime Martes = new DateTime(2026, 3, 10);

    /// <summary>
    /// Uses the name as the Id too, and points every event at audio "a". That is the only audio Con
    /// adds, so validation never reports a missing audio unless a fact changes AudioId.
    /// </summary>
    static Evento Ev(string nombre, string hora, string tipo = "aviso", string fin = "", int orden = 0, int dias = Dias.Todos) =>
        new Evento { Id = nombre, Nombre = nombre, Tipo = tipo, Hora = hora, HoraFin = fin, Orden = orden, Dias = dias, AudioId = "a" };

    static Datos Con(params Evento[] eventos)
    {
        var d = new Datos();
        // A 2000 ms audio. Cruces raises it to 90000 ms so that one notice is still sounding a
        // minute later.
        d.Audios.Add(new Audio { Id = "a", Nombre = "a.mp3", DuracionMs = 2000 });
        d.Eventos.AddRange(eventos);
        return d;
    }

    /// <summary>
    /// Every exception covers only the fixed Tuesday. The Creado string is what tells apart two
    /// substitutions that overlap.
    /// </summary>
    static Excepcion Exc(string nombre, string tipo, string creado, params Evento[] eventos) =>
        new Excepcion { Id = nombre, Nombre = nombre, Tipo = tipo, Desde = "2026-03-10", Hasta = "2026-03-10", Creado = creado, Eventos = eventos.ToList() };

    /// <summary>
    /// Flattens the plan to "name/origin" pairs, so one array assertion checks both the order and
    /// where each occurrence came from.
    /// </summary>
    static string[] Plan(Datos d, DateTime? dia = null) =>
        Planificador.PlanDe(d, dia ?? Martes, Madrid).Ocurrencias.Select(o => o.Nombre + "/" + o.Origen).ToArray();

    [Fact]
    public void ElPlanDelDiaResuelveLasExcepciones()
    {
        var d = Con(Ev("Entrada", "09:00"));
        // The cancellation is added after a substitution, and the asserts show that it still wins.
        // The day is suspended, its name goes into the message and no occurrences remain.
        d.Excepciones.Add(Exc("Especial", "sustituir", "2026-01-01", Ev("Salida", "13:00")));
        d.Excepciones.Add(Exc("Festivo", "cancelar", "2026-01-01"));
        var p = Planificador.PlanDe(d, Martes, Madrid);
        Assert.Equal("suspendido", p.Modo);
        Assert.Equal("Hoy están suspendidos los avisos (Festivo).", p.Mensaje);
        Assert.Empty(p.Ocurrencias);

        d.Excepciones.RemoveAll(x => x.Tipo == "cancelar");
        // Two substitutions now overlap. The one with the later Creado wins, and its events
        // replace the weekly ones completely: Entrada is gone.
        d.Excepciones.Add(Exc("Más nueva", "sustituir", "2026-02-01", Ev("Tarde", "15:00")));
        p = Planificador.PlanDe(d, Martes, Madrid);
        Assert.Equal("especial", p.Modo);
        Assert.Equal("Más nueva", p.ExcepcionNombre);
        Assert.Equal(new[] { "Tarde/especial" }, Plan(d));

        d.Excepciones.Clear();
        // An "extra" exception adds its events to the weekly ones instead of replacing them. The
        // next day, which it does not cover, keeps only the weekly plan.
        d.Excepciones.Add(Exc("Simulacro", "extra", "2026-01-01", Ev("Alarma", "10:00")));
        p = Planificador.PlanDe(d, Martes, Madrid);
        Assert.Equal("extra", p.Modo);
        Assert.Equal("Hoy hay un aviso extraordinario: Simulacro.", p.Mensaje);
        Assert.Equal(new[] { "Entrada/semanal", "Alarma/extra" }, Plan(d));
        Assert.Equal(new[] { "Entrada/semanal" }, Plan(d, Martes.AddDays(1)));
    }

    [Fact]
    public void LosAvisosALaMismaHoraSeOrdenanPorOrden()
    {
        // Two notices share 09:00 and are added in reverse order. Orden 1 must come first.
        // Turno/Coinciden numbers each one within its group, so the lone 10:00 notice gets 1/1.
        var p = Planificador.PlanDe(Con(Ev("Segundo", "09:00", orden: 2), Ev("Primero", "09:00", orden: 1), Ev("Otro", "10:00")), Martes, Madrid);
        Assert.Equal(new[] { "Primero 1/2", "Segundo 2/2", "Otro 1/1" }, p.Ocurrencias.Select(o => o.Nombre + " " + o.Turno + "/" + o.Coinciden).ToArray());
    }

    [Fact]
    public void SinNadaQueSuenaElDiaQuedaSinProgramacion()
    {
        // Two different messages for the same mode. One is for data with no events at all; the
        // other is for events that exist but none of which falls on a Tuesday.
        var p = Planificador.PlanDe(Con(), Martes, Madrid);
        Assert.Equal("sin-programacion", p.Modo);
        Assert.Equal("Todavía no hay ningún aviso programado.", p.Mensaje);
        p = Planificador.PlanDe(Con(Ev("Domingo", "09:00", dias: Dias.D)), Martes, Madrid);
        Assert.Equal("sin-programacion", p.Modo);
        Assert.Equal("Hoy no hay avisos programados.", p.Mensaje);
    }

    [Fact]
    public void ElCambioDeHoraMueveLaHoraQueNoExisteYTomaLaPrimeraDeLaRepetida()
    {
        // On the spring change, 02:30 local does not exist. It moves to 03:00 summer time, which
        // is 01:00 UTC.
        var primavera = Planificador.PlanDe(Con(Ev("Noche", "02:30")), new DateTime(2026, 3, 29), Madrid).Ocurrencias.Single();
        Assert.Equal(new DateTime(2026, 3, 29, 1, 0, 0), primavera.InicioUtc);
        Assert.Equal("Esa hora no existe hoy por el cambio de hora; sonará a las 03:00.", primavera.Nota);

        // On the autumn change, 02:30 happens twice. The first pass is still summer time (UTC+2),
        // so it fires at 00:30 UTC and the repeat is skipped.
        var otono = Planificador.PlanDe(Con(Ev("Noche", "02:30")), new DateTime(2026, 10, 25), Madrid).Ocurrencias.Single();
        Assert.Equal(new DateTime(2026, 10, 25, 0, 30, 0), otono.InicioUtc);
        Assert.Equal("Esa hora se repite hoy por el cambio de hora; sonará solo la primera vez.", otono.Nota);
    }

    /// <summary>
    /// Joins level and text, so each assertion pins down the severity, the wording and the order of
    /// the messages.
    /// </summary>
    static string[] Errores(Evento e, Datos d, bool enExcepcion = false) =>
        Validacion.Evento(e, d, enExcepcion).Select(o => o.Nivel + ": " + o.Texto).ToArray();

    [Fact]
    public void LaValidacionDelFormularioExplicaCadaError()
    {
        var d = Con();
        // A damaged audio with a reason. Later asserts show that the reason is quoted inside the
        // error.
        d.Audios.Add(new Audio { Id = "roto", Nombre = "roto.mp3", Estado = "danado", Motivo = "Falta el fichero en la biblioteca." });
        Assert.Empty(Errores(Ev("Entrada", "09:00"), d));
        Assert.Equal(new[] { "error: Elige si es un aviso a una hora o música durante una franja." }, Errores(Ev("X", "09:00", tipo: "pausa"), d));
        Assert.Equal(new[] { "error: Marca al menos un día de la semana." }, Errores(Ev("X", "09:00", dias: 0), d));
        // Inside an exception an empty day mask is accepted, because the exception's own date
        // range decides the day.
        Assert.Empty(Errores(Ev("X", "09:00", dias: 0), d, true));
        Assert.Equal(new[] { "error: Escribe la hora en formato 09:00." }, Errores(Ev("X", "9h"), d));
        Assert.Equal(new[] { "error: Escribe la hora de fin en formato 09:30." }, Errores(Ev("X", "09:00", "franja"), d));
        Assert.Equal(new[] { "error: La hora de fin tiene que ser posterior a la de inicio (la franja no puede pasar de medianoche)." },
            Errores(Ev("X", "09:00", "franja", "08:00"), d));
        // Both limits are exceeded by one: 21 against the maximum of 20, and 3601 against 3600
        // seconds. Both errors are reported together.
        var e = Ev("X", "09:00"); e.Repeticiones = 21; e.IntervaloSeg = 3601;
        Assert.Equal(new[] { "error: Las repeticiones van de 1 a 20.", "error: La pausa entre repeticiones va de 0 a 3600 segundos." }, Errores(e, d));
        e = Ev("", "09:00"); e.AudioId = "no";
        // The audio error comes before the name error, so the messages are listed in a fixed order
        // and not in the order the fields appear in the form.
        Assert.Equal(new[] { "error: Elige el audio que va a sonar.", "error: Ponle un nombre (por ejemplo «Entrada» o «Recreo»)." }, Errores(e, d));
        e.AudioId = "roto"; e.Nombre = "X";
        Assert.Equal(new[] { "error: El audio «roto.mp3» está dañado: Falta el fichero en la biblioteca. Sustitúyelo en Audios." }, Errores(e, d));
    }

    static string[] Cruces(Evento candidato, bool mismoDia, params Evento[] otros)
    {
        var d = Con(otros);
        // At 90 s, a notice at 09:00 still sounds at 09:01, which the waiting case below needs.
        d.Audios[0].DuracionMs = 90000;
        return Solapamientos.Analizar(candidato, otros, d, mismoDia).Select(o => o.Nivel + ": " + o.Texto).ToArray();
    }

    [Fact]
    public void LosSolapamientosSeExplicanSegunLoQueSeCruza()
    {
        var musica = Ev("Música", "08:45", "franja", "09:15", dias: Dias.LunesAViernes);
        Assert.Equal(new[] { "error: Se cruza con la música «Música» (08:45–09:15) de lunes a viernes. Dos músicas no pueden sonar a la vez: cambia las horas." },
            Cruces(Ev("Otra", "09:00", "franja", "09:30"), false, musica));
        Assert.Equal(new[] { "info: Sonará durante la música «Música» de lunes a viernes: la música se pausa, suena el aviso y después la música sigue." },
            Cruces(Ev("Entrada", "09:00"), false, musica));
        // The candidate is on Saturday and the notice on Monday. They cross only when mismoDia is
        // true. With false, the day masks are compared and nothing is reported.
        Assert.Equal(new[] { "info: El aviso «Entrada» (09:00) interrumpirá esta música ese día y después la música seguirá." },
            Cruces(Ev("Otra", "08:30", "franja", "09:30", dias: Dias.S), true, Ev("Entrada", "09:00", dias: Dias.L)));
        Assert.Empty(Cruces(Ev("Otra", "08:30", "franja", "09:30", dias: Dias.S), false, Ev("Entrada", "09:00", dias: Dias.L)));

        // Same time, so the lower Orden sounds first. Orden 1 against 2 makes this one go first; 3
        // against 2 makes «B» go first.
        Assert.Equal(new[] { "aviso: Coincide a las 09:00 con «B» todos los días. No suenan a la vez: este sonará primero y «B» justo después." },
            Cruces(Ev("A", "09:00", orden: 1), false, Ev("B", "09:00", orden: 2)));
        Assert.Equal(new[] { "aviso: Coincide a las 09:00 con «B» todos los días. No suenan a la vez: sonará primero «B» y este justo después." },
            Cruces(Ev("A", "09:00", orden: 3), false, Ev("B", "09:00", orden: 2)));
        // «B» starts at 09:00 and its 90 s audio lasts until 09:01:30, so a notice at 09:01 has to
        // wait.
        Assert.Equal(new[] { "aviso: «B» (09:00) todavía estará sonando a las 09:01 todos los días. «Este aviso» esperará a que termine." },
            Cruces(Ev("A", "09:01"), false, Ev("B", "09:00")));
        // Inactive events are left out of the overlap check altogether.
        var inactivo = Ev("B", "09:00"); inactivo.Activo = false;
        Assert.Empty(Cruces(Ev("A", "09:00"), false, inactivo));
    }

    [Fact]
    public void LosTextosDicenLosDiasLasVecesYLosSegundosEnLenguajeLlano()
    {
        // Raw masks and flag combinations. Runs of consecutive days read as ranges ("De martes a
        // jueves"); separate days are listed with commas and "y".
        Assert.Equal(new[] { "Todos los días", "De lunes a viernes", "Los fines de semana", "Ningún día", "De martes a jueves",
                             "Los sábados", "Los lunes y miércoles", "Los lunes, miércoles y domingos" },
            new[] { 127, 31, 96, 0, Dias.M | Dias.X | Dias.J, Dias.S, Dias.L | Dias.X, Dias.L | Dias.X | Dias.D }.Select(Textos.DiasTexto).ToArray());
        Assert.Equal(new[] { "1 segundo", "30 segundos", "1 minuto", "2 minutos", "1 min 30 s" }, new[] { 1, 30, 60, 120, 90 }.Select(Textos.Segundos).ToArray());
        Assert.Equal(new[] { "una vez", "dos veces", "tres veces", "5 veces" }, new[] { 1, 2, 3, 5 }.Select(Textos.Veces).ToArray());

        // Two repetitions with a 5-second pause. The summary spells the count as a word ("dos
        // veces") through Veces and the pause through Segundos.
        var recreo = Ev("Recreo", "11:30", dias: Dias.LunesAViernes); recreo.Repeticiones = 2; recreo.IntervaloSeg = 5;
        Assert.Equal("De lunes a viernes, a las 11:30, sonará timbre.mp3 dos veces, con 5 segundos de pausa entre cada una.", Textos.Resumen(recreo, "timbre.mp3"));
        // A null audio name is shown as "(sin audio)", and a franja is described as looping
        // background music that stops at its end time.
        Assert.Equal("Todos los días, de 08:45 a 09:00, sonará (sin audio) como música de fondo; si termina antes, vuelve a empezar y se para a las 09:00.",
            Textos.Resumen(Ev("Música", "08:45", "franja", "09:00"), null));
    }
}
