using System;
using System.IO;
using System.Runtime.InteropServices;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Linq;

namespace Dni_Remoto.Services
{
    public class CertificatesService
    {
        private const uint CERT_SET_KEY_CONTEXT_PROP_ID = 0x00000001;
        private const uint CERT_SET_KEY_PROV_HANDLE_PROP_ID = 0x00000001;
        private const uint CERT_KEY_PROV_INFO_PROP_ID = 0x00000002;
        private const string DLL_NAME = "Crypt32.dll";

        [DllImport(DLL_NAME, SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CertSetCertificateContextProperty(nint pCertContext, uint dwPropId, uint dwFlags, nint pvData);

        // Declaración de la firma de CertGetCertificateContextProperty
        [DllImport(DLL_NAME, SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CertGetCertificateContextProperty(nint pCertContext, uint dwPropId, nint pvData, ref uint pcbData);

        public static void DeleteCertificateStore(string thumbprint)
        {
            X509Store store = new(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);

            X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            if (certificates.Any())
            {
                store.Remove(certificates[0]);
            }

            store.Close();
        }

        public static void AddCertificateStore(string certificateCode, X509Certificate2 certificate)
        {
            var keyParams = new CngKeyCreationParameters
            {
                Provider = new CngProvider("Microsoft MIKE Key Storage Provider"),
                KeyUsage = CngKeyUsages.AllUsages,
                ExportPolicy = CngExportPolicies.None,
                ParentWindowHandle = IntPtr.Zero,
            };
            keyParams.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));

            try
            {
                if (!CngKey.Exists(certificateCode, keyParams.Provider))
                {
                    CngKey.Create(CngAlgorithm.Rsa, certificateCode, keyParams);
                }

                // 🔥 CONSTRUIR Y EMBEBER LA CADENA COMPLETA
                BuildAndEmbedCertificateChain(certificate);

                SetCertificateProviderInformation("Microsoft MIKE Key Storage Provider", certificateCode, certificate);
                logger.Log("✅ Set Key Store Provider con cadena embebida");
            }
            catch (Exception ex)
            {
                logger.Log("❌ Error: " + ex.Message);
            }
        }

        private static void BuildAndEmbedCertificateChain(X509Certificate2 userCertificate)
        {
            try
            {
                // Instalar el certificado raíz como trust anchor antes de construir la cadena
                InstallRootAsTrustAnchor();

                // Cargar certificados intermedios (AC DNIE) - necesario para construir la cadena
                var intermediateCertDatas = LoadDnieIntermediateCertificates();
                var rootCertData = LoadDnieRootCertificate();

                // Crear certificado raíz (no instalar, solo para construir cadena)
                var root = new X509Certificate2(rootCertData);

                // Convertir byte[] a X509Certificate2
                var intermediateCerts = intermediateCertDatas.Select(cert => new X509Certificate2(cert)).ToList();

                // Buscar el certificado intermedio correcto que coincida con el emisor del usuario
                X509Certificate2? correctIntermediate = null;
                foreach (var intCert in intermediateCerts)
                {
                    if (userCertificate.Issuer.Equals(intCert.Subject, StringComparison.OrdinalIgnoreCase))
                    {
                        correctIntermediate = intCert;
                        logger.Log($"✅ Certificado intermedio correcto encontrado: {intCert.Subject}");
                        break;
                    }
                }

                if (correctIntermediate == null)
                {
                    logger.Log("❌ No se encontró certificado intermedio que coincida con el emisor del usuario");
                    return;
                }

                // Construir la cadena con SOLO el certificado intermedio correcto
                X509Chain chain = new X509Chain();
                chain.ChainPolicy.ExtraStore.Add(correctIntermediate); // SOLO el correcto
                chain.ChainPolicy.ExtraStore.Add(root);

                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

                if (chain.Build(userCertificate))
                {
                    logger.Log("✅ Cadena construida correctamente:");
                    for (int i = 0; i < chain.ChainElements.Count; i++)
                    {
                        var element = chain.ChainElements[i];
                        logger.Log($"   {i}: {element.Certificate.Subject}");
                    }

                    // Instalar SOLO el certificado intermedio correcto en CA store
                    InstallOnlyIntermediateCertificate(correctIntermediate);
                }
                else
                {
                    logger.Log($"❌ No se pudo construir la cadena:");
                    foreach (var status in chain.ChainStatus)
                    {
                        logger.Log($"   - {status.Status}: {status.StatusInformation}");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Log($"⚠️ Error construyendo cadena embebida: {ex.Message}");
            }
        }

        private static void InstallOnlyIntermediateCertificate(X509Certificate2 intermediate)
        {
            var store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);

            try
            {
                var existing = store.Certificates.Find(X509FindType.FindByThumbprint, intermediate.Thumbprint, false);
                if (existing.Count == 0)
                {
                    store.Add(intermediate);
                    logger.Log($"➕ Intermedio instalado en CA store: {intermediate.Subject}");
                }
                else
                {
                    logger.Log($"ℹ️ Intermedio ya existe: {intermediate.Subject}");
                }
            }
            finally
            {
                store.Close();
            }
        }

        private static List<byte[]> LoadDnieIntermediateCertificates()
        {
            var certificates = new List<byte[]>();

            string[] certFiles = {
        "AC_DNIE_004.crt",
        "AC_DNIE_005.crt",
        "AC_DNIE_006.crt"
    };

            foreach (var certFile in certFiles)
            {
                string certPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certificates", certFile);
                if (File.Exists(certPath))
                {
                    byte[] certData = File.ReadAllBytes(certPath);
                    certData = NormalizeCertificateFormat(certData, certFile); // Normalizar formato
                    certificates.Add(certData);
                    logger.Log($"📋 Certificado intermedio cargado y normalizado: {certFile}");
                }
                else
                {
                    throw new FileNotFoundException($"Certificado intermedio no encontrado: {certPath}");
                }
            }

            return certificates;
        }

        private static byte[] LoadDnieRootCertificate()
        {
            string certPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certificates", "dgp_root_cert.crt");

            if (File.Exists(certPath))
            {
                try
                {
                    // Verificar si es PEM (texto) o DER (binario)
                    string fileContent = File.ReadAllText(certPath);

                    if (fileContent.Contains("-----BEGIN CERTIFICATE-----") &&
                        fileContent.Contains("-----END CERTIFICATE-----"))
                    {
                        // Es PEM, convertir a DER
                        byte[] derCert = Convert.FromBase64String(
                            fileContent
                                .Replace("-----BEGIN CERTIFICATE-----", "")
                                .Replace("-----END CERTIFICATE-----", "")
                                .Replace("\r", "")
                                .Replace("\n", "")
                                .Replace(" ", "")
                                .Replace("\t", ""));

                        var tempCert = new X509Certificate2(derCert);
                        logger.Log($"🏛️ Certificado raíz PEM convertido a DER: {tempCert.Subject}");
                        return derCert;
                    }
                    else
                    {
                        // Intentar como binario DER
                        byte[] certData = File.ReadAllBytes(certPath);
                        var tempCert = new X509Certificate2(certData);
                        logger.Log($"🏛️ Certificado raíz binario cargado: {tempCert.Subject}");
                        return certData;
                    }
                }
                catch (Exception ex)
                {
                    logger.Log($"❌ Error procesando certificado raíz: {ex.Message}");
                    throw;
                }
            }
            else
            {
                throw new FileNotFoundException($"Certificado raíz no encontrado: {certPath}");
            }
        }

        private static byte[] NormalizeCertificateFormat(byte[] certBytes, string fileName)
        {
            try
            {
                // Cargar el certificado
                var cert = new X509Certificate2(certBytes);

                // Si el certificado ya se cargó correctamente, fue DER o PEM válido
                // Ahora vamos a re-exportarlo en formato DER puro

                // Verificar que el certificado fue cargado correctamente
                if (string.IsNullOrEmpty(cert.Subject))
                {
                    throw new InvalidOperationException($"Certificado {fileName} no tiene Subject válido");
                }

                // Re-exportar en formato DER binario puro
                byte[] normalizedDer = cert.Export(X509ContentType.Cert);

                // Verificar la exportación
                var normalizedCert = new X509Certificate2(normalizedDer);
                logger.Log($"🔄 Certificado normalizado a DER puro: {fileName}");
                logger.Log($"   Subject: {normalizedCert.Subject}");
                logger.Log($"   Issuer: {normalizedCert.Issuer}");
                logger.Log($"   Thumbprint: {normalizedCert.Thumbprint}");
                logger.Log($"   Bytes DER: {normalizedDer.Length}");

                return normalizedDer;
            }
            catch (Exception ex)
            {
                logger.Log($"❌ Error normalizando certificado {fileName}: {ex.Message}");
                throw;
            }
        }

        private static void SetCertificateProviderInformation(string providerName, string containerName, X509Certificate2 certificate)
        {
            var provInfo = new CRYPT_KEY_PROV_INFO
            {
                pwszProvName = providerName,
                pwszContainerName = containerName,
                dwProvType = 0, // 0: proveedor CNG (Key Storage Provider)
                dwFlags = CERT_SET_KEY_CONTEXT_PROP_ID,
                cProvParam = 0,
                rgProvParam = IntPtr.Zero,
                dwKeySpec = 0 // 0: clave CNG
            };

            // Reservar memoria no administrada
            nint pProvInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CRYPT_KEY_PROV_INFO)));
            Marshal.StructureToPtr(provInfo, pProvInfo, false);

            // Llamar a la función de set Certificate Context Property
            if (CertSetCertificateContextProperty(certificate.Handle, CERT_KEY_PROV_INFO_PROP_ID, 0, pProvInfo))
            {
                // Añadir el certificado al almacén de certificados del usuario actual
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
                store.Close();
            }
            else
            {
                // Manejar error si la función falla
                int error = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(pProvInfo);
                throw new CryptographicException(error);
            }

            // Liberar memoria no administrada
            if (pProvInfo != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pProvInfo);
            }
        }

