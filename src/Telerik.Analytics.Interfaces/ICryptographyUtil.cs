/*
 * Signing a byte message with a secret, and hashing strings, both as text.
 */
namespace Telerik.Analytics.Interfaces
{
    public interface ICryptographyUtil
    {
        string CreateSignature(string secret, byte[] message);
        string CreateHash(string s);
    }
}
