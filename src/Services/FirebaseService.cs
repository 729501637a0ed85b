using System;
using System.IO;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Dni_Remoto.Services
{	
    public class FirebaseService
    {
        private static readonly HttpClient httpClient = new();
        private readonly string databaseUrl;
        public string UniqueId { get; private set; }

        // /dataTransfer/{UniqueId}/certificates Firebase database path where certificates will appear
        public string CertificatesPath => "dataTransfer/" + UniqueId + "/certificates";
        // /dataTransfer/{UniqueId}/dataToSign/ Firebase database path where the data to sign is written
        public string DataToSignPath => "dataTransfer/" + UniqueId + "/dataToSign";
        // /dataTransfer/{UniqueId}/dataSigned/ Firebase database path where the signed data will appear
        public string SignedDataPath => "dataTransfer/" + UniqueId + "/dataSigned";

        public FirebaseService()
        {
            string jsonPath = "appSettings.json";
            string jsonContent = File.ReadAllText(jsonPath);
            JObject appSettings = JObject.Parse(jsonContent);
            JToken firebaseSection = appSettings["Firebase"];
            string credentialsFile = firebaseSection["CredentialsFile"].ToString();
            databaseUrl = firebaseSection["DatabaseUrl"].ToString().TrimEnd('/');

            GoogleCredential googleCredential = GoogleCredential.FromFile(credentialsFile);
            // Token OAuth2 para la API REST de Realtime Database, en cada petición
            string accessToken = googleCredential.CreateScoped("https://www.googleapis.com/auth/firebase.database", "https://www.googleapis.com/auth/userinfo.email").UnderlyingCredential.GetAccessTokenForRequestAsync().Result;
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            UniqueId = GenerateUniqueId().Result;

        }

        private async Task<string> GenerateUniqueId()
        {
            logger.Log("🔍 Generating Unique ID...");
            string dbUrl = databaseUrl + "/dataTransfer.json";
            logger.Log("🔗 Firebase URL: " + dbUrl);

            HttpResponseMessage response = await httpClient.PostAsync(
                dbUrl,
                new StringContent("{}", Encoding.UTF8, "application/json")
            ).ConfigureAwait(false);
            logger.Log("after post");

            if (response.IsSuccessStatusCode)
            {
                logger.Log("✅ Successfully wrote to Firebase.");
                string responseContent = await response.Content.ReadAsStringAsync();
                logger.Log("📥 Response from Firebase: " + responseContent);
                string uniqueId = JsonConvert.DeserializeObject<JObject>(responseContent)["name"]?.ToString();
                return uniqueId ?? Guid.NewGuid().ToString();
            }
            else
            {
                string errorResponse = await response.Content.ReadAsStringAsync();
                logger.Log("❌ Failed to write to Firebase!");
                logger.Log($"📛 HTTP Status Code: {response.StatusCode}");
                logger.Log("📛 HTTP Response: " + errorResponse);
                logger.Log("⚠️ Using GUID as fallback Unique ID.");
                return Guid.NewGuid().ToString();
            }
        }

        public async Task ListenForCertificates()
        {
            logger.Log("🔄 Listening for certificate updates...");

            bool dataReceived = false;
            bool authReceived = false;

            while (!dataReceived)
            {
                try
                {
                    string dbUrl = databaseUrl + "/" + CertificatesPath + ".json";
                    HttpResponseMessage response = await httpClient.GetAsync(dbUrl);

                    if (response.IsSuccessStatusCode)
                    {
                        string jsonResponse = await response.Content.ReadAsStringAsync();

                        if (!string.IsNullOrEmpty(jsonResponse) && jsonResponse != "null")
                        {
                            JObject certs = JsonConvert.DeserializeObject<JObject>(jsonResponse);
                            string authCert = certs["authCertificate"]?.ToString();
                            string signatureCert = certs["signatureCertificate"]?.ToString();

                            if (!authReceived && !string.IsNullOrEmpty(authCert))
                            {
                                logger.Log("✅ Received Auth Certificate");
                                var certAuth = new X509Certificate2(Convert.FromBase64String(authCert));

                                CertificatesService.AddCertificateStore("authCertificate", certAuth);

                                authReceived = true;
                            }
                            if (authReceived && !string.IsNullOrEmpty(signatureCert))
                            {
                                logger.Log("✅ Received Signature Certificate");
                                var certSign = new X509Certificate2(Convert.FromBase64String(signatureCert));

                                CertificatesService.AddCertificateStore("signatureCertificate", certSign);

                                dataReceived = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Log("❌ Error fetching certificates: " + ex.Message);
                }

                if (!dataReceived)
                {
                    await Task.Delay(5000);
                }

            }

            logger.Log("🛑 Stopped listening for certificate updates.");
        }

        public async Task SendDataToFirebase(string jsonData)
        {
            try
            {
                // Send to dataTransfer path with UniqueId

                string dbUrl = databaseUrl + "/" + DataToSignPath + ".json";
                await httpClient.PutAsync(dbUrl, new StringContent(jsonData, Encoding.UTF8, "application/json"));

                logger.Log("✅ Sent data to Firebase: " + DataToSignPath);
            }
            catch (Exception ex)
            {
                logger.Log("❌ Error sending data to Firebase: " + ex.Message);
            }
        }

        public async Task<string?> ListenForSignedData(int timeoutMs = 15000)
        {
            logger.Log("🎧 Listening for signed data in Firebase...");

            bool receivedSignedData = false;
            string signedData = null;
            DateTime startTime = DateTime.UtcNow;

            while (!receivedSignedData && (DateTime.UtcNow - startTime).TotalMilliseconds < timeoutMs)
            {
                try
                {
                    string dbUrl = databaseUrl + "/" + SignedDataPath + ".json";
                    HttpResponseMessage response = await httpClient.GetAsync(dbUrl);
                    string jsonData = await response.Content.ReadAsStringAsync();

                    if (!string.IsNullOrEmpty(jsonData) && jsonData != "null")
                    {
                        logger.Log("📥 Received signed data from Firebase:");
                        logger.Log(jsonData);

                        // Optional delete
                        await httpClient.DeleteAsync(dbUrl);

                        signedData = jsonData;
                        receivedSignedData = true;
                    }
                }
                catch (Exception ex)
                {
                    logger.Log("❌ Error listening for signed data: " + ex.Message);
                }

                if (!receivedSignedData)
                {
                    await Task.Delay(1000); // Wait before checking again
                }
            }

            if (receivedSignedData)
            {
                logger.Log("✅ Signed data received and processed.");
            }
            else
            {
                logger.Log("🛑 Timeout reached while waiting for signed data.");
                return null;
            }

            return JsonConvert.DeserializeObject<ApiResponse>(signedData).signedData;
        }

        public async Task<bool> DeleteAllSessionData()
        {
            logger.Log("🗑️ Deleting all session data from Firebase...");

            try
            {
                // Delete the entire session node using the UniqueId
                string dbUrl = databaseUrl + "/dataTransfer/" + UniqueId + ".json";
                HttpResponseMessage response = await httpClient.DeleteAsync(dbUrl);

                if (response.IsSuccessStatusCode)
                {
                    logger.Log($"✅ Successfully deleted all data for session ID: {UniqueId}");
                    return true;
                }
                else
                {
                    string errorResponse = await response.Content.ReadAsStringAsync();
                    logger.Log($"❌ Failed to delete session data!");
                    logger.Log($"📛 HTTP Status Code: {response.StatusCode}");
                    logger.Log("📛 HTTP Response: " + errorResponse);

                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.Log("❌ Error deleting session data: " + ex.Message);
                logger.Log("📛 Stack Trace: " + ex.StackTrace);
                return false;
            }
        }
    }
}
