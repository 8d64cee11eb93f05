// Stand-in for DamienG.Security.Cryptography.Crc32, which no package serves: a HashAlgorithm whose
// 4-byte hash is the CRC-32 of the data, big-endian. The work is done by the package Crc32.NET.
using System.Security.Cryptography;
using Force.Crc32;

namespace DamienG.Security.Cryptography
{
    public sealed class Crc32 : HashAlgorithm
    {
        private readonly Crc32Algorithm crc = new Crc32Algorithm();

        public Crc32()
        {
            HashSizeValue = 32;
        }

        public override void Initialize()
        {
            crc.Initialize();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            crc.TransformBlock(array, ibStart, cbSize, null, 0);
        }

        protected override byte[] HashFinal()
        {
            crc.TransformFinalBlock(new byte[0], 0, 0);
            return crc.Hash;
        }
    }
}
