/*
 * Decides whether the program may run by checking a signed licence or trial token that is bound to
 * this machine. A machine fingerprint (InstallId) is hashed from registry and WMI values.
 * Activation, validation, trial and deactivation go to an HTTPS server through Pedir; validate and
 * deactivate also carry an HMAC made with a per-install secret. Tokens returned by the server are
 * verified locally by LeerToken against an embedded Ed25519 key, then stored with the secret and a
 * highest-seen clock value in a DPAPI-encrypted file through Cargar and Guardar. At startup
 * CargarLocal sets Actual from the stored tokens without using the network; Comprobar, Activar and
 * Liberar later refresh it under one shared lock, and Permitido reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GestorAvisos.Motor
{
    /// <summary>
    /// Licencia anual por activación (protocolo «gestor-avisos»).
    ///
    ///   Clave → activación en UN equipo (install_id) → token firmado (Ed25519) que
    ///   se renueva con el servidor y se valida en local.
    ///
    ///   · El token se valida con la clave pública que va DENTRO del programa.
    ///   · Cada llamada al servidor con activación va firmada con el secreto del equipo
    ///     (HMAC) y con marca de tiempo y nonce.
    ///   · Si el reloj va hacia atrás no se da por buena la licencia sin conexión.
    ///   · Sin licencia se pide al servidor un periodo de prueba para este equipo.
    ///   · Las compilaciones de DESARROLLO (constante abajo) se saltan la licencia.
    ///
    /// Huella: MachineGuid de Windows mezclado con los números de serie de BIOS, placa y
    /// procesador; si no se lee ninguno, el nombre del equipo.
    /// </summary>
    public static class Licencia
    {
        /// <summary>
        /// Sent in request bodies and compared with the token's "prd" field in LeerToken, so a
        /// correctly signed token issued for another product is refused.
        /// </summary>
        public const string Producto = "gestor-avisos";

        // COMPILACIÓN DE DESARROLLO. Con este valor el programa hace caso omiso de la
        // licencia. NUNCA puede estar a true en el programa entregado a un cliente.
        public const bool EsCompilacionDesarrollo = false;
        /// <summary>
        /// CargarLocal and Comprobar check this before anything else; when it is true they publish
        /// a Desarrollo permit, and Permitido returns true for that state without looking at any
        /// date.
        /// </summary>
        static bool ModoDesarrollo { get { return EsCompilacionDesarrollo; } }

        // ------------------------------------------------------------- huella / equipo

        static string installId;
        /// <summary>
        /// Computed once and cached in installId, so the registry and WMI queries run only on the
        /// first read in each process. The result is "ga1." followed by the first 40 hex characters
        /// (160 bits) of SHA-256 over the sources joined with "|".
        /// </summary>
        public static string InstallId
        {
            get
            {
                if (installId != null) return installId;
                var bases = new List<string>();
                // The 64-bit registry view is opened explicitly so that a 32-bit process reads the
                // real MachineGuid rather than a redirected key; any failure just leaves this
                // source out of the list.
                try
                {
                    using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                              .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        if (k != null) bases.Add(Convert.ToString(k.GetValue("MachineGuid")));
                }
                catch { }
                // Wmi returns an empty string on any failure, so these three entries are always
                // added, and an empty one still adds its separator to the joined text.
                bases.Add(Wmi("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber"));
                bases.Add(Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"));
                bases.Add(Wmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId"));
                // Only when every source is null or empty. For example, with no registry key and
                // all three queries empty, the hashed text is "|||" followed by the machine name.
                if (bases.TrueForAll(string.IsNullOrEmpty)) bases.Add(Environment.MachineName);
                // A change to any source, such as a different board serial, gives a different id,
                // and stored tokens then fail the "ins" check in LeerToken.
                using (var h = SHA256.Create())
                    installId = "ga1." + Hex(h.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", bases)))).Substring(0, 40);
                return installId;
            }
        }

        /// <summary>
        /// Returns the trimmed property of the first object the query yields, or an empty string
        /// when the query yields nothing or throws.
        /// </summary>
        static string Wmi(string q, string prop)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(q))
                    foreach (ManagementObject o in s.Get())
                        return Convert.ToString(o[prop]).Trim();
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Lowercase, two characters per byte, so a 32-byte SHA-256 becomes 64 characters; the
        /// "ins" comparison and the HMAC header depend on this exact form.
        /// </summary>
        static string Hex(byte[] b)
        {
            var sb = new StringBuilder();
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Used to hash InstallId for the token binding: a token's "ins" field must equal this hex
        /// form, not the raw id.
        /// </summary>
        static string Sha256Hex(string s)
        {
            using (var h = SHA256.Create())
                return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        // ------------------------------------------------------------ almacén protegido

        static string RutaAlmacen { get { return Path.Combine(Rutas.Config, "licencia.dat"); } }

        /// <summary>
        /// Everything kept between runs: the activation id and HMAC secret from Activar, the latest
        /// licence token, the latest trial token, and MaxVisto, the largest Unix time in seconds
        /// seen so far, which is used to detect a clock set backwards. Code tests ActivationId
        /// against "" to decide whether this machine is activated.
        /// </summary>
        sealed class Almacen
        {
            public string ActivationId = "";
            public string Secreto = "";
            public string Token = "";
            public string TokenPrueba = "";
            public long MaxVisto;
        }

        /// <summary>
        /// Decrypts with DPAPI in machine scope plus Entropia, so the file only opens on this
        /// machine. A missing file, a failed decryption or unreadable JSON all give an empty
        /// Almacen, which callers treat as not activated and without a trial token.
        /// </summary>
        static Almacen Cargar()
        {
            try
            {
                if (!File.Exists(RutaAlmacen)) return new Almacen();
                byte[] de = ProtectedData.Unprotect(File.ReadAllBytes(RutaAlmacen), Entropia, DataProtectionScope.LocalMachine);
                var o = Json.Objeto(Encoding.UTF8.GetString(de));
                return new Almacen
                {
                    ActivationId = Json.Str(o, "act"),
                    Secreto = Json.Str(o, "sec"),
                    Token = Json.Str(o, "tok"),
                    TokenPrueba = Json.Str(o, "tri"),
                    MaxVisto = Json.Num(o, "max")
                };
            }
            catch { return new Almacen(); }      // corrupto = como si no estuviera
        }

        /// <summary>
        /// Writes the encrypted bytes to a ".tmp" file first, then deletes the old file and moves
        /// the temporary one into place, so a failed write leaves the previous file intact. Errors
        /// are logged and not thrown, so callers continue with their in-memory values even when
        /// nothing was saved.
        /// </summary>
        static void Guardar(Almacen a)
        {
            try
            {
                var o = new Dictionary<string, object>
                {
                    {"act", a.ActivationId}, {"sec", a.Secreto}, {"tok", a.Token},
                    {"tri", a.TokenPrueba}, {"max", a.MaxVisto}
                };
                byte[] de = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Escribir(o)), Entropia, DataProtectionScope.LocalMachine);
                string tmp = RutaAlmacen + ".tmp";
                File.WriteAllBytes(tmp, de);
                if (File.Exists(RutaAlmacen)) File.Delete(RutaAlmacen);
                File.Move(tmp, RutaAlmacen);
            }
            catch (Exception e) { Registro.Error("No se pudo guardar el permiso de licencia", e); }
        }

        // -------------------------------------------------------------- token firmado

        static long Ahora { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }
        /// <summary>
        /// Converts Unix seconds from token fields such as "grace" and "exp" into a UTC DateTime;
        /// for example 86400 gives one day after the epoch.
        /// </summary>
        static DateTime DeUnix(long s) { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(s); }

        // Carga útil del token si la firma Ed25519 es válida; null si no (o si no es un
        // token nuestro: producto o instalación distintos).
        public static Dictionary<string, object> LeerToken(string token)
        {
            try
            {
                if (string.IsNullOrEmpty(token)) return null;
                // Expected form: a base64url JSON body, one dot, and a base64url signature over
                // the raw body bytes. Any token with a different number of dots is refused.
                string[] partes = token.Split('.');
                if (partes.Length != 2) return null;
                byte[] cuerpo = B64Url(partes[0]), firma = B64Url(partes[1]);
                var o = Json.Objeto(Encoding.UTF8.GetString(cuerpo));
                string pem;
                // The "kid" field selects the verification key from ClavesPublicas, so a token
                // naming an unknown key fails before any signature arithmetic.
                if (!ClavesPublicas.TryGetValue(Json.Str(o, "kid"), out pem)) return null;   // clave desconocida
                // The signature covers the decoded body bytes, and the fields read afterwards come
                // from those same bytes; bad base64 or bad JSON throws and ends in the catch,
                // which returns null.
                if (!Ed25519.Verificar(Convert.FromBase64String(pem), cuerpo, firma)) return null;
                if (Json.Str(o, "prd") != Producto) return null;
                // A token copied from another machine carries a different hash here and gives
                // null, even though its signature is valid.
                if (Json.Str(o, "ins") != Sha256Hex(InstallId)) return null;                 // el token es de OTRO equipo
                return o;
            }
            catch { return null; }
        }

        /// <summary>
        /// Converts base64url to standard base64 and pads it to a multiple of four; for example a
        /// 43-character segment gets one "=" and decodes to 32 bytes.
        /// </summary>
        static byte[] B64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            while (s.Length % 4 != 0) s += "=";
            return Convert.FromBase64String(s);
        }

        // -------------------------------------------------------------- servidor (HTTPS)

        // GESTORAVISOS_LICENCIAS points the engine at another licence server (a stand-in on this machine).
        static string Api { get { string v = Environment.GetEnvironmentVariable("GESTORAVISOS_LICENCIAS"); return string.IsNullOrEmpty(v) ? "https://licencias.galbelor.example/api/v1/" : v; } }

        // Respuesta cruda del emisor. Red=true → no se ha podido hablar con él
        // (sin conexión, fallo de TLS o error del servidor); es distinto de un «no» con datos dentro.
        sealed class Respuesta
        {
            /// <summary>
            /// HTTP status of the response that was read; stays 0 when no response arrived.
            /// </summary>
            public int Codigo;
            public Dictionary<string, object> Datos;
            public bool Red;
        }

        /// <summary>
        /// POSTs JSON to Api plus ruta and always returns a Respuesta instead of throwing. When
        /// firmar is given, headers carry its activation id, a timestamp, a nonce and an
        /// HMAC-SHA256 keyed with firmar.Secreto.
        /// </summary>
        static Respuesta Pedir(string ruta, string cuerpo, Almacen firmar)
        {
            var r = new Respuesta();
            try
            {
                // ORing in Tls12 keeps any protocols that are already enabled and adds TLS 1.2;
                // the setting applies to the whole process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(Api + ruta);
                req.Method = "POST"; req.ContentType = "application/json"; req.Accept = "application/json";
                // 15 s: esto corre en segundo plano; el usuario no ve la espera.
                req.Timeout = 15000;
                req.UserAgent = "GestorAvisosGalbelor/1.0.5";
                byte[] de = Encoding.UTF8.GetBytes(cuerpo);
                if (firmar != null)
                {
                    // The signed text is "POST", the path, the Unix timestamp, a 32-character hex
                    // nonce and the lowercase SHA-256 hex of the exact body bytes, joined by
                    // newlines. The path is always "/api/v1/" plus ruta, for example
                    // "/api/v1/validate", whatever Api contains.
                    string ts = Ahora.ToString(), nonce = Guid.NewGuid().ToString("N"), cuer;
                    using (var sha = SHA256.Create()) cuer = Hex(sha.ComputeHash(de));
                    string baseFirma = "POST\n/api/v1/" + ruta + "\n" + ts + "\n" + nonce + "\n" + cuer;
                    string sig;
                    using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(firmar.Secreto)))
                        sig = Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(baseFirma)));
                    req.Headers["X-CW-Activation"] = firmar.ActivationId;
                    req.Headers["X-CW-Timestamp"] = ts;
                    req.Headers["X-CW-Nonce"] = nonce;
                    req.Headers["X-CW-Signature"] = sig;
                }
                using (var sc = req.GetRequestStream()) sc.Write(de, 0, de.Length);
                HttpWebResponse resp;
                // Status codes outside 2xx throw a WebException; taking its Response lets a 4xx
                // body, which carries status and message, be read like a success. Only when there
                // is no response at all, as with a timeout or a TLS failure, does it rethrow into
                // the outer catch.
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we) { resp = we.Response as HttpWebResponse; if (resp == null) throw; }
                using (resp)
                using (var lector = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    r.Codigo = (int)resp.StatusCode;
                    string cuerpoRespuesta = lector.ReadToEnd();
                    r.Datos = Json.Objeto(cuerpoRespuesta);
                    // An empty JSON object counts as no data, which marks the answer as unusable
                    // below.
                    if (r.Datos.Count == 0) r.Datos = null;
                }
                // Red means no usable answer: status 500 or above, or a body that gives no JSON
                // fields. A 404 with a JSON body is a real answer, while a 503 sends callers to
                // their offline fallback with stored tokens.
                if (r.Codigo >= 500 || r.Datos == null) r.Red = true;
            }
            catch { r.Red = true; }
            return r;
        }

        static string Cuerpo(Dictionary<string, object> d) { return Json.Escribir(d); }
        /// <summary>
        /// Null becomes an empty string, and longer strings are cut; for example a 150-character
        /// machine name becomes its first 120 characters.
        /// </summary>
        static string Recortar(string s, int n) { s = s ?? ""; return s.Length <= n ? s : s.Substring(0, n); }

        // -------------------------------------------------------------- permiso en marcha

        public static readonly TimeSpan CadaCuanto = TimeSpan.FromHours(6);

        /// <summary>
        /// Serialises CargarLocal, Comprobar, Activar and Liberar, so their reads and writes of the
        /// store and their network calls do not interleave.
        /// </summary>
        static readonly object Cerrojo = new object();
        /// <summary>
        /// Starts as SinPermiso with a "checking" message until CargarLocal or Comprobar replaces
        /// it. It is always replaced by a new object, and Permitido copies the reference once, so
        /// it reads all its fields from one permit.
        /// </summary>
        public static Permiso Actual = new Permiso { Estado = EstadoLicencia.SinPermiso, Mensaje = "Comprobando la licencia…" };
        /// <summary>
        /// Reads "ent.use_until" from the token payload as the end date shown in VenceUtc. It
        /// returns null when the token, "ent" or a positive value is missing. This is separate from
        /// "grace", which sets HastaUtc.
        /// </summary>
        static DateTime? Vence(Dictionary<string, object> t)
        {
            object e;
            if (t == null || !t.TryGetValue("ent", out e)) return null;
            var ent = e as Dictionary<string, object>;
            if (ent == null) return null;
            long hasta = Json.Num(ent, "use_until");
            return hasta > 0 ? (DateTime?)DeUnix(hasta) : null;
        }
        /// <summary>
        /// Desarrollo is always allowed, Licencia and Prueba only until HastaUtc, and any other
        /// state is refused. HastaUtc is the token's "grace" time for a licence and its "exp" time
        /// for a trial.
        /// </summary>
        public static bool Permitido
        {
            get
            {
                Permiso p = Actual;
                if (p.Estado == EstadoLicencia.Desarrollo) return true;
                if (p.Estado != EstadoLicencia.Licencia && p.Estado != EstadoLicencia.Prueba) return false;
                return DateTime.UtcNow <= p.HastaUtc;
            }
        }

        // Arranque: nada de red. Mira el token guardado y deja el estado para pintar
        // rápido; la comprobación de verdad va en segundo plano.
        public static void CargarLocal()
        {
            lock (Cerrojo)
            {
                if (ModoDesarrollo)
                {
                    Actual = new Permiso { Estado = EstadoLicencia.Desarrollo, HastaUtc = DateTime.UtcNow.AddDays(1), Mensaje = "Compilación de DESARROLLO: licencia simulada.", Modelo = "desarrollo" };
                    return;
                }
                Almacen a = Cargar();
                // The clock counts as set back when it is more than 600 seconds behind MaxVisto.
                // For example, with MaxVisto 1,000,000 a time of 999,300 is below 999,400 and
                // counts, while 999,500 is tolerated. A MaxVisto of 0 turns the check off.
                bool relojAtrasado = a.MaxVisto > 0 && Ahora < a.MaxVisto - 600;
                var t = LeerToken(a.Token);                 // licencia anual: token de Ed25519
                // The licence path needs an activation id, a verified ACTIVE token, a clock that
                // is not set back and a time no later than "grace"; only when that fails is the
                // trial token checked.
                if (a.ActivationId != "" && t != null && Json.Str(t, "st") == "ACTIVE" && !relojAtrasado && Ahora <= Json.Num(t, "grace"))
                {
                    Actual = new Permiso { Estado = EstadoLicencia.Licencia, HastaUtc = DeUnix(Json.Num(t, "grace")), VenceUtc = Vence(t), Modelo = Json.Str(t, "mdl"), SinConexion = true, Mensaje = "Licencia activa (comprobando con el servidor…)." };
                    return;
                }
                // The trial token needs no activation id or secret; it is checked with the same
                // signature and machine binding.
                var tr = LeerToken(a.TokenPrueba);          // prueba: mismo protocolo, sin secreto
                if (tr != null && Json.Str(tr, "st") == "TRIAL" && !relojAtrasado && Ahora < Json.Num(tr, "exp"))
                {
                    Actual = new Permiso { Estado = EstadoLicencia.Prueba, HastaUtc = DeUnix(Json.Num(tr, "exp")), VenceUtc = DeUnix(Json.Num(tr, "exp")), Modelo = "trial", SinConexion = true, Mensaje = "Periodo de prueba (comprobando con el servidor…)." };
                    return;
                }
                // Nothing usable is stored, so Permitido stays false until Comprobar gets an
                // answer. CargarLocal never writes the store and never moves MaxVisto forward.
                Actual = new Permiso { Estado = EstadoLicencia.SinPermiso, Mensaje = "Comprobando la licencia con el servidor…" };
            }
        }

        /// <summary>
        /// Runs the network check, stamps ComprobadoUtc, publishes the result as Actual and logs
        /// it. It holds the lock throughout, and ComprobarReal can make two requests, each with a
        /// 15-second timeout.
        /// </summary>
        public static Permiso Comprobar()
        {
            lock (Cerrojo)
            {
                Permiso p;
                if (ModoDesarrollo)
                    p = new Permiso { Estado = EstadoLicencia.Desarrollo, HastaUtc = DateTime.UtcNow.AddDays(1), Mensaje = "Compilación de DESARROLLO: licencia simulada. No válida para clientes.", Modelo = "desarrollo" };
                else
                    p = ComprobarReal();
                p.ComprobadoUtc = DateTime.UtcNow;
                Actual = p;
                Registro.Info("Licencia: " + p.Estado + " — " + p.Mensaje);
                return p;
            }
        }

        /// <summary>
        /// Advances MaxVisto, then validates the activation if there is one, and otherwise goes
        /// straight to the trial flow.
        /// </summary>
        static Permiso ComprobarReal()
        {
            Almacen a = Cargar();
            bool relojAtrasado = a.MaxVisto > 0 && Ahora < a.MaxVisto - 600;
            // MaxVisto only moves forward, and only while the clock is not set back. Every return
            // path below ends with a Guardar, so the new value is saved.
            if (!relojAtrasado && Ahora > a.MaxVisto) a.MaxVisto = Ahora;

            if (a.ActivationId != "")
            {
                // 1) ¿Sigue vigente esta activación?
                Respuesta r = Pedir("validate", Cuerpo(new Dictionary<string, object> { { "app_version", AppInfo.Version } }), a);
                // Only a real answer is interpreted here; when Red is set, control skips to the
                // offline check of the stored token.
                if (!r.Red)
                {
                    string tok = Json.Str(r.Datos, "token");
                    var t = LeerToken(tok);
                    string motivo = Json.Str(r.Datos, "status");
                    // ACTIVE de verdad = HTTP 200 con el token firmado en la mano.
                    if (r.Codigo == 200 && t != null && Json.Str(t, "st") == "ACTIVE")
                    {
                        a.Token = tok; Guardar(a);
                        return new Permiso { Estado = EstadoLicencia.Licencia, HastaUtc = DeUnix(Json.Num(t, "grace")), VenceUtc = Vence(t), Modelo = Json.Str(t, "mdl"), Mensaje = "Licencia activa en este equipo." };
                    }
                    // El emisor dice que la licencia está caducada/bloqueada: el programa
                    // NO puede seguir dando avisos. No caemos a «prueba»: una prueba jamás
                    // deshace una licencia expirada.
                    if (t != null && Json.Str(t, "st") != "ACTIVE" && motivo != "REVOKED")
                    {
                        a.Token = tok; Guardar(a);
                        string why = Json.Str(r.Datos, "message");
                        return new Permiso { Estado = EstadoLicencia.SinPermiso, VenceUtc = Vence(t), Modelo = Json.Str(t, "mdl"),
                            Mensaje = (why == "" ? "La licencia no está activa." : why) + " Los avisos están parados hasta que se renueve." };
                    }
                    // These statuses discard the activation completely, clearing id, secret and
                    // token. The machine then falls back to the trial flow, and the server's
                    // message is put in front of the trial message.
                    if (motivo == "ACTIVATION_NOT_FOUND" || motivo == "REVOKED" || motivo == "INVALID_SIGNATURE")
                    {
                        a.ActivationId = ""; a.Secreto = ""; a.Token = ""; Guardar(a);
                        Permiso p = ComprobarPrueba(a, relojAtrasado);
                        p.Mensaje = (Json.Str(r.Datos, "message") + " " + p.Mensaje).Trim();
                        return p;
                    }
                }
                // Sin conexión: ¿el último token sigue dentro de su margen?
                var ult = LeerToken(a.Token);
                if (ult != null && Json.Str(ult, "st") == "ACTIVE" && !relojAtrasado && Ahora <= Json.Num(ult, "grace"))
                {
                    Guardar(a);
                    return new Permiso { Estado = EstadoLicencia.Licencia, HastaUtc = DeUnix(Json.Num(ult, "grace")), VenceUtc = Vence(ult), Modelo = Json.Str(ult, "mdl"), SinConexion = true,
                        Mensaje = "Licencia activa (sin conexión con el servidor; funciona sin Internet hasta el " + DeUnix(Json.Num(ult, "grace")).ToLocalTime().ToString("dd/MM/yyyy HH:mm") + ")." };
                }
                Guardar(a);
                // VenceUtc still comes from the stored token when it can be read, and the message
                // depends on whether the clock was judged to be set back.
                return new Permiso { Estado = EstadoLicencia.SinPermiso, VenceUtc = Vence(ult),
                    Mensaje = relojAtrasado ? "La hora del equipo no es correcta. Corrígela y conéctate a Internet." : "Hace demasiado tiempo que no se puede comprobar la licencia. Conecta el equipo a Internet." };
            }

            // Sin licencia: ¿hay (o puede empezar) el periodo de prueba en este equipo?
            return ComprobarPrueba(a, relojAtrasado);
        }

        // Pide/recupera la prueba y admite un «TRIAL_EXPIRED» firmado como
        // respuesta DEFINITIVA: la prueba está gastada.
        static Permiso ComprobarPrueba(Almacen a, bool relojAtrasado)
        {
            // Unsigned, since no secret exists without an activation; the trial is requested for
            // this InstallId.
            var body = new Dictionary<string, object>
            {
                { "product", Producto }, { "install_id", InstallId },
                { "device_name", Recortar(Environment.MachineName, 120) },
                { "app_version", AppInfo.Version }
            };
            Respuesta r = Pedir("trial", Cuerpo(body), null);
            if (!r.Red)
            {
                string tok = Json.Str(r.Datos, "token");
                var t = LeerToken(tok);
                string motivo = Json.Str(r.Datos, "status");
                // Only a verified TRIAL token whose "exp" is still in the future is stored; it
                // grants Prueba until that time.
                if (t != null && Json.Str(t, "st") == "TRIAL" && Json.Num(t, "exp") > Ahora)
                {
                    a.TokenPrueba = tok; Guardar(a);
                    return new Permiso { Estado = EstadoLicencia.Prueba, HastaUtc = DeUnix(Json.Num(t, "exp")), VenceUtc = DeUnix(Json.Num(t, "exp")), Modelo = "trial",
                        Mensaje = "Periodo de prueba en este equipo." };
                }
                // Either a verified token or the bare status "TRIAL_EXPIRED" ends the trial. Only
                // a verified token is stored, so the offline branch below can repeat the refusal
                // later.
                if ((t != null && Json.Str(t, "st") == "TRIAL_EXPIRED") || motivo == "TRIAL_EXPIRED")
                {
                    if (t != null) a.TokenPrueba = tok;       // el token firmado queda de respaldo
                    Guardar(a);
                    return new Permiso { Estado = EstadoLicencia.SinPermiso, Mensaje = "La prueba en este equipo ha terminado. Introduce una clave de licencia." };
                }
                // Any other real answer refuses, except rate limiting (status "RATE_LIMITED" or
                // HTTP 429), which falls through to the stored trial token just as a network
                // failure does.
                if (motivo != "RATE_LIMITED" && r.Codigo != 429)      // con límite de peticiones se sigue con el último token
                {
                    Guardar(a);
                    return new Permiso { Estado = EstadoLicencia.SinPermiso, Mensaje = "Este equipo necesita una clave de licencia para dar los avisos. Pídela a Welvetor: 900 000 000 · WhatsApp 600 000 000." };
                }
            }
            // Sin conexión: el último token de prueba firmado sigue sirviendo hasta que expire.
            var u = LeerToken(a.TokenPrueba);
            Guardar(a);
            if (u != null && Json.Str(u, "st") == "TRIAL" && !relojAtrasado && Ahora < Json.Num(u, "exp"))
            {
                return new Permiso { Estado = EstadoLicencia.Prueba, HastaUtc = DeUnix(Json.Num(u, "exp")), VenceUtc = DeUnix(Json.Num(u, "exp")), SinConexion = true, Modelo = "trial",
                    Mensaje = "Prueba en este equipo (sin conexión con el servidor)." };
            }
            if (u != null && Json.Str(u, "st") == "TRIAL_EXPIRED")
            {
                return new Permiso { Estado = EstadoLicencia.SinPermiso, Mensaje = "La prueba en este equipo ha terminado. Introduce una clave de licencia." };
            }
            // There is no stored trial token at all, which happens on a first run with no usable
            // server answer.
            return new Permiso { Estado = EstadoLicencia.SinPermiso, Mensaje = "La primera vez hace falta Internet para comprobar la licencia. Conecta el equipo y pulsa «Comprobar ahora»." };
        }

        public static string Activar(string clave)
        {
            lock (Cerrojo)
            {
                // Normalises the key; for example " cw-abcde fghij " becomes "CW-ABCDEFGHIJ".
                // Anything shorter than 10 characters after this is rejected without a request.
                // The method returns null on success and a user-facing message otherwise.
                clave = (clave ?? "").Trim().ToUpperInvariant().Replace(" ", "");
                if (clave.Length < 10) return "Escribe la clave completa (CW-XXXXX-XXXXX-XXXXX-XXXXX).";
                var body = new Dictionary<string, object>
                {
                    { "license_key", clave }, { "product", Producto }, { "install_id", InstallId },
                    { "device_name", Recortar(Environment.MachineName, 120) },
                    { "platform", "windows" }, { "app_version", AppInfo.Version }
                };
                // Unsigned, because the install secret only comes back in the reply to this
                // request.
                Respuesta r = Pedir("activate", Cuerpo(body), null);
                if (r.Red) return "No hay conexión con licencias.galbelor.example. Comprueba Internet y vuelve a intentarlo.";
                var t = LeerToken(Json.Str(r.Datos, "token"));
                // Success needs status 200 or 201, a verified ACTIVE token and a non-empty
                // install_secret.
                if ((r.Codigo == 200 || r.Codigo == 201) && t != null && Json.Str(t, "st") == "ACTIVE"
                    && Json.Str(r.Datos, "install_secret") != "")
                {
                    // Reloads the store so that the existing trial token and MaxVisto are kept,
                    // then replaces the activation id, the secret and the token.
                    var a = Cargar();
                    a.ActivationId = Json.Str(r.Datos, "activation_id");
                    a.Secreto = Json.Str(r.Datos, "install_secret");
                    a.Token = Json.Str(r.Datos, "token");
                    if (Ahora > a.MaxVisto) a.MaxVisto = Ahora;
                    Guardar(a);
                    Actual = new Permiso { Estado = EstadoLicencia.Licencia, HastaUtc = DeUnix(Json.Num(t, "grace")), VenceUtc = Vence(t), Modelo = Json.Str(t, "mdl"), ComprobadoUtc = DateTime.UtcNow, Mensaje = "Licencia activa en este equipo." };
                    Registro.Info("Licencia activada en este equipo.");
                    return null;
                }
                // A success status whose token fails verification is reported as a signature
                // problem rather than passed on as success.
                if (r.Codigo == 200 || r.Codigo == 201)
                    return "La respuesta del servidor no es válida (firma). Avisa a Welvetor (900 000 000).";
                string msg = Json.Str(r.Datos, "message");
                return msg == "" ? ("No se ha podido activar (código " + r.Codigo + ").") : msg;
            }
        }

        /// <summary>
        /// Sends a signed deactivate request with the stored secret. "ACTIVATION_NOT_FOUND" also
        /// clears the local activation, because the server holds nothing to release. The trial
        /// token and MaxVisto are kept. The method returns null on success; on any other answer the
        /// local activation stays as it was.
        /// </summary>
        public static string Liberar()
        {
            lock (Cerrojo)
            {
                var a = Cargar();
                if (a.ActivationId == "") return "Este equipo no tiene licencia activada.";
                Respuesta r = Pedir("deactivate", "{}", a);
                if (r.Red) return "No hay conexión con licencias.galbelor.example.";
                string est = Json.Str(r.Datos, "status");
                if (est == "DEACTIVATED" || est == "ACTIVATION_NOT_FOUND")
                {
                    a.ActivationId = ""; a.Secreto = ""; a.Token = "";
                    Guardar(a);
                    Actual = new Permiso { Estado = EstadoLicencia.SinPermiso, ComprobadoUtc = DateTime.UtcNow, Mensaje = "Licencia liberada. Ya puedes usar la clave en otro equipo." };
                    return null;
                }
                string msg = Json.Str(r.Datos, "message");
                return msg == "" ? ("No se ha podido liberar (código " + r.Codigo + ").") : msg;
            }
        }

        // -------------------------------------------------------------- claves

        // Claves públicas de verificación que VIAJAN DENTRO del programa: con ellas no se
        // pueden fabricar licencias válidas.
        static readonly Dictionary<string, string> ClavesPublicas = new Dictionary<string, string>
        {
            { "k20261112", "wXo3WxInmhf8q0zDj0C5x3/FXLj/YYG5NAhweyVi0R0=" }
        };

        // Entropía del cifrado local de DPAPI.
        static readonly byte[] Entropia = Encoding.UTF8.GetBytes("GalbeLor.GestorAvisos.Licencia.v1");
    }

    // -------------------------------------------------------------------------------
    // Verificación de firmas Ed25519 (RFC 8032), en C# puro con System.Numerics.
    public static class Ed25519
    {
        /// <summary>
        /// Field prime 2^255 − 19; all coordinates are reduced modulo P.
        /// </summary>
        static readonly System.Numerics.BigInteger P = System.Numerics.BigInteger.Pow(2, 255) - 19;
        /// <summary>
        /// Order of the base point's subgroup; signature scalars must be below it.
        /// </summary>
        static readonly System.Numerics.BigInteger L = System.Numerics.BigInteger.Pow(2, 252) + System.Numerics.BigInteger.Parse("27742317777372353535851937790883648493");
        /// <summary>
        /// Curve constant d = −121665/121666 mod P.
        /// </summary>
        static readonly System.Numerics.BigInteger D = Mod(-121665 * Inv(121666));
        /// <summary>
        /// 2^((P−1)/4) mod P is a square root of −1; RecoverX uses it when the first candidate root
        /// squares to −x².
        /// </summary>
        static readonly System.Numerics.BigInteger SqrtM1 = System.Numerics.BigInteger.ModPow(2, (P - 1) / 4, P);
        // Punto base en coordenadas extendidas [X,Y,Z,T] (afín: y=4/5, x positiva).
        static readonly System.Numerics.BigInteger[] G = Base();

        /// <summary>
        /// C#'s % keeps the sign of the dividend, so P is added and the result reduced again; for
        /// example −3 maps to P − 3.
        /// </summary>
        static System.Numerics.BigInteger Mod(System.Numerics.BigInteger a) { return ((a % P) + P) % P; }

        /// <summary>
        /// Fermat inverse a^(P−2) mod P; an input of 0 gives 0.
        /// </summary>
        static System.Numerics.BigInteger Inv(System.Numerics.BigInteger a) { return System.Numerics.BigInteger.ModPow(Mod(a), P - 2, P); }

        /// <summary>
        /// Builds the base point from y = 4/5 with the even x (sign 0), Z = 1 and T = x·y.
        /// </summary>
        static System.Numerics.BigInteger[] Base()
        {
            System.Numerics.BigInteger y = Mod(4 * Inv(5));
            System.Numerics.BigInteger x = RecoverX(y, 0);
            return new[] { x, y, System.Numerics.BigInteger.One, Mod(x * y) };
        }

        // Suma de puntos en coordenadas extendidas (RFC 8032, a = -1; fórmula «add-2008-hwcd»).
        static System.Numerics.BigInteger[] Add(System.Numerics.BigInteger[] p, System.Numerics.BigInteger[] q)
        {
            // Points are [X, Y, Z, T] with x = X/Z, y = Y/Z and T = XY/Z, and the result keeps
            // that form. These formulas also work when p equals q, which is how Mul doubles.
            System.Numerics.BigInteger A = Mod((p[1] - p[0]) * (q[1] - q[0]));
            System.Numerics.BigInteger B = Mod((p[1] + p[0]) * (q[1] + q[0]));
            System.Numerics.BigInteger C = Mod(2 * p[3] * q[3] * D);
            System.Numerics.BigInteger Dd = Mod(2 * p[2] * q[2]);
            System.Numerics.BigInteger E = B - A, F = Dd - C, G2 = Dd + C, H = B + A;
            return new[] { Mod(E * F), Mod(G2 * H), Mod(F * G2), Mod(E * H) };
        }

        /// <summary>
        /// Double-and-add from the lowest bit, starting at the neutral point (0, 1, 1, 0). For
        /// example, s = 5 (binary 101) adds p, skips 2p, then adds 4p, giving 5p.
        /// </summary>
        static System.Numerics.BigInteger[] Mul(System.Numerics.BigInteger s, System.Numerics.BigInteger[] p)
        {
            System.Numerics.BigInteger[] q = { System.Numerics.BigInteger.Zero, System.Numerics.BigInteger.One, System.Numerics.BigInteger.One, System.Numerics.BigInteger.Zero };
            while (s > 0) { if (!s.IsEven) q = Add(q, p); p = Add(p, p); s >>= 1; }
            return q;
        }

        /// <summary>
        /// Compares projectively by cross-multiplying with Z, so different representations of the
        /// same affine point compare equal; T is not compared.
        /// </summary>
        static bool Equal(System.Numerics.BigInteger[] p, System.Numerics.BigInteger[] q)
        {
            return Mod(p[0] * q[2] - q[0] * p[2]).IsZero && Mod(p[1] * q[2] - q[1] * p[2]).IsZero;
        }

        // x a partir de y; sign = bit x del punto comprimido (RFC 8032 §5.1.3).
        static System.Numerics.BigInteger RecoverX(System.Numerics.BigInteger y, int sign)
        {
            // A y at or above P is not a valid encoding; −1 marks failure to the caller.
            if (y >= P) return -1;
            // From the curve equation −x² + y² = 1 + d·x²·y², x² = (y² − 1)/(d·y² + 1).
            System.Numerics.BigInteger x2 = Mod((y * y - 1) * Inv(D * y * y + 1));
            // x = 0 has no odd form, so an encoding with sign bit 1 for it is rejected.
            if (x2.IsZero) return sign == 1 ? (System.Numerics.BigInteger)(-1) : System.Numerics.BigInteger.Zero;
            // Because P ≡ 5 mod 8, x2^((P+3)/8) is a square root of x2 or of −x2; in the second
            // case multiplying by SqrtM1 corrects it.
            System.Numerics.BigInteger x = System.Numerics.BigInteger.ModPow(x2, (P + 3) / 8, P);
            if (!Mod(x * x - x2).IsZero) x = Mod(x * SqrtM1);
            if (!Mod(x * x - x2).IsZero) return -1;                    // no hay x: punto inválido
            // Picks the root whose lowest bit matches the sign bit.
            if ((int)(x & 1) != sign) x = P - x;
            return x;
        }

        // Entero little-endian sin signo (con un byte extra a cero): nunca sale negativo,
        // aunque el byte más significativo venga con el bit 7 puesto.
        static System.Numerics.BigInteger FromLE(byte[] b, int off, int len)
        {
            // The extra zero byte at the top makes BigInteger read the value as positive; e.g.
            // bytes {0xFF} would read −1 without it.
            byte[] t = new byte[len + 1];
            Array.Copy(b, off, t, 0, len);
            return new System.Numerics.BigInteger(t);
        }

        static System.Numerics.BigInteger[] Decompress(byte[] s, int off)
        {
            // Bit 255 of the 32-byte encoding holds the sign of x and is removed from y.
            System.Numerics.BigInteger y = FromLE(s, off, 32);
            int sign = (int)((y >> 255) & 1);
            y &= (System.Numerics.BigInteger.One << 255) - 1;
            System.Numerics.BigInteger x = RecoverX(y, sign);
            // Returns null when no x exists, and Verificar then refuses the signature.
            return x >= 0 ? new[] { x, y, System.Numerics.BigInteger.One, Mod(x * y) } : null;
        }

        // RFC 8032 §5.1.7: comprobar [s]B = R + [k]A, k = SHA-512(R ‖ A ‖ M) mod L.
        public static bool Verificar(byte[] clavePublica, byte[] mensaje, byte[] firma)
        {
            // Needs a 32-byte public key and a 64-byte signature, R followed by s.
            if (clavePublica == null || clavePublica.Length != 32 || firma == null || firma.Length != 64) return false;
            var A = Decompress(clavePublica, 0);
            var R = Decompress(firma, 0);
            if (A == null || R == null) return false;
            System.Numerics.BigInteger s = FromLE(firma, 32, 32);
            // Values of s at or above L are refused, so only the canonical form of each signature
            // is accepted.
            if (s >= L) return false;                                  // firma no canónica
            byte[] h;
            using (var sha = System.Security.Cryptography.SHA512.Create())
            {
                // The hash input is R, then the public key, then the message, in that order.
                byte[] data = new byte[64 + mensaje.Length];
                Array.Copy(firma, 0, data, 0, 32);
                Array.Copy(clavePublica, 0, data, 32, 32);
                Array.Copy(mensaje, 0, data, 64, mensaje.Length);
                h = sha.ComputeHash(data);
            }
            // The 64-byte hash is read as a little-endian integer and reduced mod L.
            System.Numerics.BigInteger k = FromLE(h, 0, 64) % L;
            // Checks [s]G = R + [k]A; A and R were both decompressed and checked above.
            return Equal(Mul(s, G), Add(R, Mul(k, A)));
        }
    }
}
