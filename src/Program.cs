using System;
using System.Threading.Tasks;
using Dni_Remoto.Services;

namespace Dni_Remoto
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            // Con una huella (thumbprint) como argumento: eliminar ese certificado del almacén
            if (args.Length == 1)
            {
                // Only a single argument triggers removal. Any other count, including none, opens
                // a signing session instead.
                CertificatesService.DeleteCertificateStore(args[0]);
                logger.Log("🗑️ Certificate removed from CurrentUser\\My (if present): " + args[0]);
                return;
            }

            FirebaseService firebaseService = new();
            logger.Log("🆔 Session ID: " + firebaseService.UniqueId);

            // This waits for both certificates before the first line is read.
            await firebaseService.ListenForCertificates();

            // Cada línea es un dato (JSON) a firmar; una línea vacía o el fin de la entrada cierran la sesión
            string? line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                await firebaseService.SendDataToFirebase(line);
                // This gives null when no signature arrives in time, which the log shows as
                // "null".
                string? signedData = await firebaseService.ListenForSignedData();
                logger.Log("✍️ Signed data: " + (signedData ?? "null"));
            }

            // Only reached when input ends normally. An exception earlier leaves the session node
            // in place.
            await firebaseService.DeleteAllSessionData();
        }
    }
}
