/*
 * The release check's first rule: a manifest parsed by ReleaseManifestCodec passes
 * ReleaseManifestValidator, and one with a changed field is refused.
 */
using System.IO;
using System.Text;
using Xunit;

namespace TelriTro.Desktop.Tests
{
    public class ReleaseCheckTests
    {
        /// <summary>
        /// One artifact whose componentVersion matches releaseVersion and whose path sits under
        /// releases/123456b/; its sha256 is two concatenated literals that together make 64
        /// lowercase hex characters, the length of a SHA-256 hex digest.
        /// </summary>
        private const string Manifest = "{\"schema\":\"zenlania-release/v1\",\"releaseVersion\":\"123456b\"," +
            "\"notes\":\"releases/123456b/RELEASE-NOTES.md\",\"routes\":[\"/health\"],\"components\":[\"ZENLANIAApi\"]," +
            "\"artifacts\":[{\"id\":\"zenlania-app\",\"target\":\"ZENLANIAApp\",\"componentVersion\":\"123456b\"," +
            "\"fileName\":\"app.zip\",\"path\":\"releases/123456b/app.zip\",\"size\":10," +
            "\"sha256\":\"" + "ab12" + "ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12\"}]}";

        [Fact]
        public void ParsedManifestIsAcceptedAndATamperedOneRefused()
        {
            ReleaseManifestDocument manifest = ReleaseManifestCodec.ParseManifest(Encoding.UTF8.GetBytes(Manifest));
            // The expected version passed here equals the releaseVersion inside the JSON, so the
            // call must return without throwing.
            ReleaseManifestValidator.ValidateManifest(manifest, "123456b");
            Assert.Equal(10L, manifest.Artifacts[0].Size);

            // Only the artifact path moves to another release folder and parsing still succeeds,
            // so the refusal below must come from validation rather than from the codec.
            ReleaseManifestDocument moved = ReleaseManifestCodec.ParseManifest(
                Encoding.UTF8.GetBytes(Manifest.Replace("releases/123456b/app.zip", "releases/999999b/app.zip")));
            Assert.Throws<InvalidDataException>(() => ReleaseManifestValidator.ValidateManifest(moved, "123456b"));
        }
    }
}
