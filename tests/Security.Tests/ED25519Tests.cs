/*
 * Checks the ED25519 signing class and the native-state handling of it and the hash classes
 * against fixed expectations: fresh keys differ, detached signatures are 64 bytes, combined
 * messages are signature then message, and offset/count overloads act on the slice alone.
 * Tampering uses ChangeByte, which flips the low bit of one byte in a copy. The last test reads
 * each class's private pointer field by reflection to see that Dispose and the finalizer clear it.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace eduEd25519.Tests
{
    public class ED25519Tests
    {
        private static readonly byte[] Message = Encoding.ASCII.GetBytes("a message to sign");

        /// <summary>
        /// Copies first, so the shared static Message is never altered between tests.
        /// </summary>
        private static byte[] ChangeByte(byte[] bytes, int index)
        {
            byte[] changed = (byte[])bytes.Clone();
            changed[index] ^= 1;
            return changed;
        }

        [Fact]
        public void FreshKeyPairsDiffer()
        {
            using (var a = new ED25519())
            using (var b = new ED25519())
            {
                byte[] signature = a.SignDetached(Message);
                // Signatures from two fresh keys differ, and one key's signature does not verify
                // under the other.
                Assert.NotEqual(signature, b.SignDetached(Message));
                Assert.False(b.VerifyDetached(Message, signature));
            }
        }

        [Fact]
        public void DetachedSignatureVerifiesOnlyUnchanged()
        {
            using (var key = new ED25519())
            {
                byte[] signature = key.SignDetached(Message);
                Assert.Equal(64, signature.Length);
                Assert.True(key.VerifyDetached(Message, signature));
                Assert.False(key.VerifyDetached(ChangeByte(Message, 3), signature));
                // Index 10 falls inside the 64-byte signature, so this checks that a tampered
                // signature fails.
                Assert.False(key.VerifyDetached(Message, ChangeByte(signature, 10)));
            }
        }

        [Fact]
        public void CombinedMessageOpensOnlyUnchanged()
        {
            using (var key = new ED25519())
            {
                byte[] smsg = key.SignCombined(Message);
                // Layout is the 64-byte signature, then the message, so 17 message bytes give 81.
                Assert.Equal(Message.Length + 64, smsg.Length);
                Assert.Equal(Message, smsg[64..]);

                byte[] opened = null;
                Assert.True(key.VerifyCombined(smsg, ref opened));
                Assert.Equal(Message, opened);

                // Index 70 is past the 64-byte signature, so this changes message byte 6.
                Assert.False(key.VerifyCombined(ChangeByte(smsg, 70), ref opened));
                // A refused open leaves an empty array, not the previously opened message.
                Assert.Empty(opened);

                // Sixty-three bytes are shorter than a signature and are refused.
                Assert.False(key.VerifyCombined(new byte[63], ref opened));
            }
        }

        [Fact]
        public void SlicesSignAndVerifyAsTheirOwnBytes()
        {
            using (var key = new ED25519())
            {
                // Indices 2 through 8, the same 7 bytes as offset 2, count 7.
                byte[] slice = Message[2..9];

                byte[] signature = key.SignDetached(Message, 2, 7);
                Assert.True(key.VerifyDetached(slice, signature));
                Assert.True(key.VerifyDetached(Message, 2, 7, key.SignDetached(slice)));
                // Count 8 adds one more byte, so the slice no longer matches.
                Assert.False(key.VerifyDetached(Message, 2, 8, signature));

                byte[] smsg = key.SignCombined(Message, 2, 7);
                // Three bytes before and two after smsg, so offset 3 with smsg.Length picks out
                // exactly the signed bytes.
                byte[] framed = new byte[smsg.Length + 5];
                smsg.CopyTo(framed, 3);
                byte[] opened = null;
                Assert.True(key.VerifyCombined(framed, 3, smsg.Length, ref opened));
                Assert.Equal(slice, opened);

                // Offset 10 plus the full length runs past the array's end.
                Assert.Throws<ArgumentOutOfRangeException>(() => key.SignDetached(Message, 10, Message.Length));
            }
        }

        // The native block each class holds, read through its pointer field.
        private static unsafe bool Holds(object owner, string field)
        {
            object value = owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
            // The field comes back boxed as a Pointer; unboxing gives the raw address.
            return Pointer.Unbox(value) != null;
        }

        [Fact]
        public void DisposeAndFinalizerReleaseNativeState()
        {
            Func<object>[] makers =
            {
                () => new ED25519(), () => new SHA256(), () => new SHA512(), () => new BLAKE2b(256),
            };
            // Field names line up index by index with makers.
            string[] fields = { "m_sk", "m_state", "m_state", "m_state" };
            MethodInfo finalize = typeof(object).GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance);

            for (int i = 0; i < makers.Length; i++)
            {
                object disposed = makers[i]();
                Assert.True(Holds(disposed, fields[i]));
                ((IDisposable)disposed).Dispose();
                // Dispose clears the pointer, and the second Dispose must not throw.
                Assert.False(Holds(disposed, fields[i]));
                ((IDisposable)disposed).Dispose();

                // Finalize is virtual, so this runs the class's own finalizer.
                object abandoned = makers[i]();
                finalize.Invoke(abandoned, null);
                Assert.False(Holds(abandoned, fields[i]));
            }
        }
    }
}
