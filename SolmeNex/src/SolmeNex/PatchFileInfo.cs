/*
 * Describes one file of an update and downloads, decompresses and installs it. Patch checks the
 * file with a HEAD request, downloads the gzip payload with up to three attempts, then applies a
 * VCDIFF delta to the installed copy or writes the bytes directly into the "update" subfolder, and
 * finally compares a SHA-1 hex digest with ResultCheckSum. The three path properties build paths
 * from InstallationPath, LocalPath and Name and reject any that resolve outside InstallationPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using VCDiffDotNet.LowLevel;

namespace SolmeNex
{
    public class PatchFileInfo
    {
        /// <summary>
        /// Compressed bytes from the latest download attempt, overwritten on every pass.
        /// </summary>
        private byte[] m_downloadedData;

        /// <summary>
        /// Expected decompressed length; null or non-positive disables the length check in Patch.
        /// </summary>
        public long? Size { get; set; }

        public string Location { get; set; }

        public string LocalPath { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Uppercase hex SHA-1 as CalculateChecksum produces it; null skips verification.
        /// </summary>
        public string ResultCheckSum { get; set; }

        public string Version { get; set; }

        public string InstallationPath { get; set; }

        /// <summary>
        /// Every ".patch" and ".gz" is removed from Name, e.g. "app.dll.patch.gz" with LocalPath
        /// "bin" gives InstallationPath\bin\app.dll.
        /// </summary>
        public string FullUpdatePath
        {
            get
            {
                if (LocalPath != "")
                {
                    return EnsureInsideInstallation(Path.Combine(InstallationPath, LocalPath, Name.Replace(".patch", "").Replace(".gz", "")));
                }
                return EnsureInsideInstallation(Path.Combine(InstallationPath, Name.Replace(".patch", "").Replace(".gz", "")));
            }
        }

        /// <summary>
        /// Same name under the "update" subfolder, where Patch writes its output, leaving the
        /// installed file untouched.
        /// </summary>
        public string FullLocalUpdatePath
        {
            get
            {
                if (LocalPath != "")
                {
                    return EnsureInsideInstallation(Path.Combine(InstallationPath, "update", LocalPath, Name.Replace(".patch", "").Replace(".gz", "")));
                }
                return EnsureInsideInstallation(Path.Combine(InstallationPath, "update", Name.Replace(".patch", "").Replace(".gz", "")));
            }
        }

        public string LocalUpdatePath
        {
            get
            {
                if (LocalPath != "")
                {
                    return EnsureInsideInstallation(Path.Combine(InstallationPath, "update", LocalPath));
                }
                return EnsureInsideInstallation(Path.Combine(InstallationPath, "update"));
            }
        }

        /// <summary>
        /// The resolved target must start with the base plus a trailing separator, so C:\AppX
        /// cannot pass for base C:\App; case is ignored, and the unresolved path is returned.
        /// </summary>
        private string EnsureInsideInstallation(string path)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(InstallationPath) ? "." : InstallationPath);
            string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Path is outside the installation folder: " + path);
            }
            return path;
        }

        public PatchFileInfo()
        {
            Name = null;
            LocalPath = null;
            Location = null;
            Size = null;
            ResultCheckSum = null;
            Version = null;
        }

        public void Patch()
        {
            byte[] data = null;
            bool downloaded = false;
            int attempts = 0;

            // Both a length mismatch and any exception lead to another pass until attempts reaches
            // three.
            while (!downloaded)
            {
                try
                {
                    // Runs before attempts is incremented, so a missing file returns without
                    // counting an attempt.
                    if (!FileExistsOnServer)
                    {
                        MessageBox.Show("File doesn't exist : " + Location);
                        return;
                    }

                    attempts++;

                    using (LongTimeoutWebClient client = new LongTimeoutWebClient())
                    {
                        m_downloadedData = client.DownloadData(new Uri(Location));
                    }

                    // Decompresses byte by byte, holding the whole file in memory.
                    GZipStream gzip = new GZipStream(new MemoryStream(m_downloadedData), CompressionMode.Decompress);
                    MemoryStream output = new MemoryStream();
                    int value;
                    while ((value = gzip.ReadByte()) != -1)
                    {
                        output.WriteByte((byte)value);
                    }
                    data = output.ToArray();
                    gzip.Close();
                    output.Close();

                    Name = Name.Replace(".gz", "");

                    // Example: Size 1000 and 998 decompressed bytes retries; Size null or 0
                    // accepts any length.
                    if (data.Length != Size && Size > 0)
                    {
                        if (attempts >= 3)
                        {
                            throw new Exception("Download failed.");
                        }
                    }
                    else
                    {
                        downloaded = true;
                    }
                }
                catch (Exception ex)
                {
                    // A length-mismatch exception thrown above also lands here, is displayed, and
                    // is replaced by a fresh one.
                    MessageBox.Show(ex.ToString());
                    downloaded = false;
                    if (attempts >= 3)
                    {
                        throw new Exception("Download failed.");
                    }
                }
            }

            if (!Directory.Exists(LocalUpdatePath))
            {
                Directory.CreateDirectory(LocalUpdatePath);
            }
            // A value above zero means ".patch" appears after the first character; a name starting
            // with it is written as a full file.
            if (Name.IndexOf(".patch") > 0)
            {
                ApplyPatch(data);
            }
            else
            {
                File.WriteAllBytes(FullLocalUpdatePath, data);
            }

            if (ResultCheckSum != null && CalculateChecksum(FullLocalUpdatePath) != ResultCheckSum)
            {
                throw new Exception("Checksum verification failed.");
            }
        }

        /// <summary>
        /// Non-success statuses make GetResponse throw, and any exception, including a null
        /// Location or a non-HTTP URI, yields false.
        /// </summary>
        public bool FileExistsOnServer
        {
            get
            {
                try
                {
                    HttpWebRequest request = WebRequest.Create(Location) as HttpWebRequest;
                    request.Method = "HEAD";
                    using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                    {
                        HttpStatusCode status = response.StatusCode;
                        return (int)status >= 200 && (int)status < 300;
                    }
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The whole patch is decoded as one chunk against the installed file; a false return from
        /// either decode step throws.
        /// </summary>
        private void ApplyPatch(byte[] patchFile)
        {
            byte[] original = File.ReadAllBytes(FullUpdatePath);
            List<byte> result = new List<byte>();

            using (VCDiffDotNet.LowLevel.Decoder decoder = new VCDiffDotNet.LowLevel.Decoder())
            {
                int maxSize = int.MaxValue;
                decoder.InitDecoder(original, true, maxSize, maxSize);
                decoder.StartDecoding();
                byte[] chunk;
                if (!decoder.DecodeChunk(patchFile, out chunk) || !decoder.FinishDecoding())
                {
                    throw new Exception("Patch failed.");
                }
                result.AddRange(chunk);
            }

            File.WriteAllBytes(FullLocalUpdatePath, result.ToArray());
        }

        public string CalculateChecksum(string path)
        {
            StringBuilder builder;
            using (SHA1Managed sha1 = new SHA1Managed())
            {
                byte[] hash = sha1.ComputeHash(File.ReadAllBytes(path));
                builder = new StringBuilder(2 * hash.Length);
                foreach (byte b in hash)
                {
                    // Two uppercase hex characters per byte, e.g. 0x0A becomes "0A", giving 40
                    // characters.
                    builder.AppendFormat("{0:X2}", b);
                }
            }
            return builder.ToString();
        }
    }
}
