/*
 * Moves suspect files into and out of a quarantine folder, where each file becomes one "<id>.bin"
 * record. Isolate hashes the source file and DES-encrypts it to a temp file. It then writes the
 * record as an eight-digit UTF-16 length prefix, UTF-16 JSON metadata and the encrypted bytes, and
 * deletes the original. Recover and LoadFileInfo read the prefix and JSON in that same order, and
 * Recover then decrypts the rest back to the stored path. EncryptDES and DecryptDES share the Keys
 * array and take the IV from the first eight characters of the string passed in.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using XSecShared.Utilities;

namespace PrisaTro
{
    public static class Quarantine
    {
        /// <summary>
        /// Removes a record by id without reading it; the result is whatever FileUtil.DeleteFile
        /// reports.
        /// </summary>
        public static bool Delete(string fileId, string qDir)
        {
            return FileUtil.DeleteFile($"{qDir}\\{fileId}.bin");
        }

        public static bool Isolate(string fileName, string threatName, string destDir)
        {
            if (!Directory.Exists(QuarantineDir)) Directory.CreateDirectory(QuarantineDir);

            // If the FileInfo constructor throws, fileInfo stays null and the record's FileSize
            // falls back to 0 below.
            FileInfo fileInfo = null;
            try
            {
                fileInfo = new FileInfo(fileName);
                // 1073741824 bytes is 1 GiB; larger files are refused before anything is hashed or
                // written.
                if (fileInfo.Length > 1073741824) return false;
            }
            catch (Exception)
            {
                // ignored
            }

            // A hyphen-free GUID gives a 32-character id that names both the temp file and the
            // record, so two quarantined files with the same original name get separate records.
            var fileId = Guid.NewGuid().ToString().Replace("-", string.Empty);
            var hash = new StringBuilder();
            // A hashing failure returns false before any file is created.
            if (!FileUtil.GetSHA1HashFromFile(fileName, ref hash)) return false;
            // QuarantineTime uses the invariant culture, so the stored text does not depend on the
            // machine's regional settings.
            var fqInfo = new QuarantineInfo()
            {
                FileName = fileName,
                FileSize = fileInfo?.Length ?? 0,
                ThreatName = threatName,
                FileSHA1 = hash.ToString(),
                FileId = fileId,
                QuarantineTime = DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture)
            };

            try
            {
                // The encrypted copy goes to %temp% first, and the record is written only if
                // encryption succeeded; otherwise the original is left untouched and false is
                // returned.
                if (EncryptDES(fileName, $"{Environment.GetEnvironmentVariable("temp")}\\{fileId}.bin", "XSec_AntiVirus!"))
                {
                    using (var writeStream = new FileStream($"{destDir}\\{fileId}.bin", FileMode.Create))
                    {
                        var jsonData = JsonConvert.SerializeObject(fqInfo);
                        // The prefix is the UTF-16 byte count of the JSON, padded to eight digits.
                        // For example, 300 JSON characters are 600 bytes, giving "00000600".
                        // Encoded in UTF-16, the prefix itself takes 16 bytes, which is what the
                        // readers expect.
                        var jsonBytesSize = Encoding.Unicode.GetBytes(jsonData).Length.ToString().PadLeft(8, '0');
                        var writeBytes = Encoding.Unicode.GetBytes(jsonBytesSize + jsonData);
                        writeStream.Write(writeBytes, 0, writeBytes.Length);
                        using (var readStream = new FileStream($"{Environment.GetEnvironmentVariable("temp")}\\{fileId}.bin", FileMode.Open))
                        {
                            int bytesRead;
                            // Copies in 10240-byte chunks; the final read returns 0, writes
                            // nothing and ends the loop.
                            do
                            {
                                var bytes = new byte[10240];
                                bytesRead = readStream.Read(bytes, 0, 10240);
                                writeStream.Write(bytes, 0, bytesRead);
                            } while (bytesRead != 0);
                        }

                        writeStream.Flush();
                    }

                    // The temp copy is removed once the record is closed. The result depends only
                    // on whether the original could be deleted, so false can come back even though
                    // the record already exists.
                    FileUtil.DeleteFile($"{Environment.GetEnvironmentVariable("temp")}\\{fileId}.bin");
                    return FileUtil.KillLockedProcessesAndDeleteFile(fileName);
                }
            }
            catch
            {
                // ignored
            }

            // Reached when encryption fails or any step above throws.
            return false;
        }

        public static bool Recover(string fileId, string qDir)
        {
            // A missing record returns false.
            if (File.Exists($"{qDir}\\{fileId}.bin"))
            {
                string dirPath = String.Empty;
                using (var readStream = new FileStream($"{qDir}\\{fileId}.bin", FileMode.Open))
                {
                    try
                    {
                        // Eight chars in UTF-16 are 16 bytes, matching the prefix Isolate writes;
                        // "00000600" then converts to 600.
                        var jsonSizeBytes = new byte[Encoding.Unicode.GetBytes(new char[8]).Length];
                        readStream.Read(jsonSizeBytes, 0, jsonSizeBytes.Length);
                        var jsonSize = Convert.ToInt32(Encoding.Unicode.GetString(jsonSizeBytes));
                        var jsonBytes = new byte[jsonSize];
                        readStream.Read(jsonBytes, 0, jsonSize);
                        var json = JsonConvert.DeserializeObject<QuarantineInfo>(Encoding.Unicode.GetString(jsonBytes));
                        // dirPath holds the full original file path, not a folder; its parent
                        // folder is recreated if it no longer exists.
                        dirPath = json.FileName;
                        if (!Directory.Exists(Path.GetDirectoryName(dirPath))) Directory.CreateDirectory(Path.GetDirectoryName(dirPath));
                    }
                    catch (Exception)
                    {
                        // A malformed header returns false before any output is written.
                        return false;
                    }

                    try
                    {
                        // readStream now sits just past the JSON, so only the encrypted payload is
                        // copied into the temp file.
                        using (var writeStream = new FileStream($"{Environment.GetEnvironmentVariable("temp")}\\{fileId}.bin", FileMode.Create))
                        {
                            int bytesRead;
                            do
                            {
                                var bytes = new byte[10240];
                                bytesRead = readStream.Read(bytes, 0, 10240);
                                writeStream.Write(bytes, 0, bytesRead);
                            } while (bytesRead != 0);

                            writeStream.Flush();
                        }

                        var fileList = new[] { $"{Environment.GetEnvironmentVariable("temp")}\\{fileId}.bin", dirPath };

                        // Both the temp file and the target path are added to TemporaryTrustList
                        // under the writer lock before decryption writes them. They are removed
                        // again afterwards on both success and failure.
                        using (new WriterGuard(App.TemporaryTrustListLock))
                        {
                            TemporaryTrustList.FilePath.AddRange(fileList);
                        }

                        // On success the temp file and the quarantine record are both deleted, so
                        // the item leaves the list.
                        if (DecryptDES($"{Environment.GetEnvironmentVariable("temp")}\\{fileId}.bin", dirPath, "XSec_AntiVirus!"))
                        {
                            FileUtil.DeleteFile($"{Environment.GetEnvironmentVariable("temp")}\\{fileId}.bin");
                            FileUtil.DeleteFile($"{qDir}\\{fileId}.bin");
                            using (new WriterGuard(App.TemporaryTrustListLock))
                            {
                                foreach (var file in fileList)
                                {
                                    TemporaryTrustList.FilePath.Remove(file);
                                }
                            }

                            return true;
                        }

                        using (new WriterGuard(App.TemporaryTrustListLock))
                        {
                            foreach (var file in fileList)
                            {
                                TemporaryTrustList.FilePath.Remove(file);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // ignored
                    }

                    // Reached after a failed decryption or an exception; the record stays in
                    // place.
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads only the length prefix and JSON header, not the payload; returns null when the
        /// record is missing or unreadable.
        /// </summary>
        public static QuarantineInfo LoadFileInfo(string fileId, string qDir)
        {
            if (!Directory.Exists(QuarantineDir)) Directory.CreateDirectory(QuarantineDir);

            if (File.Exists($"{qDir}\\{fileId}.bin"))
            {
                using (var readStream = new FileStream($"{qDir}\\{fileId}.bin", FileMode.Open))
                {
                    try
                    {
                        var jsonSizeBytes = new byte[Encoding.Unicode.GetBytes(new char[8]).Length];
                        readStream.Read(jsonSizeBytes, 0, jsonSizeBytes.Length);
                        var jsonSize = Convert.ToInt32(Encoding.Unicode.GetString(jsonSizeBytes));
                        var jsonBytes = new byte[jsonSize];
                        readStream.Read(jsonBytes, 0, jsonSize);
                        return JsonConvert.DeserializeObject<QuarantineInfo>(Encoding.Unicode.GetString(jsonBytes));
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The IV is the UTF-8 bytes of the first eight characters of encryptKey. A shorter string
        /// makes Substring throw, which the catch turns into false.
        /// </summary>
        private static bool EncryptDES(string inFile, string outFile, string encryptKey)
        {
            byte[] sKey = Keys;
            try
            {
                var mIv = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 8));
                using var streamR = new FileStream(inFile, FileMode.Open, FileAccess.Read);
                using var streamW = new FileStream(outFile, FileMode.OpenOrCreate, FileAccess.Write);
                // OpenOrCreate does not truncate, so an existing longer output file is cut to zero
                // first.
                streamW.SetLength(0);
                var bytesIn = new byte[100];
                long lTotalRead = 0;
                var lStreamSize = streamR.Length;
                var lRead = 0;
                var des = new DESCryptoServiceProvider(); //des加密服务提供者
                using var encStream =
                    new CryptoStream(streamW, des.CreateEncryptor(sKey, mIv), CryptoStreamMode.Write); //声明一个加密数据流

                // Reads 100 bytes at a time until the byte count reaches the input's length.
                while (lTotalRead < lStreamSize)
                {
                    lRead = streamR.Read(bytesIn, 0, 100);
                    encStream.Write(bytesIn, 0, lRead);
                    lTotalRead = lTotalRead + lRead;
                }

                // Closing the CryptoStream writes the final padded block. With the default PKCS7
                // padding the output is rounded up to the next multiple of 8, so 100 bytes become
                // 104 and 96 bytes also become 104.
                encStream.Close();
                streamR.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Mirrors EncryptDES with a decryptor and must be given the same key string so the IV
        /// matches.
        /// </summary>
        private static bool DecryptDES(string inFile, string outFile, string encryptKey)
        {
            byte[] sKey = Keys;
            try
            {
                var mIv = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 8));
                using var streamR = new FileStream(inFile, FileMode.Open, FileAccess.Read);
                using var streamW = new FileStream(outFile, FileMode.OpenOrCreate, FileAccess.Write);
                streamW.SetLength(0);
                var bytesIn = new byte[100];
                long lTotalRead = 0;
                var lStreamSize = streamR.Length;
                var lRead = 0;
                var des = new DESCryptoServiceProvider(); //des加密服务提供者
                using var encStream = new CryptoStream(streamW, des.CreateDecryptor(sKey, mIv), CryptoStreamMode.Write); //声明一个解密数据流

                while (lTotalRead < lStreamSize)
                {
                    lRead = streamR.Read(bytesIn, 0, 100);
                    encStream.Write(bytesIn, 0, lRead);
                    lTotalRead = lTotalRead + lRead;
                }

                // Closing finalizes decryption and strips the padding; a wrong key or damaged data
                // typically throws here, and the catch returns false.
                encStream.Close();
                streamR.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Default quarantine folder, used by the window and by the existence checks in Isolate and
        /// LoadFileInfo.
        /// </summary>
        public static readonly string QuarantineDir = App.ProgramPath + "Quarantine";

        /// <summary>
        /// DES key shared by both directions; records can only be decrypted with these same bytes.
        /// </summary>
        private static readonly byte[] Keys = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
    }
}
