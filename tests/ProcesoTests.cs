/*
 * Runs the built engine as a child process, directly on Windows and through mono elsewhere. Each
 * run gets its own data folder, port and licence URL through environment variables. One test seeds
 * a history row left EnCurso, waits for ping and checks that startup closed the row as
 * Interrumpido. The other runs --dispositivos and reads the printed device list.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using GestorAvisos;
using GestorAvisos.Motor;
using Xunit;

/// <summary>The built program as a child process, as a user starts it.</summary>
public class ProcesoTests
{
    static Process Lanzar(string datos, string argumentos, int puerto = 0)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GestorAvisos.Motor.exe");
        // Outside Windows mono runs the program, with the exe path quoted as its first argument in
        // case it holds spaces.
        var i = new ProcessStartInfo(Nucleo.EsWindows ? exe : "mono", (Nucleo.EsWindows ? "" : "\"" + exe + "\" ") + argumentos)
        { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        i.EnvironmentVariables["GESTORAVISOS_DATOS"] = datos;
        i.EnvironmentVariables["GESTORAVISOS_PUERTO"] = puerto.ToString();
        i.EnvironmentVariables["GESTORAVISOS_LICENCIAS"] = "http://127.0.0.1:" + Motor.PuertoLibre() + "/api/v1/";
        return Process.Start(i);
    }

    [Fact]
    public void ArrancaEnConsolaYCierraComoInterrumpidoLoQueQuedoSonando()
    {
        string datos = Motor.Carpeta();
        // A row left playing by a previous run that ended abruptly.
        Directory.CreateDirectory(Path.Combine(datos, "historial"));
        // The file is named by the current UTC month, matching the history's
        // ejecuciones-yyyy-MM.jsonl pattern.
        File.WriteAllText(Path.Combine(datos, "historial", "ejecuciones-" + DateTime.UtcNow.ToString("yyyy-MM") + ".jsonl"),
            Json.Escribir(new Ejecucion { Id = "semilla", Clave = "semilla", Nombre = "Semilla", Tipo = "aviso",
                PrevistaUtc = Historial.Iso(DateTime.UtcNow.AddMinutes(-1)), Resultado = "EnCurso" }) + "\n");
        int puerto = Motor.PuertoLibre();
        using (var p = Lanzar(datos, "", puerto))
        using (var http = new HttpClient())
        {
            // Redirected output is drained asynchronously so a full pipe cannot block the child.
            p.OutputDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            try
            {
                string url = "http://127.0.0.1:" + puerto + "/api/";
                string ping = null;
                // Up to 60 tries half a second apart while the child starts.
                for (int i = 0; i < 60 && ping == null; i++)
                {
                    try { ping = http.GetStringAsync(url + "ping").Result; } catch { Thread.Sleep(500); }
                }
                Assert.Equal("{\"ok\":true,\"version\":\"1.0.5\"}", ping);
                // The engine writes its port to config/puerto.txt and its key, at least 32
                // characters, to config/acceso.txt; API calls then carry that key.
                Assert.Equal(puerto.ToString(), File.ReadAllText(Path.Combine(datos, "config", "puerto.txt")));
                string llave = File.ReadAllText(Path.Combine(datos, "config", "acceso.txt"));
                Assert.True(llave.Length >= 32);

                http.DefaultRequestHeaders.Add("X-GA-Llave", llave);
                var fila = Json.Objeto(http.GetStringAsync(url + "historial").Result);
                var semilla = Motor.Lista((object)fila["lineas"]).Single();
                Assert.Equal("Interrumpido", semilla["Resultado"]);
                Assert.StartsWith("El motor se cerró de forma inesperada mientras sonaba", (string)semilla["Motivo"]);
            }
            finally { p.Kill(); p.WaitForExit(); }
        }
    }

    [Fact]
    public void DispositivosListaLasSalidasSimuladasConLaPredeterminadaMarcada()
    {
        using (var p = Lanzar(Motor.Carpeta(), "--dispositivos"))
        {
            // Output is read to the end before waiting for exit; only lines containing sim- are
            // devices, with the default one starting with *.
            string salida = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(30000));
            Assert.Equal(0, p.ExitCode);
            var lineas = salida.Split('\n').Where(l => l.Contains("sim-")).ToList();
            Assert.Equal(2, lineas.Count);
            Assert.StartsWith("* Altavoces (Salida AUX al amplificador)", lineas[0]);
            Assert.EndsWith("[Conectado]  sim-aux", lineas[0].TrimEnd());
            Assert.StartsWith("  Monitor HDMI", lineas[1]);
            Assert.EndsWith("[Conectado]  sim-hdmi", lineas[1].TrimEnd());
        }
    }
}
