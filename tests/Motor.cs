using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using GestorAvisos.Motor;
using Xunit;

// The tests share one engine, one data folder and the process environment: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The test process's one engine, started as Program starts it in console mode, with
/// its own data folder, its own port and the licence server pointed at a closed local port.</summary>
static class Motor
{
    public static Nucleo Nucleo;
    public static string Datos, Llave, Url;
    static readonly HttpClient Http = new HttpClient();

    public static int PuertoLibre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    public static string Carpeta()
    {
        string d = Path.Combine(Path.GetTempPath(), "gestoravisos-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static string Demo(string nombre) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "demo", nombre);

    public static void Arrancar()
    {
        if (Nucleo != null) return;
        Datos = Carpeta();
        Environment.SetEnvironmentVariable("GESTORAVISOS_DATOS", Datos);
        Environment.SetEnvironmentVariable("GESTORAVISOS_PUERTO", PuertoLibre().ToString());
        Environment.SetEnvironmentVariable("GESTORAVISOS_LICENCIAS", "http://127.0.0.1:" + PuertoLibre() + "/api/v1/");
        Nucleo = new Nucleo();
        Assert.True(Nucleo.Iniciar(Program.Puerto()));
        Url = "http://127.0.0.1:" + Program.Puerto();
        Llave = File.ReadAllText(Path.Combine(Datos, "config", "acceso.txt"));
        Json("POST", "/api/demo");
    }

    /// <summary>Runs code that works on Rutas in a data folder of its own.</summary>
    public static void Aparte(Action a)
    {
        string antes = Environment.GetEnvironmentVariable("GESTORAVISOS_DATOS");
        Environment.SetEnvironmentVariable("GESTORAVISOS_DATOS", Carpeta());
        try { a(); }
        finally { Environment.SetEnvironmentVariable("GESTORAVISOS_DATOS", antes); }
    }

    public static HttpResponseMessage Enviar(string metodo, string ruta, HttpContent cuerpo = null, string llave = null, string origen = null)
    {
        Arrancar();
        var m = new HttpRequestMessage(new HttpMethod(metodo), Url + ruta);
        if (metodo != "GET") m.Content = cuerpo ?? new ByteArrayContent(new byte[0]);
        if ((llave ?? Llave) != "") m.Headers.Add("X-GA-Llave", llave ?? Llave);
        if (origen != null) m.Headers.Add("Origin", origen);
        return Http.SendAsync(m).Result;
    }

    /// <summary>Sends a JSON body (if any), checks the status code and returns the parsed answer.</summary>
    public static dynamic Json(string metodo, string ruta, object cuerpo = null, int codigo = 200)
    {
        var r = Enviar(metodo, ruta, cuerpo == null ? null : new StringContent(new JavaScriptSerializer().Serialize(cuerpo)));
        string t = r.Content.ReadAsStringAsync().Result;
        Assert.True(codigo == (int)r.StatusCode, (int)r.StatusCode + " " + t);
        return new JavaScriptSerializer().DeserializeObject(t);
    }

    public static IEnumerable<dynamic> Lista(object o) => ((System.Collections.IEnumerable)o).Cast<dynamic>();

    /// <summary>Waits up to 10 s for a condition that the engine's loop brings about.</summary>
    public static void Esperar(Func<bool> hecho)
    {
        for (int i = 0; i < 100 && !hecho(); i++) Thread.Sleep(100);
        Assert.True(hecho());
    }
}
