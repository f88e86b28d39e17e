/*
 * Lists four license states with fixed numeric values zero through three.
 */
namespace GestorAvisos.Motor
{
    public enum EstadoLicencia
    {
        Prueba = 0,
        Licencia = 1,
        SinPermiso = 2,
        Desarrollo = 3,
    }
}
