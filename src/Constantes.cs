/*
 * Groups string tags as constants: six outcome labels running from queued and in progress to
 * completed, skipped, interrupted or failed, two event kinds (aviso and franja), and three
 * exception kinds (cancel, replace and extra).
 */
namespace GestorAvisos
{
    public static class Resultado
    {
        public const string EnCola = "EnCola";
        public const string EnCurso = "EnCurso";
        public const string Completado = "Completado";
        public const string Omitido = "Omitido";
        public const string Interrumpido = "Interrumpido";
        public const string Fallido = "Fallido";
    }

    public static class TipoEvento
    {
        public const string Aviso = "aviso";
        public const string Franja = "franja";
    }

    public static class TipoExcepcion
    {
        public const string Cancelar = "cancelar";
        public const string Sustituir = "sustituir";
        public const string Extra = "extra";
    }
}
