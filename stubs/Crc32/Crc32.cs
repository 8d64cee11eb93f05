// Stand-in for DamienG.Security.Cryptography.Crc32, which no package serves: a HashAlgorithm whose
// 4-byte hash is the CRC-32 of the data, big-endian. The work is done by the package Crc32.NET.
namespace DamienG.Security.Cryptography
{
    public sealed class Crc32 : Force.Crc32.Crc32Algorithm
    {
    }
}
