/*
 * Integration tests that check the tool's output file and console text from the outside. The
 * constructor creates a one-day self-signed RSA certificate, stores it, and writes a 40-byte ID
 * file into a fresh temporary directory. Each test passes the ID file path, the certificate
 * thumbprint and the output path to Run. Dispose undoes the setup by removing the certificate and
 * deleting the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace OVKSigningTool.Tests
{
    // Runs the built OVKSigningTool.dll as a child process with a certificate that the test
    // adds to CurrentUser\MY and removes again.
    public class ProgramTests : IDisposable
    {
        readonly X509Certificate2 certificate;
        /// <summary>
        /// Each test instance gets its own directory, so output files never carry over between
        /// tests.
        /// </summary>
        readonly string directory = Directory.CreateTempSubdirectory().FullName;
        readonly string idFile;
        readonly string outputFile;

        public ProgramTests()
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=OVK test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
            }
            idFile = Path.Combine(directory, "id.bin");
            outputFile = Path.Combine(directory, "out.bin");
            // The ID file holds bytes 1 to 40. A correct result therefore ends with bytes 1 to 32,
            // which shows the bytes after the first 32 were ignored.
            File.WriteAllBytes(idFile, Enumerable.Range(1, 40).Select(i => (byte)i).ToArray());
        }

        public void Dispose()
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(certificate);
            }
            Directory.Delete(directory, true);
        }

        static string Run(params string[] args)
        {
            // Only stdout is captured and the exit code is never checked. Reading stdout to the
            // end before WaitForExit keeps a full pipe from blocking the child.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "OVKSigningTool.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        [Fact]
        public void SignsFirst32BytesAsDetachedCmsFollowedByTheId()
        {
            Run(idFile, certificate.Thumbprint, outputFile);

            byte[] output = File.ReadAllBytes(outputFile);
            byte[] id = File.ReadAllBytes(idFile)[..32];
            Assert.Equal(id, output[^32..]);
            // Passing true marks the signature as detached, so the signed content is supplied here
            // rather than read from the blob. CheckSignature(true) verifies only the signature,
            // not the self-signed certificate's chain.
            var cms = new SignedCms(new ContentInfo(id), true);
            cms.Decode(output[..^32]);
            cms.CheckSignature(true);
            Assert.Equal(certificate.Thumbprint, cms.SignerInfos[0].Certificate.Thumbprint);
        }

        [Fact]
        public void WrongArgumentCountPrintsUsageAndWritesNothing()
        {
            string output = Run(idFile, certificate.Thumbprint, outputFile, "extra");

            Assert.StartsWith("usage: OVKSigningTool", output);
            Assert.False(File.Exists(outputFile));
        }

        [Fact]
        public void ErrorsArePrintedWithoutWritingTheOutput()
        {
            // Forty zeros has the length of a thumbprint but matches no stored certificate.
            string notFound = Run(idFile, new string('0', 40), outputFile);
            Assert.StartsWith("Could not find a matching certificate.", notFound);
            Assert.False(File.Exists(outputFile));

            // If the output file already exists, the tool must report an IOException and leave the
            // existing content unchanged.
            File.WriteAllText(outputFile, "kept");
            string exists = Run(idFile, certificate.Thumbprint, outputFile);
            Assert.StartsWith("An exception occurred", exists);
            Assert.Contains("IOException", exists);
            Assert.Equal("kept", File.ReadAllText(outputFile));
        }
    }
}
