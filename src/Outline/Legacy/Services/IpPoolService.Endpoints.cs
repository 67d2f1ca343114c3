namespace Outline.Legacy.Services
{
    public sealed partial class IpPoolService
    {
        /// <summary>
        /// Absolute, because the manifest client has no base address.
        /// </summary>
        private const string WellKnownPath = "https://example.invalid/.well-known/outline/ip-pool-manifest.json";

        /// <summary>
        /// Base64url Ed25519 public key of the stand-in manifest server in stubs/HostedServer,
        /// which signs with the matching private key kept there.
        /// </summary>
        private const string IpPoolPublicKey = "lxmxxlWVklc0njbkogvBtAb_1QoCN1GQWgWFxN7sobE";
    }
}
