/*
 * Generates keys from passwords and encodes and decodes strings through the Encoded type.
 */
using synchronizer.Domain.scan;

namespace synchronizer.Services
{
    public interface ICryptoService : IConfigured
    {
        string GenerateKey(string password);
        Encoded Encode(string key, string plaintext);
        string Decode(string key, Encoded encoded);
    }
}
