/*
 * Declares the native entry points the hash and signature classes call: libsodium's streaming
 * SHA-256, SHA-512 and BLAKE2b functions, its Ed25519 key, sign and verify functions, and C
 * allocators that hold native copies of inputs, outputs and hash states. The three empty structs
 * after the class are fixed-size blocks that give the native state pointers a type. Callers own
 * every block they allocate and must release it through the matching partner: malloc-backed blocks
 * through free, and _aligned_malloc blocks through _aligned_free. The libsodium functions return 0
 * on success and -1 on failure.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Each import binds to a C function by name. The parameter order and pointer types must match the
/// C prototype exactly, because a mismatch is not caught at compile time and instead corrupts
/// memory at run time.
/// </summary>
internal unsafe class NativeMethods
{
    /// <summary>
    /// MethodImplOptions.PreserveSig keeps each signature exactly as declared, so the int result
    /// reaches the caller unchanged. SuppressUnmanagedCodeSecurity skips the runtime's security
    /// stack walk on each call. Every import below carries both attributes except the two msvcrt
    /// ones, which carry only the second.
    /// </summary>
    [DllImport("libsodium")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int crypto_hash_sha256_final (crypto_hash_sha256_state* state, byte* @out);

    [DllImport("libsodium")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int crypto_hash_sha512_init (crypto_hash_sha512_state* state);

    /// <summary>
    /// Checks the signature at the start of sm against the 32-byte public key pk. On success it
    /// writes the smlen - 64 message bytes to m and their count to mlen_p.
    /// </summary>
    [DllImport("libsodium")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int crypto_sign_ed25519_open (byte* m, ulong* mlen_p, byte* sm, ulong smlen, byte* pk);

    [DllImport("libsodium")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int crypto_hash_sha256_init (crypto_hash_sha256_state* state);

    /// <summary>
    /// Writes the 64-byte signature followed by the message to sm, so sm needs mlen + 64 bytes;
    /// smlen_p receives that total.
    /// </summary>
    [DllImport("libsodium")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int crypto_sign_ed25519 (byte* sm, ulong* smlen_p, byte* m, ulong mlen, byte* sk);

    /// <summary>
    /// Fills a 32-byte public key and a 64-byte secret key.
    /// </summary>
    [DllImport("libsodium")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int crypto_sign_ed25519_keypair (byte* pk, byte* sk);

    [DllImport("libc", EntryPoint = "malloc")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void* AllocateBuffer (ulong size);

    [DllImport("libsodium")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int _crypto_sign_ed25519_detached (byte* sig, ulong* siglen_p, byte* m, ulong mlen, byte* sk, int prehashed);

    [DllImport("libsodium")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int crypto_sign_ed25519_detached (byte* sig, ulong* siglen_p, byte* m, ulong mlen, byte* sk);

    [DllImport("libsodium")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int crypto_generichash_blake2b_final (crypto_generichash_blake2b_state* state, byte* @out, ulong outlen);

    [DllImport("libsodium")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int crypto_hash_sha512_update (crypto_hash_sha512_state* state, byte* @in, ulong inlen);

    [DllImport("libsodium")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int crypto_sign_ed25519_verify_detached (byte* sig, byte* m, ulong mlen, byte* pk);

    [DllImport("libc", EntryPoint = "free")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void delete (void* ptr);

    /// <summary>
    /// Windows C runtime allocator. The alignment must be a power of two, and the block must be
    /// released with _aligned_free, not free.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void* _aligned_malloc (ulong size, ulong alignment);

    /// <summary>
    /// Zeroes len bytes in a way the C compiler does not optimise away; it wipes the secret key
    /// before that key is freed.
    /// </summary>
    [DllImport("libsodium")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void sodium_memzero (void* pnt, ulong len);

    [DllImport("libsodium")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int _crypto_sign_ed25519_verify_detached (byte* sig, byte* m, ulong mlen, byte* pk, int prehashed);

    [DllImport("libc", EntryPoint = "malloc")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void* @new (ulong size);

    [DllImport("libsodium")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int crypto_hash_sha512_final (crypto_hash_sha512_state* state, byte* @out);

    [DllImport("libsodium")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int crypto_hash_sha256_update (crypto_hash_sha256_state* state, byte* @in, ulong inlen);

    [DllImport("libsodium")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int crypto_generichash_blake2b_update (crypto_generichash_blake2b_state* state, byte* @in, ulong inlen);

    /// <summary>
    /// A null key with keylen 0 selects unkeyed hashing. outlen is in bytes and must lie between 16
    /// and 64.
    /// </summary>
    [DllImport("libsodium")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int crypto_generichash_blake2b_init (crypto_generichash_blake2b_state* state, byte* key, ulong keylen, ulong outlen);

    [DllImport("msvcrt.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void _aligned_free (void* ptr);

    [DllImport("libc", EntryPoint = "free")]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void FreeBuffer (void* ptr);
}

/// <summary>
/// libsodium's opaque state blocks, only ever pointed to. Each is sized as its constructor
/// allocates it, which is what crypto_*_statebytes() returns.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 104)]
public struct crypto_hash_sha256_state
{
}

[StructLayout(LayoutKind.Sequential, Size = 208)]
public struct crypto_hash_sha512_state
{
}

/// <summary>
/// This is the only state block that is placed on a 64-byte boundary; the two SHA states come from
/// plain malloc.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 384)]
public struct crypto_generichash_blake2b_state
{
}
