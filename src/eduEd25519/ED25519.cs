/*
 * Wraps a libsodium Ed25519 key pair as a .NET AsymmetricAlgorithm that signs messages and checks
 * signatures against its own key. The constructor generates a fresh pair and keeps only the
 * 64-byte secret key in native memory. Each sign or verify call copies the managed slice into a
 * temporary malloc block, calls libsodium, copies the result back and frees the blocks. Disposal
 * or finalization wipes the secret key with sodium_memzero before freeing it, and leaves m_sk null
 * so later frees do nothing.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace eduEd25519
{
    public partial class ED25519 : AsymmetricAlgorithm
    {
        /// <summary>
        /// The native 64-byte secret key, or null once it has been wiped and freed; every sign and
        /// verify method reads it directly.
        /// </summary>
        private unsafe byte* m_sk;

        /// <summary>
        /// Makes a fresh key pair. libsodium keeps the public key in the last 32 bytes of the
        /// secret key, so the separate public key block is freed at once.
        /// </summary>
        public unsafe ED25519()
        {
            byte* pk = (byte*)NativeMethods.AllocateBuffer(32UL);
            m_sk = (byte*)NativeMethods.AllocateBuffer(64UL);
            NativeMethods.crypto_sign_ed25519_keypair(pk, m_sk);

            NativeMethods.FreeBuffer((void*) pk);
            GC.KeepAlive(this);
        }

        private void Destroy()
        {
            unsafeFreeSecretKey();
        }

        unsafe private void unsafeFreeSecretKey()
        {
            // The null check makes repeated calls, such as the finalizer running after Dispose, do
            // nothing.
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
                // No key exchange is offered; the key only signs and verifies.
                return null;
            }
        }

        /// <summary>
        /// The four short overloads cover the whole array and pass on to the ranged versions below,
        /// so a null array throws on data.Length.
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
        /// Returns the 64-byte signature followed by the count bytes of the message. The slice is
        /// copied into native memory; Marshal.Copy throws if start and count overrun data.
        /// </summary>
        public unsafe byte[] SignCombined(byte[] data, int start, int count)
        {
            byte* unmanagedData = (byte*)NativeMethods.AllocateBuffer((ulong) count);
            IntPtr ptr = new IntPtr((void*) unmanagedData);
            Marshal.Copy(data, start, ptr, count);

            // smlen comes back as count + 64, so a 10-byte message gives a 74-byte result.
            byte* unmanagedSmsg = (byte*)NativeMethods.AllocateBuffer((ulong) count + 64UL);
            ulong smlen;
            NativeMethods.crypto_sign_ed25519(unmanagedSmsg, &smlen, unmanagedData, (ulong) count, m_sk);

            byte[] smsg = new byte[smlen];
            Marshal.Copy(new IntPtr((void*) unmanagedSmsg), smsg, 0, (int) smlen);

            NativeMethods.FreeBuffer((void*) unmanagedSmsg);
            NativeMethods.FreeBuffer((void*) unmanagedData);
            GC.KeepAlive(this);
            return smsg;
        }

        /// <summary>
        /// Checks the signed message under this key's public key, m_sk + 32, and sets data to the
        /// message libsodium gives back, which is empty when the signature does not check.
        /// </summary>
        public unsafe bool VerifyCombined(byte[] smsg, int start, int count, ref byte[] data)
        {
            // Shorter than a signature cannot be a signed message.
            if (count < 64)
            {
                // On this path data keeps whatever value it had before.
                return false;
            }

            byte* unmanagedSmsg = (byte*)NativeMethods.AllocateBuffer((ulong) count);
            IntPtr ptr = new IntPtr((void*) unmanagedSmsg);
            Marshal.Copy(smsg, start, ptr, count);

            // Room for the message once the 64-byte signature is removed: a 74-byte input leaves
            // 10 bytes, and a 64-byte input leaves an empty message.
            byte* unmanagedData = (byte*)NativeMethods.AllocateBuffer((ulong) count - 64UL);
            ulong mlen;
            // Only messages signed by this instance's own secret key pass; there is no way to
            // supply another public key.
            int result = NativeMethods.crypto_sign_ed25519_open(unmanagedData, &mlen, unmanagedSmsg, (ulong) count, m_sk + 32);

            data = new byte[mlen];
            Marshal.Copy(new IntPtr((void*) unmanagedData), data, 0, (int) mlen);

            NativeMethods.FreeBuffer((void*) unmanagedData);
            NativeMethods.FreeBuffer((void*) unmanagedSmsg);
            GC.KeepAlive(this);
            return result == 0;
        }

        public unsafe byte[] SignDetached(byte[] data, int start, int count)
        {
            byte* unmanagedData = (byte*)NativeMethods.AllocateBuffer((ulong) count);
            IntPtr ptr = new IntPtr((void*) unmanagedData);
            Marshal.Copy(data, start, ptr, count);

            byte* unmanagedSig = (byte*)NativeMethods.AllocateBuffer(64UL);
            // A null length pointer tells libsodium not to report the signature length.
            NativeMethods.crypto_sign_ed25519_detached(unmanagedSig, null, unmanagedData, (ulong) count, m_sk);

            // The signature is always exactly 64 bytes.
            byte[] signature = new byte[64];
            Marshal.Copy(new IntPtr((void*) unmanagedSig), signature, 0, 64);

            NativeMethods.FreeBuffer((void*) unmanagedSig);
            NativeMethods.FreeBuffer((void*) unmanagedData);
            GC.KeepAlive(this);
            return signature;
        }

        public unsafe bool VerifyDetached(byte[] data, int start, int count, byte[] signature)
        {
            byte* unmanagedData = (byte*)NativeMethods.AllocateBuffer((ulong) count);
            IntPtr ptr = new IntPtr((void*) unmanagedData);
            Marshal.Copy(data, start, ptr, count);

            byte* unmanagedSig = (byte*)NativeMethods.AllocateBuffer(64UL);
            // Only the first 64 bytes of signature are read; a shorter array makes Marshal.Copy
            // throw.
            Marshal.Copy(signature, 0, new IntPtr((void*) unmanagedSig), 64);

            // libsodium returns 0 only for a valid signature over exactly these count bytes under
            // this instance's public key.
            int result = NativeMethods.crypto_sign_ed25519_verify_detached(unmanagedSig, unmanagedData, (ulong) count, m_sk + 32);

            NativeMethods.FreeBuffer((void*) unmanagedSig);
            NativeMethods.FreeBuffer((void*) unmanagedData);
            GC.KeepAlive(this);
            return result == 0;
        }

        ~ED25519()
        {
            Dispose(false);
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            // Both paths wipe and free the key. base.Dispose runs in finally, even if wiping or
            // freeing throws.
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
