using System;

namespace Dni_Remoto
{
    // Registro de la aplicación: escribe cada mensaje en la consola
    public static class logger
    {
        public static void Log(string message)
        {
            // Standard output only, with no timestamp or level.
            Console.WriteLine(message);
        }
    }
}
