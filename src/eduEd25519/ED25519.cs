using System;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

namespace eduEd25519
{
    public partial class ED25519 : AsymmetricAlgorithm
    {
        /// <summary>
        /// Points to the 64-byte native secret key, or is null when no key is held.
        /// </summary>
        private unsafe byte* m_sk;

        private void Destroy()
        {
            unsafeFreeSecretKey();
        }

        /// <summary>
        /// The key is zeroed before release so it does not linger in freed heap memory. The null
        /// check makes repeated calls harmless.
        /// </summary>
        unsafe private void unsafeFreeSecretKey()
        {
            if (m_sk != null)
            {
                NativeMethods.sodium_memzero((void*) m_sk, 64UL);
                NativeMethods.FreeBuffer((void*) m_sk);
                m_sk = null;
            }
            GC.KeepAlive(this);
        }

        public override string SignatureAlgorithm
        {
            get
            {
                return "libsodium:ED25519";
            }
        }

        public override string KeyExchangeAlgorithm
        {
            get
            {
                return "RSA-PKCS1-KeyEx";
            }
        }

        /// <summary>
        /// These overloads cover the whole array. A null argument throws NullReferenceException at
        /// .Length.
        /// </summary>
        public byte[] SignCombined(byte[] data)
        {
            return SignCombined(data, 0, data.Length);
        }

        public bool VerifyCombined(byte[] smsg, ref byte[] data)
        {
            return VerifyCombined(smsg, 0, smsg.Length, ref data);
        }

        public byte[] SignDetached(byte[] data)
        {
            return SignDetached(data, 0, data.Length);
        }

        public bool VerifyDetached(byte[] data, byte[] signature)
        {
            return VerifyDetached(data, 0, data.Length, signature);
        }

        /// <summary>
        /// Both paths wipe the key, so the key is still wiped by the finalizer path if the caller
        /// never disposes.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            if (!disposing)
            {
                try
                {
                    unsafeFreeSecretKey();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
            else
            {
                try
                {
                    Destroy();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
        }
    }
}
