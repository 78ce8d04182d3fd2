/*
 * Computes SHA-256 digests through libsodium's streaming init, update and final calls, wrapped as
 * a .NET HashAlgorithm. A 104-byte native state carries the running hash between HashCore calls;
 * the constructor allocates it with malloc and disposal releases it with free. Each HashCore call
 * copies its slice into a temporary native buffer before updating, and HashFinal copies the digest
 * back. Initialize resets the state so the object can be reused.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace eduEd25519
{
    public partial class SHA256 : HashAlgorithm
    {
        protected unsafe crypto_hash_sha256_state* m_state;

        public unsafe SHA256()
        {
            bool initialized = false;

            try
            {
                // The size matches crypto_hash_sha256_state. @new pairs with delete in unsafeFree,
                // since the two bind to malloc and free.
                m_state = (crypto_hash_sha256_state*) NativeMethods.@new(104UL);
                NativeMethods.crypto_hash_sha256_init(m_state);
                GC.KeepAlive(this);
                initialized = true;
            }
            finally
            {
                // This is reached only if the allocation or the init call threw.
                if (!initialized)
                {
                    base.Dispose(true);
                }
            }
        }

        private void Destroy()
        {
            unsafeFree();
        }

        unsafe private void unsafeFree()
        {
            NativeMethods.delete((void*) m_state);
            // Setting the pointer to null means a repeated call passes null, which free ignores.
            m_state = null;
            GC.KeepAlive(this);
        }

        public override unsafe void Initialize()
        {
            // ComputeHash calls this after HashFinal, so each new digest starts from a fresh
            // state.
            NativeMethods.crypto_hash_sha256_init(m_state);
            GC.KeepAlive(this);
        }

        protected override unsafe void HashCore(byte[] data, int start, int size)
        {
            byte* unmanagedData = (byte*)NativeMethods.AllocateBuffer((ulong) size);
            IntPtr ptr = new IntPtr((void*) unmanagedData);
            Marshal.Copy(data, start, ptr, size);

            // The state accumulates across calls, so the digest covers every slice in order.
            NativeMethods.crypto_hash_sha256_update(m_state, unmanagedData, (ulong) size);

            NativeMethods.FreeBuffer((void*) unmanagedData);
            GC.KeepAlive(this);
        }

        protected override unsafe byte[] HashFinal()
        {
            byte* unmanagedData = (byte*)NativeMethods.AllocateBuffer(32UL);
            NativeMethods.crypto_hash_sha256_final(m_state, unmanagedData);

            // The result is always exactly 32 bytes.
            byte[] output = new byte[32];
            IntPtr ptr = new IntPtr((void*) unmanagedData);
            Marshal.Copy(ptr, output, 0, 32);

            NativeMethods.FreeBuffer((void*) unmanagedData);
            GC.KeepAlive(this);
            return output;
        }

        ~SHA256()
        {
            Dispose(false);
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
          // Both paths end in freeing m_state. base.Dispose runs in finally, even if freeing
          // throws.
          if (!disposing)
          {
            try
            {
              unsafeFree();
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
