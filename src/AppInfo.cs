/*
 * Keeps the application's fixed identity and contact details (version, name, brand, web, phone,
 * messaging and email) as compile-time constants that other code reads.
 */
namespace GestorAvisos
{
    public static class AppInfo
    {
        public const string Version = "1.0.5";
        public const string Nombre = "Gestor de Avisos";
        public const string Marca = "Welvetor";
        public const string Web = "soporte.example";
        public const string Telefono = "900 000 001";
        public const string WhatsApp = "600 000 002";
        public const string Correo = "clientes@soporte.example";
    }
}
