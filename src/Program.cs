/*
 * Reads up to 32 bytes of an ID from a file and signs them with a detached CMS (PKCS#7) signature.
 * The signing certificate comes from the current user's personal store. The encoded signature is
 * written to a new file, followed by the raw ID bytes. Main checks the arguments and finds the
 * certificate before reading, signing or writing anything. Any exception from those steps is
 * printed rather than rethrown.
 */
using System;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;


namespace OVKSigningTool
{
    class Program
    {
        static void Main(string[] args)
        {
            // Any argument count other than exactly three prints usage and exits without touching
            // any file.
            if (args.Length != 3)
            {
                PrintUsage();
                return;
            }

            string ovkUniqueIdFilename = args[0];
            string signingCertificateThumbprint = args[1];
            string outputOvkFilename = args[2];

            try
            {

                   
                X509Certificate2 certificate = GetSigningCertificate(signingCertificateThumbprint);
                if (certificate != null)
                {
                    byte[] ovkId = GetOvkUniqueIdBytesFromFile(ovkUniqueIdFilename);
                    byte[] signedOvk = GenerateSignedMessage(ovkId, certificate);

                    WriteOvkToFile(outputOvkFilename, signedOvk, ovkId);
                }
                else
                {
                    Console.WriteLine("Could not find a matching certificate.  Make sure the correct thumbprint is provided and the certificate is installed to the CurrentUser\\MY certificate store.");
                }
            }
            catch (Exception e)
            {
                // Covers a missing input file, an existing output file and signing failures; the
                // process still ends normally after printing.
                PrintException(e);
            }
            
        }

        // Grab the requested certificate from the MY store if it exists
        // if not, return NULL
        static X509Certificate2 GetSigningCertificate(string thumbprint)
        {
            using X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            // Zero matches and multiple matches both return null, so Main reports "not found"
            // either way; validOnly is false, so expired or untrusted certificates still match.
            if (found.Count != 1)
            {
                return null;
            }
            else
            {
                return found[0];
            }
        }

        // get the raw byte array from the file
        static byte[] GetOvkUniqueIdBytesFromFile(string file)
        {
            FileStream ovkUniqueNumberStream = new FileStream(file, FileMode.Open);
            BinaryReader ovkReader = new BinaryReader(ovkUniqueNumberStream);
            // A shorter file yields a shorter array without error, for example 10 bytes from a
            // 10-byte file or an empty array from an empty file, and bytes past the 32nd are
            // ignored.
            byte[] ovkId = ovkReader.ReadBytes(32);
            ovkReader.Close();
            return ovkId;
        }


        // create the file
        static void WriteOvkToFile(string file, Byte[] signedOvk, Byte[] ovkId)
        {
            // create output file
            FileStream fileStream = new FileStream(file, FileMode.CreateNew);
            // The stream was opened with CreateNew, so an existing output file raises an
            // IOException instead of being overwritten.
            BinaryWriter fileWriter = new BinaryWriter(fileStream);

            // write the signed OVK to the file
            fileWriter.Write(signedOvk);

            // write the ovkid to the file
            fileWriter.Write(ovkId);

            // commit write
            fileWriter.Flush();

            // free the file
            fileWriter.Close();
        }


        // Create the signed message
        // uniqueDeviceNumber is raw bytes
        // oemsigningCert is an X509Certificate2 that has access to the oemsigning key.
        static byte[] GenerateSignedMessage(byte[] uniqueDeviceNumber, X509Certificate2 oemsigningCert)
        {
            ContentInfo content = new ContentInfo(uniqueDeviceNumber);
            // Because the signature is detached, the encoded message does not carry the ID bytes,
            // which is why WriteOvkToFile appends them after it.
            SignedCms signedCms = new SignedCms(content, true); // detached

            CmsSigner signer = new CmsSigner(oemsigningCert);

            // Signing needs the certificate's private key; if it cannot be used, an exception
            // propagates to Main.
            signedCms.ComputeSignature(signer);

            return signedCms.Encode();
        }
        static void PrintUsage()
        {
            Console.WriteLine("usage: OVKSigningTool <OVKUniqueIdFilePath> <SigningCertThumbprint> <OutputFile>");
            Console.WriteLine("where:");
            Console.WriteLine("\tOVKIdFilePath = the file containing the OVKUniqueId (raw byte format)");
            Console.WriteLine("\tSigningCertThumbprint = the thumbprint of the signing cert (must be in CurrentUser\\MY store)");
            Console.WriteLine("\tOutputFile = where to write the output OVK (raw byte format), exactly what should be written to DPP");
        }

        static void PrintException(Exception e)
        {
            Console.WriteLine("An exception occurred");
            Console.WriteLine(e.ToString());
        }
    }
}
