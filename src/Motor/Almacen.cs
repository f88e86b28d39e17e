/*
 * Keeps the whole schedule in memory behind one lock and mirrors each change to datos.json. Cargar
 * must run first, because every other member reads the datos field. After that, readers get JSON
 * round-trip copies, and writers either edit a copy through Cambiar or hand over a whole object to
 * Reemplazar. Each write raises Revision by one and swaps the in-memory object only after the file
 * write returns.
 */
using System;
using System.Collections.Generic;

namespace GestorAvisos.Motor
{
    /// <summary>
    /// Datos.json con su cerrojo y su revisión.
    /// </summary>
    public class Almacen
    {
        private readonly object cerrojo = new object();
        private Datos datos;

        public string Ruta { get { return System.IO.Path.Combine(Rutas.Config, "datos.json"); } }

        public void Cargar()
        {
            lock (cerrojo)
            {
                // The check passed to Disco.LeerSeguro accepts a text only if it parses as Datos
                // without throwing and gives a non-null result.
                var txt = Disco.LeerSeguro(Ruta, t => { try { return Json.Leer<Datos>(t) != null; } catch { return false; } });
                datos = txt == null ? new Datos() : Json.Leer<Datos>(txt);
                // Null lists and settings are filled in so that later code can enumerate them
                // without null checks.
                if (datos.Ajustes == null) datos.Ajustes = new Ajustes();
                if (datos.Audios == null) datos.Audios = new List<Audio>();
                if (datos.Eventos == null) datos.Eventos = new List<Evento>();
                if (datos.Excepciones == null) datos.Excepciones = new List<Excepcion>();
                if (txt == null) Registro.Info("No había datos guardados: se empieza con un horario vacío.");
            }
        }

        public Datos Instantanea()
        {
            lock (cerrojo) return Json.Leer<Datos>(Json.Escribir(datos));
        }

        public long Revision { get { lock (cerrojo) return datos.Revision; } }

        public T Cambiar<T>(Func<Datos, T> cambio)
        {
            lock (cerrojo)
            {
                // Works on a copy, so if cambio or the disk write throws, datos keeps its previous
                // content and revision.
                var copia = Json.Leer<Datos>(Json.Escribir(datos));
                T r = cambio(copia);
                copia.Revision = datos.Revision + 1;
                Disco.EscribirAtomico(Ruta, Json.Escribir(copia));
                datos = copia;
                return r;
            }
        }

        public void Reemplazar(Datos nuevo)
        {
            lock (cerrojo)
            {
                nuevo.Revision = datos.Revision + 1;
                Disco.EscribirAtomico(Ruta, Json.Escribir(nuevo));
                // From here on, the stored object is the caller's own instance, with its Revision
                // overwritten.
                datos = nuevo;
            }
        }
    }
}
