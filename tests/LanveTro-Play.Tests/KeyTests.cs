/*
 * Tests of KeyGuard, the login key check. A seeded Random builds the test's own RSA signer with e
 * = 17, LoginKey makes 396-byte keys signed with it using MD5 and PKCS#1 v1.5 (or spoiled on
 * purpose), and SignLauncher puts the signer's 256-byte modulus into the stub launcher.exe at
 * KeyGuard.SignerOffset. The tests then run the starter or call KeyGuard.Ensure directly and check
 * whether pubkey.dat is accepted, replaced or left.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using Xunit;

namespace MiveLia
{
    public class KeyTests
    {
        // The test's own launcher signer: an RSA key with e = 17, as the game's launcher.exe carries one.
        static readonly Lazy<BigInteger[]> Signer = new Lazy<BigInteger[]>(delegate
        {
            // The fixed seed gives the same primes, and so the same signer, on every run; Lazy
            // builds it once for all tests.
            var rnd = new Random(5100);
            BigInteger p = Prime(rnd), q = Prime(rnd), phi = (p - 1) * (q - 1);
            // d is the inverse of 17 modulo phi: since 17 divides neither p - 1 nor q - 1, some k
            // in 1..16 makes k*phi + 1 divisible by 17; for example phi ≡ 3 (mod 17) gives k = 11,
            // as 34 is divisible by 17.
            int k = Enumerable.Range(1, 16).First(x => (x * phi + 1) % 17 == 0);
            return new[] { p * q, (k * phi + 1) / 17 };   // n, d
        });

        static BigInteger Prime(Random rnd)
        {
            while (true)
            {
                // BigInteger reads bytes little-endian: the zero top byte keeps n positive, 0xC0
                // sets the two highest of 1024 bits so p*q has 2048 bits, and the low bit makes n
                // odd.
                var b = new byte[129]; rnd.NextBytes(b); b[128] = 0; b[127] |= 0xC0; b[0] |= 1;
                var n = new BigInteger(b);
                // n % 17 != 1 keeps 17 coprime to n - 1; the small divisors reject most candidates
                // before the costlier test.
                if (n % 17 != 1 && new[] { 3, 5, 7, 11, 13, 19, 23 }.All(s => n % s != 0) && MillerRabin(n)) return n;
            }
        }

        static bool MillerRabin(BigInteger n)
        {
            // Writes n - 1 as d * 2^s with d odd.
            BigInteger d = n - 1; int s = 0;
            while (d.IsEven) { d /= 2; s++; }
            foreach (int a in new[] { 2, 3, 5, 7, 11, 13, 17, 19 })
            {
                BigInteger x = BigInteger.ModPow(a, d, n);
                // Squares x at most s - 1 times, stopping at 1 or n - 1.
                for (int i = 1; i < s && !x.IsOne && x != n - 1; i++) x = BigInteger.ModPow(x, 2, n);
                // A base that reaches neither 1 nor n - 1 proves n composite; n passes only if all
                // eight bases pass.
                if (!x.IsOne && x != n - 1) return false;
            }
            return true;
        }

        static byte[] BigEndian(BigInteger x, int length)
        {
            // ToByteArray is little-endian and may carry an extra sign byte; reversing and
            // dropping leading zeros gives the big-endian number, left-padded to length, e.g. 256
            // as 4 bytes is 00 00 01 00.
            var b = x.ToByteArray().Reverse().SkipWhile(v => v == 0).ToArray();
            return new byte[length - b.Length].Concat(b).ToArray();
        }

        // A 396-byte login key with this id, signed by the signer (MD5, PKCS#1 v1.5) when signed is true.
        static byte[] LoginKey(byte id, bool signed = true)
        {
            var pk = new byte[396];
            // The random bytes are seeded by id, so each id always gives the same key.
            new Random(id).NextBytes(pk);
            // Byte 3 holds the id; the hash below covers bytes 8 to 135 and byte 138, and the
            // signature fills bytes 140 to 395.
            pk[0] = pk[1] = pk[2] = 0; pk[3] = id; pk[4] = 0x02; pk[5] = 0x81; pk[6] = 0x81; pk[7] = 0x00; pk[136] = 0x02; pk[137] = 0x01; pk[138] = 0x11; pk[139] = 0x00;
            byte[] hash;
            using (var md5 = MD5.Create()) hash = md5.ComputeHash(pk.Skip(8).Take(128).Concat(new[] { pk[138] }).ToArray());
            // The standard PKCS#1 DigestInfo prefix for MD5 (18 bytes) followed by the 16-byte
            // hash, 34 bytes in all.
            var info = new byte[] { 0x30, 0x20, 0x30, 0x0c, 0x06, 0x08, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x02, 0x05, 0x05, 0x00, 0x04, 0x10 }.Concat(hash).ToArray();
            // The padded block is 256 bytes: 00 01, then 256 - 3 - 34 = 219 bytes of FF, then 00
            // and the DigestInfo.
            var em = new byte[] { 0, 1 }.Concat(Enumerable.Repeat((byte)0xff, 256 - 3 - info.Length)).Concat(new byte[] { 0 }).Concat(info).ToArray();
            // Reversed to little-endian with a zero byte added so BigInteger reads it as positive,
            // then raised to d modulo n.
            var sig = BigInteger.ModPow(new BigInteger(em.Reverse().Concat(new byte[] { 0 }).ToArray()), Signer.Value[1], Signer.Value[0]);
            Array.Copy(BigEndian(sig, 256), 0, pk, 140, 256);
            // Flipping one bit inside the signature makes a key that fails the check.
            if (!signed) pk[200] ^= 1;
            return pk;
        }

        // The stand-in launcher.exe with the signer at KeyGuard.SignerOffset.
        static void SignLauncher(Game game)
        {
            var exe = File.ReadAllBytes(game.At("launcher.exe"));
            // Zeros pad the stub up to SignerOffset, so the stub has to be shorter than that
            // offset.
            File.WriteAllBytes(game.At("launcher.exe"), exe.Concat(new byte[KeyGuard.SignerOffset - exe.Length]).Concat(BigEndian(Signer.Value[0], 256)).ToArray());
        }

        [Fact]
        public void LoginKeyOfThePortableFolderIsCheckedBeforeTheGame()
        {
            using (var game = new Game())
            {
                SignLauncher(game);
                Directory.CreateDirectory(game.At("Local"));
                File.WriteAllBytes(game.At("Local/pubkey.dat"), LoginKey(7));

                string output = game.Run();

                Assert.Contains("[KEYS5100] login key: ok (" + KeyGuard.ActiveKeyFile(game.Root) + ", key id 7 matches this launcher)", output);
                Assert.NotNull(game.LauncherGot);
            }
        }

        [Fact]
        public void KeyThatTheLauncherRefusesIsReplacedByTheListedOneThatFits()
        {
            using (var game = new Game())
            {
                SignLauncher(game);
                byte[] refused = LoginKey(8, false), fits = LoginKey(9);
                Directory.CreateDirectory(game.At("Local"));
                File.WriteAllBytes(game.At("Local/pubkey.dat"), refused);

                // Of the listed keys, id 10 carries a broken signature and id 9 a good one.
                string answer = KeyGuard.Ensure(game.Root, new[] { LoginKey(10, false), fits }, delegate { });

                Assert.StartsWith("the key did not match this launcher - key id 9 put in place", answer);
                Assert.Equal(fits, File.ReadAllBytes(game.At("Local/pubkey.dat")));
                // The refused key is not lost: exactly one pubkey.dat.other-* copy of it remains
                // in Local.
                Assert.Equal(refused, File.ReadAllBytes(Directory.GetFiles(game.At("Local"), "pubkey.dat.other-*").Single()));
            }
        }

        [Fact]
        public void KeyIsLeftAsItIsWhenNoListedKeyFitsOrTheFolderIsShared()
        {
            using (var game = new Game())
            using (var shared = new Game(false))
            {
                SignLauncher(game);
                SignLauncher(shared);
                byte[] refused = LoginKey(8, false);
                Directory.CreateDirectory(game.At("Local"));
                File.WriteAllBytes(game.At("Local/pubkey.dat"), refused);

                // With only a badly signed key on the list, Ensure warns and leaves pubkey.dat as
                // it was.
                Assert.StartsWith("WARNING: launcher.exe in this folder", KeyGuard.Ensure(game.Root, new[] { LoginKey(10, false) }, delegate { }));
                Assert.Equal(refused, File.ReadAllBytes(game.At("Local/pubkey.dat")));
                // A folder without portable.txt is refused before any change: even with a good key
                // no Local folder is created.
                Assert.StartsWith("not a self-contained MxO Revived folder", KeyGuard.Ensure(shared.Root, new[] { LoginKey(9) }, delegate { }));
                Assert.False(Directory.Exists(shared.At("Local")));
            }
        }
    }
}
