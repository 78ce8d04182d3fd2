/*
 * Computes unkeyed BLAKE2b digests of a caller-chosen length through libsodium's init, update and
 * final calls, wrapped as a .NET HashAlgorithm. The native state lives in a 384-byte,
 * 64-byte-aligned block that the constructor allocates once and Initialize resets. HashCore feeds
 * each slice through a temporary malloc copy, and HashFinal copies the digest out. Both Dispose
 * paths free the state block with _aligned_free and set the pointer to null.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace eduEd25519
{
    public partial class BLAKE2b : HashAlgorithm
    {
        protected unsafe crypto_generichash_blake2b_state* m_state;
        protected int m_outlen;

        public unsafe BLAKE2b(int outlen_bits)
        {
            bool initialized = false;

            try
            {
                m_state = (crypto_generichash_blake2b_state*) NativeMethods._aligned_malloc(384UL, 64UL);
                // Converts bits to bytes, dropping the remainder: 256 gives 32, and 260 also gives
                // 32. The byte count is kept for Initialize and HashFinal.
                int outlen_bytes = outlen_bits >> 3;
                m_outlen = outlen_bytes;
                NativeMethods.crypto_generichash_blake2b_init(m_state, null, 0, (ulong) outlen_bytes);
                // Keeps this instance reachable until the native call has returned, so the
                // finalizer cannot free m_state while libsodium still uses it. Every native call
                // in these classes is followed by the same call.
                GC.KeepAlive(this);
                initialized = true;
            }
            finally
            {
                // This is reached only if the allocation or the init call threw, so the base class
                // is disposed before the exception leaves the constructor.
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
            NativeMethods._aligned_free((void*) m_state);
            // Setting the pointer to null means a repeated call passes null, which _aligned_free
            // ignores.
            m_state = null;
            GC.KeepAlive(this);
        }

        public override unsafe void Initialize()
        {
            // HashAlgorithm.ComputeHash calls this after HashFinal, so a reused object starts a
            // fresh digest of the same length.
            NativeMethods.crypto_generichash_blake2b_init(m_state, null, 0, (ulong) m_outlen);
            GC.KeepAlive(this);
        }

        protected override unsafe void HashCore(byte[] data, int start, int size)
        {
            byte* unmanagedData = (byte*)NativeMethods.AllocateBuffer((ulong) size);
            IntPtr ptr = new IntPtr((void*) unmanagedData);
            Marshal.Copy(data, start, ptr, size);

            // Update may run any number of times; the digest covers the slices in the order they
            // were given.
            NativeMethods.crypto_generichash_blake2b_update(m_state, unmanagedData, (ulong) size);

            NativeMethods.FreeBuffer((void*) unmanagedData);
            GC.KeepAlive(this);
        }

        protected override unsafe byte[] HashFinal()
        {
            // The digest length equals m_outlen, so a hasher built with 256 bits returns a 32-byte
            // array.
            byte* unmanagedData = (byte*)NativeMethods.AllocateBuffer((ulong) m_outlen);
            NativeMethods.crypto_generichash_blake2b_final(m_state, unmanagedData, (ulong) m_outlen);

            byte[] output = new byte[m_outlen];
            IntPtr ptr = new IntPtr((void*) unmanagedData);
            Marshal.Copy(ptr, output, 0, m_outlen);

            NativeMethods.FreeBuffer((void*) unmanagedData);
            GC.KeepAlive(this);
            return output;
        }

        ~BLAKE2b()
        {
            Dispose(false);
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
          // On the finalizer path the state block is freed directly. base.Dispose runs in finally,
          // even if freeing throws.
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
