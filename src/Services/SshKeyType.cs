/*
 * SSH key algorithms; RSA is zero, so an unset value means RSA.
 */
namespace BrameRix.Services
{
    public enum SshKeyType
    {
        RSA,
        ECDSA
    }
}