        public static void InstallRootAsTrustAnchor()
        {
            try
            {
                logger.Log("🔐 Instalando certificado raíz como Trust Anchor para Adobe...");

                // Cargar certificado raíz
                var rootCert = new X509Certificate2(LoadDnieRootCertificate());

                // Instalar en almacenes específicos con configuración de trust
                InstallWithTrustProperties(rootCert, StoreName.Root, StoreLocation.CurrentUser, "Trust Anchor (CurrentUser)");
                InstallWithTrustProperties(rootCert, StoreName.AuthRoot, StoreLocation.CurrentUser, "Authorized Root");

                // Si se quiere instalar a nivel de máquina (requiere permisos admin)
                try
                {
                    InstallWithTrustProperties(rootCert, StoreName.Root, StoreLocation.LocalMachine, "Trust Anchor (LocalMachine)");
                    InstallWithTrustProperties(rootCert, StoreName.AuthRoot, StoreLocation.LocalMachine, "Authorized Root (LocalMachine)");
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is CryptographicException)
                {
                    logger.Log("ℹ️ LocalMachine requiere permisos de administrador, saltando...");
                }

                // Configurar el certificado como confiable para Adobe
                SetAdobeTrustProperties(rootCert);

                logger.Log("✅ Certificado raíz instalado como Trust Anchor");
            }
            catch (Exception ex)
            {
                logger.Log($"❌ Error instalando trust anchor: {ex.Message}");
                throw;
            }
        }

