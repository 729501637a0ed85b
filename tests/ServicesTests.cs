using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dni_Remoto.Services;
using Xunit;

namespace Dni_Remoto.Tests
{
    public class FirebaseServiceTests
    {
        private static readonly HttpClient http = new();
        private static readonly string databaseUrl;

        // The stubs/ stand-in on a free loopback port, and the appSettings.json that FirebaseService reads
        static FirebaseServiceTests()
        {
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            databaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            FirebaseStub.Program.Start(databaseUrl + "/");
            // The copied credentials point their token endpoint at this run's port instead of
            // 9000.
            File.WriteAllText("testCredentials.json", File.ReadAllText("credentials.json").Replace("http://127.0.0.1:9000", databaseUrl));
            // The static constructor runs before any test, so every FirebaseService built here
            // reads these settings from the working directory.
            File.WriteAllText("appSettings.json",
                "{\"Firebase\": {\"CredentialsFile\": \"testCredentials.json\", \"DatabaseUrl\": \"" + databaseUrl + "\"}}");
            // The phone's own token, for the test's requests
            string token = http.PostAsync(databaseUrl + "/token", null).Result.Content.ReadAsStringAsync().Result;
            http.DefaultRequestHeaders.Authorization = new("Bearer", JsonDocument.Parse(token).RootElement.GetProperty("access_token").GetString());
        }

        /// <summary>
        /// GetStringAsync throws on an error status. An absent node comes back as the text "null".
        /// </summary>
        private static Task<string> Get(string path) => http.GetStringAsync(databaseUrl + "/" + path + ".json");

        /// <summary>
        /// The status is not checked, so a rejected write shows up only in later assertions.
        /// </summary>
        private static Task Put(string path, string json) =>
            http.PutAsync(databaseUrl + "/" + path + ".json", new StringContent(json, Encoding.UTF8, "application/json"));

        [Fact]
        public async Task OpenSession_TakesThePushKeyAndTheNodeExists()
        {
            FirebaseService service = new();

            Assert.Equal("{}", await Get("dataTransfer/" + service.UniqueId));
        }

        [Fact]
        public async Task ListenForCertificates_ReturnsOnceBothCertificatesAreWritten()
        {
            FirebaseService service = new();
            using X509Certificate2 certificate = CertificatesServiceTests.MakeCertificate();
            // Quoted because the node holds a JSON string.
            string base64 = "\"" + Convert.ToBase64String(certificate.RawData) + "\"";
            await Put(service.CertificatesPath + "/authCertificate", base64);

            Task listening = service.ListenForCertificates();
            // After one second with only one certificate written, the listener must still be
            // waiting.
            await Task.Delay(1000);
            Assert.False(listening.IsCompleted);

            await Put(service.CertificatesPath + "/signatureCertificate", base64);
            // Bounded so that a listener that never returns fails the test instead of hanging it.
            await listening.WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task Sign_SendsTheDataAndReadsTheSignatureBack()
        {
            FirebaseService service = new();

            await service.SendDataToFirebase("\"SG9sYQ==\"");
            Assert.Equal("\"SG9sYQ==\"", await Get(service.DataToSignPath));

            await Put(service.SignedDataPath, "{\"signedData\": \"ZmlybWE=\"}");
            Assert.Equal("ZmlybWE=", await service.ListenForSignedData());
            // Reading the signature also deletes the signedData node.
            Assert.Equal("null", await Get(service.SignedDataPath));
        }

        [Fact]
        public async Task ListenForSignedData_ReturnsNullAfterTheTimeout()
        {
            FirebaseService service = new();
            DateTime start = DateTime.UtcNow;

            // The argument is the timeout in milliseconds. The outer ten-second bound keeps a hang
            // from blocking the run.
            Assert.Null(await service.ListenForSignedData(1500).WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.True(DateTime.UtcNow - start >= TimeSpan.FromMilliseconds(1500));
        }

        [Fact]
        public async Task DeleteAllSessionData_RemovesTheSessionNode()
        {
            FirebaseService service = new();
            await service.SendDataToFirebase("\"SG9sYQ==\"");

            // True means the delete request succeeded.
            Assert.True(await service.DeleteAllSessionData());
            Assert.Equal("null", await Get("dataTransfer/" + service.UniqueId));
        }
    }

    public class CertificatesServiceTests
    {
        internal static X509Certificate2 MakeCertificate()
        {
            using RSA key = RSA.Create(2048);
            // Self-signed and valid for one day, so it is usable in any store without a chain.
            CertificateRequest request = new("CN=Prueba Dni_Remoto", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        }

        private static int CountInStore(string thumbprint)
        {
            using X509Store store = new(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count;
        }

        [Fact]
        public void DeleteCertificateStore_RemovesOnlyTheCertificateWithThatThumbprint()
        {
            using X509Certificate2 certificate = MakeCertificate();
            // Disposing the store closes it before DeleteCertificateStore opens its own.
            using (X509Store store = new(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
            }

            // A well-formed 40-character thumbprint that differs from the added one must leave it
            // untouched.
            CertificatesService.DeleteCertificateStore(new string('0', 40));
            Assert.Equal(1, CountInStore(certificate.Thumbprint));

            CertificatesService.DeleteCertificateStore(certificate.Thumbprint);
            Assert.Equal(0, CountInStore(certificate.Thumbprint));
        }

        [Fact]
        public void InstallRootAsTrustAnchor_GoesOnWhenTheLocalMachineStoresCannotBeWritten()
        {
            // The root, already in the user's stores; Linux's LocalMachine stores are read-only, as Windows' are to a user
            using X509Certificate2 root = MakeCertificate();
            Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "certificates"));
            // Overwrites any certificate file of that name in the output directory.
            File.WriteAllBytes(Path.Combine(AppContext.BaseDirectory, "certificates", "dgp_root_cert.crt"), root.RawData);
            StoreName[] userStores = { StoreName.Root, StoreName.AuthRoot };
            foreach (StoreName name in userStores)
            {
                using X509Store store = new(name, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(root);
            }

            try
            {
                // The test passes only if no exception escapes.
                CertificatesService.InstallRootAsTrustAnchor();
            }
            finally
            {
                // Runs in finally so the user stores lose the test root even when the call throws.
                foreach (StoreName name in userStores)
                {
                    using X509Store store = new(name, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadWrite);
                    store.Remove(root);
                }
            }
        }
    }
}
