/*
 * Keeps the update agent's settings and persists them as JSON in a machine-wide folder. Load reads
 * that file or falls back to defaults, FromRequest builds settings from an installer request, and
 * Configure merges the two, keeps or creates the token, and saves. Save writes through a temporary
 * file whose access list it first limits to the current user, SYSTEM and Administrators. Several
 * members call Normalize first; it trims strings, turns null into empty and restores the default
 * source and agent port. ToInstallerRequest, GetBaseUri and ValidateForRemote turn the stored
 * settings into an update request or a checked HTTPS base address.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace TelriTro.Desktop
{
    internal sealed class UpdateAgentConfiguration
    {
        /// <summary>
        /// Applied whenever a stored or requested agent port is zero or negative.
        /// </summary>
        private const int DefaultAgentPort = 8090;
        /// <summary>
        /// Normalize restores this value whenever SourceUrl is empty, so a normalized instance
        /// never holds a blank source.
        /// </summary>
        private const string DefaultSourceUrl = "https://updates.example/ftp/04%20-%20ZENLANIAApp/stable/";

        /// <summary>
        /// JavaScriptSerializer reads and writes these public properties by name, so renaming one
        /// changes its JSON key and loses the stored value on the next Load.
        /// </summary>
        public string SourceUrl { get; set; }
        public string ManifestPublicKeyXml { get; set; }
        public string InstallRoot { get; set; }
        public string ApiInstallPath { get; set; }
        public int ApiPort { get; set; }
        public int WebPort { get; set; }
        public bool UseHttps { get; set; }
        public int AgentPort { get; set; }
        /// <summary>
        /// Configure creates it when empty and keeps it on later calls; it is serialized into
        /// agent.json along with the other properties.
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// CommonApplicationData is a machine-wide folder, so every account resolves the same path.
        /// </summary>
        internal static string ConfigurationDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "ZENLANIA Sistemas", "ZENLANIAApp", "UpdateAgent");
            }
        }

        internal static string ConfigurationPath
        {
            get { return Path.Combine(ConfigurationDirectory, "agent.json"); }
        }

        internal static string LogPath
        {
            get { return Path.Combine(ConfigurationDirectory, "agent.log"); }
        }

        /// <summary>
        /// A missing file yields defaults and nothing is written. Any read or parse failure,
        /// including a document that deserializes to null, is rethrown as InvalidDataException with
        /// the original exception inside.
        /// </summary>
        internal static UpdateAgentConfiguration Load()
        {
            if (!File.Exists(ConfigurationPath))
            {
                return CreateDefault();
            }

            try
            {
                string json = File.ReadAllText(ConfigurationPath, Encoding.UTF8);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Raises the serializer's limit to 1 MiB (1048576 characters); a longer file fails
                // to deserialize and lands in the catch below.
                serializer.MaxJsonLength = 1024 * 1024;
                UpdateAgentConfiguration result = serializer.Deserialize<UpdateAgentConfiguration>(json);
                if (result == null)
                {
                    throw new InvalidDataException("Configuração do agente vazia.");
                }

                result.Normalize();
                return result;
            }
            catch (Exception exception)
            {
                throw new InvalidDataException(
                    "A configuração do agente de atualização é inválida.", exception);
            }
        }

        /// <summary>
        /// Copies paths, ports and the HTTPS flag exactly as given, even if null or zero, and does
        /// not normalize. Token stays empty from CreateDefault.
        /// </summary>
        internal static UpdateAgentConfiguration FromRequest(InstallerRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            UpdateAgentConfiguration result = CreateDefault();
            result.SourceUrl = request.UpdateSourceUrl == null ? string.Empty : request.UpdateSourceUrl.Trim();
            result.ManifestPublicKeyXml = request.ManifestPublicKeyXml == null ? string.Empty :
                request.ManifestPublicKeyXml.Trim();
            // An inline XML key wins; the key file is read only when the inline key is blank after
            // trimming.
            if (string.IsNullOrEmpty(result.ManifestPublicKeyXml) &&
                !string.IsNullOrEmpty(request.ManifestPublicKeyFile))
            {
                result.ManifestPublicKeyXml = ReadPublicKey(request.ManifestPublicKeyFile);
            }

            result.InstallRoot = request.InstallRoot;
            result.ApiInstallPath = request.ApiInstallPath;
            result.ApiPort = request.ApiPort;
            result.WebPort = request.WebPort;
            result.UseHttps = request.UseHttps;
            // For example, an UpdateAgentPort of 0 becomes 8090, and 9100 stays 9100.
            result.AgentPort = request.UpdateAgentPort > 0 ? request.UpdateAgentPort : DefaultAgentPort;
            return result;
        }

        /// <summary>
        /// The request's source URL and key replace the stored ones only when non-empty, so a
        /// request without them keeps the earlier values. Paths, ports, the HTTPS flag and the
        /// agent port always take the request's values. Save can throw if the file's permissions
        /// cannot be set.
        /// </summary>
        internal static UpdateAgentConfiguration Configure(InstallerRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            UpdateAgentConfiguration result = Load();
            UpdateAgentConfiguration requested = FromRequest(request);
            if (!string.IsNullOrEmpty(requested.SourceUrl))
            {
                result.SourceUrl = requested.SourceUrl;
            }

            if (!string.IsNullOrEmpty(requested.ManifestPublicKeyXml))
            {
                result.ManifestPublicKeyXml = requested.ManifestPublicKeyXml;
            }

            result.InstallRoot = requested.InstallRoot;
            result.ApiInstallPath = requested.ApiInstallPath;
            result.ApiPort = requested.ApiPort;
            result.WebPort = requested.WebPort;
            result.UseHttps = requested.UseHttps;
            result.AgentPort = requested.AgentPort;
            // A token stored earlier survives reconfiguration; a new one is made only when none
            // exists.
            if (string.IsNullOrEmpty(result.Token))
            {
                result.Token = CreateToken();
            }

            result.Normalize();
            result.Save();
            return result;
        }

        /// <summary>
        /// Maps stored settings onto a request with fixed values: empty package root, host
        /// "localhost", no stopping of port processes, UpdateFromRelease true and
        /// InstallUpdateAgent false.
        /// </summary>
        internal InstallerRequest ToInstallerRequest()
        {
            Normalize();
            return new InstallerRequest
            {
                InstallRoot = InstallRoot,
                ApiInstallPath = ApiInstallPath,
                PackageRoot = string.Empty,
                ApiPort = ApiPort,
                WebPort = WebPort,
                UseHttps = UseHttps,
                HostName = "localhost",
                StopPortProcesses = false,
                UpdateFromRelease = true,
                InstallUpdateAgent = false,
                UpdateSourceUrl = SourceUrl,
                ManifestPublicKeyXml = ManifestPublicKeyXml,
                UpdateAgentPort = AgentPort
            };
        }

        /// <summary>
        /// The trailing slash matters for relative resolution: against "/a/stable", the name
        /// "latest.json" resolves to "/a/latest.json", while against "/a/stable/" it resolves to
        /// "/a/stable/latest.json".
        /// </summary>
        internal Uri GetBaseUri()
        {
            Normalize();
            Uri result;
            // Normalize has filled a blank SourceUrl with the default, so this rejects only
            // malformed URLs, non-HTTPS schemes, embedded credentials, queries or fragments.
            if (!Uri.TryCreate(SourceUrl, UriKind.Absolute, out result) ||
                !string.Equals(result.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrEmpty(result.UserInfo) || !string.IsNullOrEmpty(result.Query) ||
                !string.IsNullOrEmpty(result.Fragment))
            {
                throw new InvalidDataException(
                    "A fonte de atualização deve ser uma URL HTTPS válida, sem credenciais.");
            }

            string value = result.AbsoluteUri;
            if (!value.EndsWith("/", StringComparison.Ordinal))
            {
                value += "/";
            }

            return new Uri(value, UriKind.Absolute);
        }

        /// <summary>
        /// Missing settings and API or web ports outside 1–65535 throw InvalidOperationException;
        /// GetBaseUri then throws InvalidDataException for an unusable source URL.
        /// </summary>
        internal void ValidateForRemote()
        {
            Normalize();
            if (string.IsNullOrEmpty(SourceUrl))
            {
                throw new InvalidOperationException("Informe a fonte HTTPS dos releases.");
            }

            if (string.IsNullOrEmpty(ManifestPublicKeyXml))
            {
                throw new InvalidOperationException("Informe a chave pública RSA do manifesto.");
            }
            if (string.IsNullOrEmpty(InstallRoot) || string.IsNullOrEmpty(ApiInstallPath))
            {
                throw new InvalidOperationException("A instalação local do ZENLANIAApp não está configurada.");
            }

            if (ApiPort < 1 || ApiPort > 65535 || WebPort < 1 || WebPort > 65535)
            {
                throw new InvalidOperationException("As portas configuradas para a atualização são inválidas.");
            }

            GetBaseUri();
        }

        /// <summary>
        /// Writes to a uniquely named temporary file beside agent.json, then File.Replace or
        /// File.Move puts it in place, so a failed write leaves the previous file intact. The
        /// finally block deletes the temporary file only if it still exists, which happens when a
        /// step failed before the move; errors during that delete are ignored.
        /// </summary>
        internal void Save()
        {
            Normalize();
            Directory.CreateDirectory(ConfigurationDirectory);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 1024 * 1024;
            string json = serializer.Serialize(this);
            string temp = ConfigurationPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // The temporary file is protected while still empty, so the token is never
                // written under the folder's inherited access list. UTF8Encoding(false) writes no
                // byte-order mark; Load reads the file back as UTF-8.
                File.WriteAllText(temp, string.Empty);
                ProtectConfigurationFile(temp);
                File.WriteAllText(temp, json, new UTF8Encoding(false));
                if (File.Exists(ConfigurationPath))
                {
                    File.Replace(temp, ConfigurationPath, null);
                }
                else
                {
                    File.Move(temp, ConfigurationPath);
                }

                // File.Replace keeps the replaced file's access list, so it is set again here; a
                // failure here throws even though the file has been updated.
                ProtectConfigurationFile(ConfigurationPath);
            }
            finally
            {
                try
                {
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Running it twice gives the same result. Only AgentPort gets a default port; the API and
        /// web ports are left as they are.
        /// </summary>
        internal void Normalize()
        {
            SourceUrl = SourceUrl == null ? string.Empty : SourceUrl.Trim();
            ManifestPublicKeyXml = ManifestPublicKeyXml == null ? string.Empty : ManifestPublicKeyXml.Trim();
            InstallRoot = InstallRoot == null ? string.Empty : InstallRoot.Trim();
            ApiInstallPath = ApiInstallPath == null ? string.Empty : ApiInstallPath.Trim();
            Token = Token == null ? string.Empty : Token.Trim();
            if (string.IsNullOrEmpty(SourceUrl))
            {
                SourceUrl = DefaultSourceUrl;
            }

            if (AgentPort <= 0)
            {
                AgentPort = DefaultAgentPort;
            }
        }

        /// <summary>
        /// Defaults: the fixed install root with its API subfolder, API port 8081, web port 80, no
        /// HTTPS, and an empty key and token.
        /// </summary>
        private static UpdateAgentConfiguration CreateDefault()
        {
            return new UpdateAgentConfiguration
            {
                SourceUrl = DefaultSourceUrl,
                ManifestPublicKeyXml = string.Empty,
                InstallRoot = @"C:\ZENLANIA Sistemas\ZENLANIAApp",
                ApiInstallPath = Path.Combine(@"C:\ZENLANIA Sistemas\ZENLANIAApp", "ZENLANIAApi"),
                ApiPort = 8081,
                WebPort = 80,
                UseHttps = false,
                AgentPort = DefaultAgentPort,
                Token = string.Empty
            };
        }

        /// <summary>
        /// The key file must exist and be between 1 byte and 128 KiB (131072 bytes); an empty file
        /// is rejected with the same size message.
        /// </summary>
        private static string ReadPublicKey(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new InvalidOperationException("A chave pública RSA não foi encontrada: " + path);
            }

            FileInfo info = new FileInfo(path);
            if (info.Length <= 0L || info.Length > 128L * 1024L)
            {
                throw new InvalidDataException("A chave pública RSA excede o limite permitido.");
            }

            return File.ReadAllText(path, Encoding.UTF8).Trim();
        }

        /// <summary>
        /// 32 random bytes encode to 44 Base64 characters ending in one '='. Trimming the '=' and
        /// replacing '+' and '/' with '-' and '_' gives a 43-character URL-safe token.
        /// </summary>
        private static string CreateToken()
        {
            byte[] bytes = new byte[32];
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(bytes);
            }

            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static void ProtectConfigurationFile(string path)
        {
            try
            {
                FileSecurity security = new FileSecurity();
                // Blocks inheritance and drops inherited rules, so only the explicit full-control
                // entries added below apply.
                security.SetAccessRuleProtection(true, false);
                AddFullControl(security, WindowsIdentity.GetCurrent().User);
                AddFullControl(security, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
                AddFullControl(security, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
                File.SetAccessControl(path, security);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(
                    "Não foi possível proteger a configuração do agente de atualização.", exception);
            }
        }

        /// <summary>
        /// A null identity adds no rule instead of throwing, leaving only the remaining entries on
        /// the file.
        /// </summary>
        private static void AddFullControl(FileSecurity security, IdentityReference identity)
        {
            if (identity == null)
            {
                return;
            }

            security.AddAccessRule(new FileSystemAccessRule(
                identity, FileSystemRights.FullControl, AccessControlType.Allow));
        }
    }
}
