/*
 * SSH key algorithms: RSA as the zero default and ECDSA as 1.
 */
namespace BrameRix.Services
{
    public enum SshKeyType
    {
        RSA = 0,
        ECDSA = 1
    }
}
