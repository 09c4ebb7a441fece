/*
 * The release check's rules beyond a valid manifest: each change below breaks one check of
 * ReleaseManifestValidator (index, manifest, artifact layout, file on disk), ReleaseManifestCodec
 * refuses bytes that are no JSON object, and ReleaseSignature refuses tampered bytes or a wrong key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TelriTro.Desktop.Tests
{
    public class ReleaseRuleTests
    {
        /// <summary>
        /// 64 lowercase hex characters, shaped like a SHA-256 digest but not the digest of any file
        /// written here, so a real file checked against it must be refused.
        /// </summary>
        private const string Hash = "ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12";
        /// <summary>
        /// The baseline index: both the manifest and signature paths sit under the folder named by
        /// releaseVersion; the first row of the index theory expects it to pass unchanged.
        /// </summary>
        private const string Index = "{\"schema\":\"zenlania-release-index/v1\",\"releaseVersion\":\"123456b\"," +
            "\"manifest\":\"releases/123456b/manifest.json\",\"signature\":\"releases/123456b/manifest.sig\"," +
            "\"manifestSha256\":\"" + Hash + "\"}";

        private static string Artifact(string id, string target, string file)
        {
            // The path is always releases/123456b/ followed by fileName, so the two fields agree
            // unless a test row rewrites one of them.
            return "{\"id\":\"" + id + "\",\"target\":\"" + target + "\",\"componentVersion\":\"123456b\"," +
                "\"fileName\":\"" + file + "\",\"path\":\"releases/123456b/" + file + "\",\"size\":10,\"sha256\":\"" + Hash + "\"}";
        }

        /// <summary>
        /// App is the lone selective artifact, while Web and Api together form the legacy pair.
        /// </summary>
        private static readonly string App = Artifact("zenlania-app", "ZENLANIAApp", "app.zip");
        private static readonly string Web = Artifact("zenlania-web", "ZENLANIAWeb", "web.zip");
        private static readonly string Api = Artifact("zenlania-api", "ZENLANIAApi", "api.zip");

        /// <summary>
        /// components is raw array content inserted as is, so "" yields an empty components array;
        /// artifacts are joined with commas into the artifacts array.
        /// </summary>
        private static string Manifest(string components, params string[] artifacts)
        {
            return "{\"schema\":\"zenlania-release/v1\",\"releaseVersion\":\"123456b\"," +
                "\"notes\":\"releases/123456b/RELEASE-NOTES.md\",\"routes\":[\"/x\",\"/health\"],\"components\":[" +
                components + "],\"artifacts\":[" + string.Join(",", artifacts) + "]}";
        }

        private static ReleaseManifestDocument Parse(string json)
        {
            return ReleaseManifestCodec.ParseManifest(Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// Each row rewrites every occurrence of find. For example, "123456b" to "12345b" changes
        /// releaseVersion and both paths together, so they stay consistent and only the version's
        /// own format can cause the refusal. "ab1\"" shortens the hash to 63 characters, "ab1g\""
        /// keeps 64 but adds a non-hex letter, and the last row adds an extra field before schema.
        /// </summary>
        [Theory]
        [InlineData("", "")]
        [InlineData("index/v1", "index/v2")]
        [InlineData("123456b", "12345b")]
        [InlineData("123456b", "123456789b")]
        [InlineData("\"manifest\":\"releases/123456b/", "\"manifest\":\"releases/123456b/../")]
        [InlineData("\"signature\":\"releases/123456b/", "\"signature\":\"releases/999999b/")]
        [InlineData("ab12\"", "ab1\"")]
        [InlineData("ab12\"", "ab1g\"")]
        [InlineData("\"schema\"", "\"x\":[{\"InstallPath\":1}],\"schema\"")]
        public void IndexIsRefusedWhenOneFieldBreaksItsRule(string find, string replace)
        {
            // The empty find picks the untouched index because string.Replace throws
            // ArgumentException for an empty search string.
            ReleaseIndexDocument index = ReleaseManifestCodec.ParseIndex(Encoding.UTF8.GetBytes(
                find.Length == 0 ? Index : Index.Replace(find, replace)));
            // Only the baseline row must validate; every other row must throw
            // InvalidDataException.
            if (find.Length == 0) ReleaseManifestValidator.ValidateIndex(index);
            else Assert.Throws<InvalidDataException>(() => ReleaseManifestValidator.ValidateIndex(index));
        }

        // expected is the version the index named; null skips that cross-check.
        [Theory]
        [InlineData("zenlania-release/v1", "zenlania-release/V1", null)]
        [InlineData("123456b", "12345b", null)]
        [InlineData("123456b", "123456", null)]
        [InlineData("123456b", "123456B", "123456b")]
        [InlineData("\"notes\":\"releases/123456b/RELEASE-NOTES.md\",", "", null)]
        [InlineData("releases/123456b/RELEASE-NOTES.md", "releases/RELEASE-NOTES.md", null)]
        [InlineData("\"/health\"", "\"/health/\"", null)]
        [InlineData("\"artifacts\":[", "\"artifacts\":[],\"old\":[", null)]
        [InlineData("\"artifacts\":[", "\"artifacts\":[1,", null)]
        [InlineData("\"id\":\"zenlania-app\"", "\"id\":\"Zenlania-app\"", null)]
        [InlineData("\"target\":\"ZENLANIAApp\"", "\"target\":\"ZENLANIAApi\"", null)]
        [InlineData("\"componentVersion\":\"123456b\"", "\"componentVersion\":\"v123456b\"", null)]
        [InlineData("app.zip", "app.exe", null)]
        [InlineData("\"fileName\":\"app.zip\"", "\"fileName\":\"x/app.zip\"", null)]
        [InlineData("releases/123456b/app.zip", "releases/123456b/other.zip", null)]
        [InlineData("releases/123456b/app.zip", "releases/123456b//app.zip", null)]
        [InlineData("releases/123456b/app.zip", "releases/123456b/../123456b/app.zip", null)]
        [InlineData("releases/123456b/app.zip", "releases/123456b/a b/app.zip", null)]
        [InlineData("\"size\":10", "\"size\":0", null)]
        [InlineData("\"size\":10", "\"size\":4294967297", null)]
        [InlineData("\"size\":10", "\"size\":10.5", null)]
        [InlineData("\"size\":10", "\"size\":\"10\"", null)]
        [InlineData("ab12\"}", "ab1\"}", null)]
        [InlineData("\"id\"", "\"SCRIPT\":null,\"id\"", null)]
        [InlineData("\"schema\"", "\"meta\":{\"postInstall\":1},\"schema\"", null)]
        [InlineData("\"components\":[\"ZENLANIAApi\"]", "\"components\":[\"\"]", null)]
        public void ManifestIsRefusedWhenOneFieldBreaksItsRule(string find, string replace, string expected)
        {
            // Replace is global here too: "123456b" to "123456B" rewrites the manifest
            // consistently, so with expected "123456b" only the cross-check differs, and only by
            // case. "app.zip" to "app.exe" changes fileName and path together, and "size"
            // 4294967297 is 2^32 + 1.
            ReleaseManifestDocument manifest = Parse(Manifest("\"ZENLANIAApi\"", App).Replace(find, replace));
            Assert.Throws<InvalidDataException>(() => ReleaseManifestValidator.ValidateManifest(manifest, expected));
        }

        [Fact]
        public void ArtifactsFormOneSelectiveOrTheLegacyWebAndApiPair()
        {
            // The Web and Api pair passes with an empty components array.
            ReleaseManifestValidator.ValidateManifest(Parse(Manifest("", Web, Api)), "123456b");
            // A lone App with one component passes when the expected version is "".
            ReleaseManifestValidator.ValidateManifest(Parse(Manifest("\"ZENLANIAWeb\"", App)), "");
            // Refused layouts: a lone Web, App mixed with a pair member, duplicates of either, all
            // three together, and a pair whose Api entry reuses web.zip or WEB.zip in both
            // fileName and path.
            string[][] refused =
            {
                new[] { Web }, new[] { App, Web }, new[] { App, App }, new[] { Web, Web }, new[] { Web, Api, App },
                new[] { Web, Api.Replace("api.zip", "web.zip") }, new[] { Web, Api.Replace("api.zip", "WEB.zip") }
            };
            foreach (string[] artifacts in refused)
            {
                // Each refused set gets the same valid component list, so the refusal must come
                // from the artifact layout alone.
                ReleaseManifestDocument manifest = Parse(Manifest("\"ZENLANIAWeb\"", artifacts));
                Assert.Throws<InvalidDataException>(() => ReleaseManifestValidator.ValidateManifest(manifest, "123456b"));
            }

            // A lone App with no components is refused, while the pair with no components was
            // accepted.
            ReleaseManifestDocument noComponents = Parse(Manifest("", App));
            Assert.Throws<InvalidDataException>(() => ReleaseManifestValidator.ValidateManifest(noComponents, "123456b"));
        }

        [Fact]
        public void ArtifactFileMustMatchItsSizeAndHash()
        {
            // GetTempFileName creates an empty file, and the finally block removes it whether or
            // not an assertion fails.
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, Encoding.ASCII.GetBytes("0123456789"));
                // The hash is taken from the bytes on disk and lowercased, so the next call
                // matches both the size and the digest.
                string hash = ReleaseManifestValidator.ComputeSha256(File.ReadAllBytes(file)).ToLowerInvariant();
                ReleaseManifestValidator.ValidateArtifactFile(file, new ReleaseArtifactInfo { Size = 10, Sha256 = hash });

                // The size is off by one while the hash stays correct.
                Assert.Throws<InvalidDataException>(() => ReleaseManifestValidator.ValidateArtifactFile(
                    file, new ReleaseArtifactInfo { Size = 11, Sha256 = hash }));
                // The size is correct, but the Hash constant is not this file's digest.
                Assert.Throws<InvalidDataException>(() => ReleaseManifestValidator.ValidateArtifactFile(
                    file, new ReleaseArtifactInfo { Size = 10, Sha256 = Hash }));
                Assert.Throws<InvalidDataException>(() => ReleaseManifestValidator.ValidateArtifactFile(file, null));
                // Same length with the last digit changed, so only the hash check can catch it.
                File.WriteAllBytes(file, Encoding.ASCII.GetBytes("0123456780"));
                Assert.Throws<InvalidDataException>(() => ReleaseManifestValidator.ValidateArtifactFile(
                    file, new ReleaseArtifactInfo { Size = 10, Sha256 = hash }));
            }
            finally
            {
                File.Delete(file);
            }

            // Once the file has been deleted, a missing file must also surface as
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => ReleaseManifestValidator.ValidateArtifactFile(
                file, new ReleaseArtifactInfo { Size = 10, Sha256 = Hash }));
        }

        /// <summary>
        /// The cases are an array, a string, a number, the null literal, empty text, malformed
        /// JSON, XML, and a null byte array; each parser must refuse every one of them.
        /// </summary>
        [Theory]
        [InlineData("[{\"schema\":\"zenlania-release/v1\"}]")]
        [InlineData("\"zenlania-release/v1\"")]
        [InlineData("42")]
        [InlineData("null")]
        [InlineData("")]
        [InlineData("{\"schema\":tru}")]
        [InlineData("<schema/>")]
        [InlineData(null)]
        public void BytesThatAreNoJsonObjectAreRefused(string text)
        {
            // A null row passes a null array rather than an empty one.
            byte[] bytes = text == null ? null : Encoding.UTF8.GetBytes(text);
            Assert.Throws<InvalidDataException>(() => ReleaseManifestCodec.ParseManifest(bytes));
            Assert.Throws<InvalidDataException>(() => ReleaseManifestCodec.ParseIndex(bytes));
        }

        [Fact]
        public void SignatureMatchesOnlyTheSignedBytesAndKey()
        {
            byte[] manifest = Encoding.UTF8.GetBytes(Manifest("\"ZENLANIAApi\"", App));
            string signature, publicKey, otherKey;
            // rsa signs the manifest, and other only supplies an unrelated public key for the
            // wrong-key case.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
            using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(1024))
            {
                // RSACryptoServiceProvider.SignData with a SHA-256 provider produces a PKCS#1 v1.5
                // signature over the SHA-256 hash, encoded here as base64.
                signature = Convert.ToBase64String(rsa.SignData(manifest, new SHA256CryptoServiceProvider()));
                // ToXmlString(false) exports only the public modulus and exponent, which is all
                // verification needs.
                publicKey = rsa.ToXmlString(false);
                otherKey = other.ToXmlString(false);
            }

            // A trailing CRLF is appended, and Verify is still expected to accept, so surrounding
            // whitespace in the signature text must be tolerated.
            ReleaseSignature.Verify(manifest, signature + "\r\n", publicKey);

            byte[] tampered = (byte[])manifest.Clone();
            // The manifest JSON ends in "]}", so this flips the low bit of the closing bracket,
            // changing the signed bytes while keeping the length.
            tampered[tampered.Length - 2] ^= 1;
            Assert.Throws<InvalidDataException>(() => ReleaseSignature.Verify(tampered, signature, publicKey));
            Assert.Throws<InvalidDataException>(() => ReleaseSignature.Verify(manifest, signature, otherKey));
            // The rest cover a truncated key XML, a non-base64 signature, a blank signature and an
            // empty key, each of which must surface as InvalidDataException rather than another
            // exception type.
            Assert.Throws<InvalidDataException>(() => ReleaseSignature.Verify(manifest, signature, "<RSAKeyValue>x"));
            Assert.Throws<InvalidDataException>(() => ReleaseSignature.Verify(manifest, "not base64!", publicKey));
            Assert.Throws<InvalidDataException>(() => ReleaseSignature.Verify(manifest, " ", publicKey));
            Assert.Throws<InvalidDataException>(() => ReleaseSignature.Verify(manifest, signature, ""));
        }
    }
}
