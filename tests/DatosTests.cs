/*
 * Tests the engine's storage and licence helpers directly, without HTTP. They cover atomic writes
 * with a fallback copy, the history's one-row-per-key rule, the marking of an audio whose file is
 * missing, and the Ed25519 and token checks. Tests that build their own Historial or Almacen run
 * inside Motor.Aparte, which points GESTORAVISOS_DATOS at a new folder and then restores it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using GestorAvisos;
using GestorAvisos.Motor;
using Xunit;

/// <summary>The files the engine keeps, and the checks behind the licence.</summary>
public class DatosTests
{
    [Fact]
    public void LaEscrituraAtomicaGuardaLaAnteriorYLaLecturaVuelveAElla()
    {
        // Each write keeps the previous content in .anterior; when the main file holds text the
        // check rejects, LeerSeguro returns the .anterior copy.
        string ruta = Path.Combine(Motor.Carpeta(), "datos.json");
        Disco.EscribirAtomico(ruta, "uno");
        Disco.EscribirAtomico(ruta, "dos");
        Assert.Equal("dos", File.ReadAllText(ruta));
        Assert.Equal("uno", File.ReadAllText(ruta + ".anterior"));
        File.WriteAllText(ruta, "roto");
        Assert.Equal("uno", Disco.LeerSeguro(ruta, t => t != "roto"));
    }

    [Fact]
    public void ElHistorialGuardaUnaFilaPorClaveYSaltaLasLineasDanadas()
    {
        Motor.Aparte(() =>
        {
            var h = new Historial();
            h.Cargar();
            // Only the first row for key k is accepted; after a broken line is appended to the
            // month's file, a fresh load skips it and still finds row 1.
            Assert.True(h.Reclamar(new Ejecucion { Id = "1", Clave = "k", Resultado = "EnCola" }));
            Assert.False(h.Reclamar(new Ejecucion { Id = "2", Clave = "k", Resultado = "EnCola" }));
            File.AppendAllText(Directory.GetFiles(Rutas.Historial).Single(), "{roto\n");

            var leido = new Historial();
            leido.Cargar();
            Assert.Equal("1", leido.DeClave("k").Single().Id);
        });
    }

    [Fact]
    public void UnAudioSinFicheroQuedaDanadoYNoSePuedeProgramar()
    {
        Motor.Aparte(() =>
        {
            var a = new GestorAvisos.Motor.Almacen();
            a.Cargar();
            a.Cambiar(d => { d.Audios.Add(new Audio { Id = "x", Nombre = "Perdido.mp3", Archivo = "perdido.mp3" }); return 0; });
            // The missing file marks the audio danado; Revisar reports 1 on both calls, and
            // validating an event that uses it yields one message naming the audio.
            Assert.Equal(1, Biblioteca.Revisar(a));
            Assert.Equal(1, Biblioteca.Revisar(a));
            var datos = a.Instantanea();
            Assert.Equal("danado", datos.Audios.Single().Estado);
            var e = new Evento { Nombre = "Entrada", Hora = "09:00", Dias = Dias.Todos, AudioId = "x" };
            Assert.Equal("El audio «Perdido.mp3» está dañado: Falta el fichero en la biblioteca. Sustitúyelo en Audios.",
                Validacion.Evento(e, datos, false).Single().Texto);
        });
    }

    /// <summary>
    /// Each pair of hex digits becomes one byte.
    /// </summary>
    static byte[] Hex(string h) => Enumerable.Range(0, h.Length / 2).Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16)).ToArray();

    [Fact]
    public void LaFirmaEd25519SeVerificaYUnTokenMalFormadoSeRechaza()
    {
        // RFC 8032, section 7.1, TEST 1 (empty message).
        byte[] clave = Hex("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
        byte[] firma = Hex("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b");
        Assert.True(Ed25519.Verificar(clave, new byte[0], firma));
        // Changing the message makes verification fail; LeerToken returns null for text with no
        // dot, with two dots, and for a two-part token with kid otra.
        Assert.False(Ed25519.Verificar(clave, new byte[] { 0x72 }, firma));

        Assert.Null(Licencia.LeerToken("sin-punto"));
        Assert.Null(Licencia.LeerToken("a.b.c"));
        string cuerpo = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"kid\":\"otra\",\"prd\":\"gestor-avisos\"}"));
        Assert.Null(Licencia.LeerToken(cuerpo + "." + Convert.ToBase64String(firma)));
    }
}
