// Stand-ins for the runtime members that .NET Framework 4.8 under Mono lacks and the program calls:
// Environment.TickCount64, ProcessId and ProcessPath (Polyfill's ProcessPath names the mono binary,
// so its file is left out of the build and this one names the started assembly),
// HMACSHA256.HashData, RSA.ImportSubjectPublicKeyInfo and the ApplicationConfiguration class that
// the .NET Windows Forms SDK generates.
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

static class RuntimeShims
{
    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);

        public static int ProcessId
        {
            get { using var process = Process.GetCurrentProcess(); return process.Id; }
        }

        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using var hmac = new HMACSHA256(key);
            return hmac.ComputeHash(source);
        }
    }

    extension(RSA rsa)
    {
        public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
        {
            var key = (RsaKeyParameters)PublicKeyFactory.CreateKey(source.ToArray());
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = key.Modulus.ToByteArrayUnsigned(),
                Exponent = key.Exponent.ToByteArrayUnsigned()
            });
            bytesRead = source.Length;
        }
    }
}

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
