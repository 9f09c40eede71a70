/*
 * Encrypts and decrypts with password-derived Rijndael keys. PELDELINEncryptionBulk derives its
 * key and IV once per instance and uses them for base64 string round trips. PELDELINEncryption
 * offers static overloads over byte arrays, base64 strings and files, and these derive the key and
 * IV again on each call. Every password path gives PasswordDeriveBytes the same salt and takes 32
 * key bytes, then 16 IV bytes, so ciphertext from one class decrypts with the matching overload of
 * the other under the same password. Strings travel as UTF-16 bytes.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace WPMobileProxy
{
  public class PELDELINEncryptionBulk  // different configuration... uses a passphrase
  {
    /// <summary>
    /// Key and IV are fixed at construction, so one instance encrypts and decrypts with the same
    /// values; each call builds its own transform from them.
    /// </summary>
    private Rijndael FRijndael;
    public PELDELINEncryptionBulk(string APassword)
    {
      // These are the same salt values as in PELDELINEncryption, so both classes derive an
      // identical key and IV for a given password.
      PasswordDeriveBytes xPasswordDeriveBytes = new PasswordDeriveBytes(APassword, new byte[] { 83, 97, 108, 116, 80, 108, 97, 99, 101, 104, 111, 108, 100 });
      FRijndael = Rijndael.Create();
      // Order matters: GetBytes continues the derived stream, so the key takes the first 32 bytes
      // and the IV the next 16; swapping the calls changes both.
      FRijndael.Key = xPasswordDeriveBytes.GetBytes(32);
      FRijndael.IV = xPasswordDeriveBytes.GetBytes(16);
    }

    public String Decrypt(String cipherText)
    {
      // Close flushes the final block and strips padding; a wrong password or corrupted text
      // normally fails there with CryptographicException, and non-base64 input fails earlier with
      // FormatException.
      byte[] xcipherBytes = Convert.FromBase64String(cipherText);
      MemoryStream xms = new MemoryStream();
      CryptoStream xcs = new CryptoStream(xms, FRijndael.CreateDecryptor(),CryptoStreamMode.Write);
      xcs.Write(xcipherBytes,0,xcipherBytes.Length);
      xcs.Close();
      byte[] xclearBytes = xms.ToArray();
      return Encoding.Unicode.GetString(xclearBytes);
    }

    public String Encrypt(String clearText)
    {
      // Text becomes UTF-16 bytes padded to 16-byte blocks; for example, 5 characters give 10
      // bytes, one block and 24 base64 characters, and an empty string still yields one full
      // padding block.
      byte[] xclearBytes = System.Text.Encoding.Unicode.GetBytes(clearText);
      MemoryStream xms = new MemoryStream();
      CryptoStream xcs = new CryptoStream(xms, FRijndael.CreateEncryptor(), CryptoStreamMode.Write);
      xcs.Write(xclearBytes, 0, xclearBytes.Length);
      xcs.Close();
      return Convert.ToBase64String(xms.ToArray());
    }

  }
  public class PELDELINEncryption
  {
    /// <summary>
    /// This is the raw primitive the other overloads use; Rijndael defaults to CBC with PKCS7
    /// padding, so Key must be 16, 24 or 32 bytes and IV must be 16.
    /// </summary>
    public static byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV)
    {
      MemoryStream ms = new MemoryStream();
      Rijndael alg = Rijndael.Create();
      alg.Key = Key;
      alg.IV = IV;
      CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);
      cs.Write(clearData, 0, clearData.Length);
      cs.Close();
      return ms.ToArray();
    }

    public static string Encrypt(string clearText)
    {
      // The password comes from the EncryptionPassword config key; Decrypt(string) reads the same
      // key, so both ends must share that setting.
      return Encrypt(clearText, Central.OTGFuncs.ConfigReadKey("EncryptionPassword"));
    }

    public static string Encrypt(string clearText, string Password)
    {
      byte[] clearBytes = System.Text.Encoding.Unicode.GetBytes(clearText);
      PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
          new byte[] { 0x53, 0x61, 0x6c, 0x74, 0x50, 0x6c, 0x61, 0x63, 0x65, 0x68, 0x6f, 0x6c, 0x64 });
      return Convert.ToBase64String(Encrypt(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16)));
    }

    public static byte[] Encrypt(byte[] clearData, string Password)
    {
      PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
          new byte[] { 0x53, 0x61, 0x6c, 0x74, 0x50, 0x6c, 0x61, 0x63, 0x65, 0x68, 0x6f, 0x6c, 0x64 });
      return Encrypt(clearData, pdb.GetBytes(32), pdb.GetBytes(16));
    }

    /// <summary>
    /// Streams the file in 4096-byte chunks; FileMode.Create replaces any existing output file.
    /// </summary>
    public static void Encrypt(string fileIn, string fileOut, string Password)
    {
      using (FileStream fsIn = new FileStream(fileIn, FileMode.Open, FileAccess.Read))
      {
        using (FileStream fsOut = new FileStream(fileOut, FileMode.Create, FileAccess.Write))
        {
          PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
              new byte[] { 0x53, 0x61, 0x6c, 0x74, 0x50, 0x6c, 0x61, 0x63, 0x65, 0x68, 0x6f, 0x6c, 0x64 });
          Rijndael alg = Rijndael.Create();
          alg.Key = pdb.GetBytes(32);
          alg.IV = pdb.GetBytes(16);

          using (CryptoStream cs = new CryptoStream(fsOut, alg.CreateEncryptor(), CryptoStreamMode.Write))
          {
            int bufferLen = 4096;
            byte[] buffer = new byte[bufferLen];
            int bytesRead;

            // The loop ends after a final zero-length read, and closing the crypto stream then
            // writes the padded last block.
            do
            {
              // read a chunk from the input file
              bytesRead = fsIn.Read(buffer, 0, bufferLen);

              // encrypt it
              cs.Write(buffer, 0, bytesRead);

            } while (bytesRead != 0);

            cs.Close();
            fsIn.Close();
          }
        }
      }
    }

    /// <summary>
    /// This mirrors the byte-array Encrypt: Close removes the PKCS7 padding, so the result is 1 to
    /// 16 bytes shorter than cipherData.
    /// </summary>
    public static byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV)
    {
      MemoryStream ms = new MemoryStream();
      Rijndael alg = Rijndael.Create();
      alg.Key = Key;
      alg.IV = IV;
      CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);
      cs.Write(cipherData, 0, cipherData.Length);
      cs.Close();
      return ms.ToArray();
    }

    public static string Decrypt(string cipherText)
    {
      return Decrypt(cipherText, Central.OTGFuncs.ConfigReadKey("EncryptionPassword"));
    }

    public static string Decrypt(string cipherText, string Password)
    {

      byte[] cipherBytes = Convert.FromBase64String(cipherText);
      PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
           new byte[] { 0x53, 0x61, 0x6c, 0x74, 0x50, 0x6c, 0x61, 0x63, 0x65, 0x68, 0x6f, 0x6c, 0x64 });
      byte[] clearBytes = Decrypt(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16));
      return System.Text.Encoding.Unicode.GetString(clearBytes);
    }

    public static byte[] Decrypt(byte[] cipherData, string Password)
    {
      PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
          new byte[] { 0x53, 0x61, 0x6c, 0x74, 0x50, 0x6c, 0x61, 0x63, 0x65, 0x68, 0x6f, 0x6c, 0x64 });
      return Decrypt(cipherData, pdb.GetBytes(32), pdb.GetBytes(16));

    }

    /// <summary>
    /// FileMode.Create truncates fileOut before any decryption, so a failed decrypt still replaces
    /// an existing file.
    /// </summary>
    public static void Decrypt(string fileIn, string fileOut, string Password)
    {

      using (FileStream fsIn = new FileStream(fileIn, FileMode.Open, FileAccess.Read))
      {
        using (FileStream fsOut = new FileStream(fileOut, FileMode.Create, FileAccess.Write))
        {
          // derive values from the password we passed in
          PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
              new byte[] { 0x53, 0x61, 0x6c, 0x74, 0x50, 0x6c, 0x61, 0x63, 0x65, 0x68, 0x6f, 0x6c, 0x64 });

          // create the encryption object
          Rijndael alg = Rijndael.Create();
          alg.Key = pdb.GetBytes(32);
          alg.IV = pdb.GetBytes(16);

          using (CryptoStream cs = new CryptoStream(fsOut, alg.CreateDecryptor(), CryptoStreamMode.Write))
          {
            int bufferLen = 4096;
            byte[] buffer = new byte[bufferLen];
            int bytesRead;
            do
            {
              // read a chunk from the input file
              bytesRead = fsIn.Read(buffer, 0, bufferLen);

              // decrypt it
              cs.Write(buffer, 0, bytesRead);

            } while (bytesRead != 0);

            cs.Close();
            fsIn.Close();
          }
        }
      }
    }
  }
}
