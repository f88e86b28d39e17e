/*
 * STAND-IN for the licence server, which can't be had here. It always refuses and never issues a
 * token: "trial" answers that this machine's trial is over, "activate" that the key is not valid,
 * "validate" and "deactivate" that the activation is not found. Each answer is a 4xx code with a
 * JSON body holding "status" and "message", as Licencia reads them.
 * Start: mono Licencias.exe PORT  (listens on http://127.0.0.1:PORT/; the engine takes
 * GESTORAVISOS_LICENCIAS=http://127.0.0.1:PORT/api/v1/).
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace GestorAvisos.Licencias
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int puerto;
            if (args.Length < 1 || !int.TryParse(args[0], out puerto)) { Console.Error.WriteLine("Uso: Licencias.exe PUERTO"); return 2; }
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
            http.Start();
            Console.WriteLine("Servidor de licencias (sustituto, siempre rechaza) en http://127.0.0.1:" + puerto + "/api/v1/");
            while (true)
            {
                var c = http.GetContext();
                using (var r = new StreamReader(c.Request.InputStream)) r.ReadToEnd();
                string ruta = c.Request.Url.AbsolutePath.TrimEnd('/');
                string accion = ruta.Substring(ruta.LastIndexOf('/') + 1);
                int codigo; string estado, mensaje;
                switch (c.Request.HttpMethod == "POST" ? accion : "")
                {
                    case "trial":
                        codigo = 403; estado = "TRIAL_EXPIRED"; mensaje = "La prueba en este equipo ha terminado."; break;
                    case "activate":
                        codigo = 400; estado = "INVALID_KEY"; mensaje = "La clave de licencia no es válida."; break;
                    case "validate":
                    case "deactivate":
                        codigo = 404; estado = "ACTIVATION_NOT_FOUND"; mensaje = "No se encuentra esa activación."; break;
                    default:
                        codigo = 404; estado = "NOT_FOUND"; mensaje = "Ruta desconocida."; break;
                }
                Console.WriteLine(c.Request.HttpMethod + " " + ruta + " -> " + codigo + " " + estado);
                byte[] b = Encoding.UTF8.GetBytes("{\"status\":\"" + estado + "\",\"message\":\"" + mensaje + "\"}");
                c.Response.StatusCode = codigo;
                c.Response.ContentType = "application/json; charset=utf-8";
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        }
    }
}
