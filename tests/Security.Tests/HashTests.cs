using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace eduEd25519.Tests
{
    public class HashTests
    {
        private static readonly byte[] Abc = Encoding.ASCII.GetBytes("abc");

        // The published "abc" digest, again on a second ComputeHash of the same instance, and
        // again when "abc" goes in as "a" then "bc".
        private static void AssertAbc(HashAlgorithm hash, string expected)
        {
            using (hash)
            {
                Assert.Equal(expected, Convert.ToHexStringLower(hash.ComputeHash(Abc)));
                Assert.Equal(expected, Convert.ToHexStringLower(hash.ComputeHash(Abc)));

                hash.TransformBlock(Abc, 0, 1, null, 0);
                hash.TransformFinalBlock(Abc, 1, 2);
                Assert.Equal(expected, Convert.ToHexStringLower(hash.Hash));
            }
        }

        [Fact]
        public void Sha256HashesAbc()
        {
            AssertAbc(new SHA256(), "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad");
        }

        [Fact]
        public void Sha512HashesAbc()
        {
            AssertAbc(new SHA512(), "ddaf35a193617abacc417349ae20413112e6fa4e89a97ea20a9eeee64b55d39a2192992a274fc1a836ba3c23a3feebbd454d4423643ce80e2a9ac94fa54ca49f");
        }

        [Fact]
        public void Blake2bHashesAbcAtTheLengthAskedInBits()
        {
            AssertAbc(new BLAKE2b(512), "ba80a53f981c4d0d6a2797b69f12f6e94c212f14685ac4b74b12bb6fdbffa2d17d87c5392aab792dc252d5de4533cc9518d38aa8dbf1925ab92386edd4009923");
            // Bits below a full byte are dropped, so 260 gives the 32 bytes of BLAKE2b-256.
            AssertAbc(new BLAKE2b(260), "bddd813c634239723171ef3fee98579b94964e3bb1cb3e427262c8c068d52319");
        }
    }
}
