using System;

namespace GestorAvisos.Motor;

/// <summary>Estado de una licencia comprobada ante el servidor.</summary>
public class Permiso
{
    public EstadoLicencia Estado;
    public DateTime HastaUtc;          // hasta cuándo no hace falta volver a llamar
    public DateTime? VenceUtc;         // vencimiento del servicio contratado
    public bool SinConexion;
    public DateTime ComprobadoUtc;     // cuándo se habló de verdad con el servidor
    public string Mensaje = "";
    public string Modelo = "";
}