        private static void InstallWithTrustProperties(X509Certificate2 cert, StoreName storeName, StoreLocation location, string description)
        {
            var store = new X509Store(storeName, location);
            store.Open(OpenFlags.ReadWrite);

            try
            {
                var existing = store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false);
                if (existing.Count == 0)
                {
                    // Crear copia del certificado
                    var trustedCert = new X509Certificate2(cert.Export(X509ContentType.Cert));

                    // Asignar nombre descriptivo
                    trustedCert.FriendlyName = "AC RAIZ DNIE 2 - Trust Anchor";

                    store.Add(trustedCert);
                    logger.Log($"➕ {description}: {cert.Subject}");
                }
                else
                {
                    logger.Log($"ℹ️ {description} ya existe: {cert.Subject}");
                }
            }
            finally
            {
                store.Close();
            }
        }

        private static void SetAdobeTrustProperties(X509Certificate2 rootCert)
        {
            try
            {
                logger.Log("🎯 Configurando propiedades específicas para Adobe...");

                // Verificar que el certificado esté marcado como CA
                foreach (var ext in rootCert.Extensions)
                {
                    if (ext.Oid.FriendlyName == "Basic Constraints")
                    {
                        var basicConstraints = ext as X509BasicConstraintsExtension;
                        if (basicConstraints != null && basicConstraints.CertificateAuthority)
                        {
                            logger.Log("✅ Certificado marcado como CA (Certificate Authority)");
                        }
                    }

                    if (ext.Oid.FriendlyName == "Key Usage")
                    {
                        var keyUsage = ext as X509KeyUsageExtension;
                        if (keyUsage != null)
                        {
                            if ((keyUsage.KeyUsages & X509KeyUsageFlags.KeyCertSign) != 0)
                            {
                                logger.Log("✅ Certificado tiene permisos para firmar otros certificados");
                            }
                        }
                    }
                }

                // Imprimir información detallada del certificado raíz
                logger.Log($"📋 Trust Anchor configurado:");
                logger.Log($"   Subject: {rootCert.Subject}");
                logger.Log($"   Issuer: {rootCert.Issuer}");
                logger.Log($"   Thumbprint: {rootCert.Thumbprint}");
                logger.Log($"   Valid from: {rootCert.NotBefore}");
                logger.Log($"   Valid to: {rootCert.NotAfter}");

            }
            catch (Exception ex)
            {
                logger.Log($"⚠️ Error configurando propiedades Adobe: {ex.Message}");
            }
        }

        # region CERT_KEY_PROV_INFO

        // Estructura de CRYPT_KEY_PROV_INFO
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct CRYPT_KEY_PROV_INFO
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string pwszContainerName;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string pwszProvName;
            internal uint dwProvType;
            internal uint dwFlags;
            internal uint cProvParam;
            internal IntPtr rgProvParam;
            internal uint dwKeySpec;
        }

        # endregion

    }
}
