/*
 * Pairs ciphertext with the initialization vector needed to decrypt it.
 */
namespace synchronizer.Domain.scan
{
    public class Encoded
    {
        public string Ciphertext { get; set; }
        public string Iv { get; set; }
    }
}
