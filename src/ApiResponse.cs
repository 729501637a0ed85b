namespace Dni_Remoto
{
    // Nodo dataSigned que escribe el móvil: {"signedData": "..."}
    public class ApiResponse
    {
        /// <summary>
        /// Named exactly as the JSON key "signedData", so it maps without a rename.
        /// </summary>
        public string? signedData { get; set; }
    }
}
