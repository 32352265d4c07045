/*
 * Uploads a local file as an Azure block blob addressed by a URI and returns the blob's URI. Files
 * over 100 MB stream from disk in 8 MB blocks, and each block put and the final commit retry after
 * an HTTP 403 by asking renewSasUri for a fresh URI. Other files are read whole into memory, cut
 * into 4 MB blocks by GetFileBlocks and committed without renewal; in both paths staged blocks
 * become content only when PutBlockListAsync commits their ids.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace IntuneWinPublish.AzureStorage
{
    internal class AzureStorageClient
    {
        /// <summary>
        /// Attempts 0 to 4 may renew and attempt 5 rethrows, so each block or commit gets at most
        /// five renewals; the count restarts for every call.
        /// </summary>
        const int MaxSasRenewals = 5;

        /// <summary>
        /// renewSasUri only matters on the large path; without it a 403 there fails at once. A
        /// missing file throws from FileInfo.Length before any upload.
        /// </summary>
        public static async Task<Uri> UploadFileToAzureStorageAsync(string azureStorageUri, string filePath,
            Func<Task<string>> renewSasUri = null)
        {
            var fileInfo = new FileInfo(filePath);

            // If file size is larger than 2 GB or larger than 100 MB, then need to upload using blocks.
            if (fileInfo.Length > int.MaxValue || fileInfo.Length > 104857600)
            {
                // The boundary is 104857600 bytes (100 MB), so a file of exactly that size takes
                // the in-memory path below.
                return await UploadLargeFileAsync(azureStorageUri, filePath, renewSasUri);
            }

            var blob = new CloudBlockBlob(new Uri(azureStorageUri));
            var bytes = File.ReadAllBytes(filePath);
            return await UploadSmallFileAsync(blob, bytes);
        }

        private static async Task<Uri> UploadLargeFileAsync(string azureStorageUri, string filePath,
            Func<Task<string>> renewSasUri)
        {
            int blockNumber = 0;
            int maxBlockSize = 8 * 1024 * 1024;
            var blockList = new List<string>();
            var blob = new CloudBlockBlob(new Uri(azureStorageUri));

            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    int bytesRead;
                    do
                    {
                        // Ids are the 1-based block number padded to seven digits, e.g. 0000001,
                        // then Base64 encoded; Azure requires all block ids of a blob to have the
                        // same length, which the fixed padding keeps.
                        var id = string.Format("{0:0000000}", ++blockNumber);
                        var base64BlockId = Convert.ToBase64String(Encoding.UTF8.GetBytes(id));
                        var buffer = new byte[maxBlockSize];

                        // A read shorter than 8 MB ends the loop after that block is sent: a 20 MB
                        // file gives 8, 8 and 4 MB blocks, while exactly 16 MB reads 0 bytes on
                        // the third pass and breaks without an empty block.
                        bytesRead = await fs.ReadAsync(buffer, 0, maxBlockSize);
                        if (bytesRead == 0) break;

                        // The returned blob may carry a renewed URI, so later blocks and the
                        // commit go to it.
                        blob = await PutBlockWithRenewalAsync(blob, base64BlockId, buffer, bytesRead, renewSasUri);
                        blockList.Add(base64BlockId);
                    } while (bytesRead == maxBlockSize);

                    await PutBlockListWithRenewalAsync(blob, blockList, renewSasUri);
                }
                return blob.Uri;
            }
            catch (StorageException ex)
            {
                throw new Exception("UploadLargeFileAsync method. " + ex.Message, ex);
            }
        }

        private static async Task<CloudBlockBlob> PutBlockWithRenewalAsync(CloudBlockBlob blob, string base64BlockId, byte[] buffer, int count,
            Func<Task<string>> renewSasUri)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // Wraps only the first count bytes, so a short final block sends just the
                    // bytes read, not the whole 8 MB buffer.
                    using (var ms = new MemoryStream(buffer, 0, count))
                    {
                        await blob.PutBlockAsync(base64BlockId, ms, null);
                    }
                    return blob;
                }
                catch (StorageException ex)
                {
                    // Renewal needs a delegate, an attempt below the limit and a 403 from either
                    // the response status or the message text; the loop then resends the same id
                    // and bytes.
                    if (renewSasUri != null && attempt < MaxSasRenewals &&
                        ((ex.RequestInformation != null && ex.RequestInformation.HttpStatusCode == 403) ||
                         ex.Message.Contains("403")))
                    {
                        var newUri = await renewSasUri();
                        blob = new CloudBlockBlob(new Uri(newUri));
                    }
                    else
                    {
                        // Any other failure, or a 403 past the limit, is rethrown as a plain
                        // Exception with the StorageException as inner exception.
                        throw new Exception(ex.Message, ex);
                    }
                }
            }
        }

        private static async Task PutBlockListWithRenewalAsync(CloudBlockBlob blob, List<string> blockList,
            Func<Task<string>> renewSasUri)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    await blob.PutBlockListAsync(blockList);
                    return;
                }
                catch (StorageException ex)
                {
                    if (renewSasUri != null && attempt < MaxSasRenewals &&
                        ((ex.RequestInformation != null && ex.RequestInformation.HttpStatusCode == 403) ||
                         ex.Message.Contains("403")))
                    {
                        var newUri = await renewSasUri();
                        // This renewed blob stays local to the method, so the URI returned by
                        // UploadLargeFileAsync reflects only renewals made during block puts.
                        blob = new CloudBlockBlob(new Uri(newUri));
                    }
                    else
                    {
                        throw new Exception(ex.Message, ex);
                    }
                }
            }
        }

        private static async Task<Uri> UploadSmallFileAsync(CloudBlockBlob cloudBlockBlob, byte[] bytes)
        {
            var blocks = new List<string>();

            // Upload the file as multiple Max 4MB blocks
            foreach (var block in GetFileBlocks(bytes))
            {
                await cloudBlockBlob.PutBlockAsync(block.Id, new MemoryStream(block.Content, true), null);
                blocks.Add(block.Id);
            }
            await cloudBlockBlob.PutBlockListAsync(blocks);

            return cloudBlockBlob.Uri;
        }

        private static IEnumerable<FileBlock> GetFileBlocks(byte[] fileContent)
        {
            // An empty file yields no blocks, so only an empty block list is committed.
            if (fileContent.Length == 0) return new HashSet<FileBlock>();

            // 4 MB
            int maxTransferLength = 4194304;

            var blockSet = new HashSet<FileBlock>();
            // Start at a block id of 0.
            int blockId = 0;

            // Start at a file byte offset of 0
            int baseOffset = 0;

            // Keep reading data from the file until there is none left.           
            int blockSize = maxTransferLength;

            // Stops once a shorter final block is cut or the offset reaches the end: 10485760
            // bytes yields 4194304, 4194304 and 2097152, and exactly 8 MB gives two full blocks.
            while (blockSize == maxTransferLength && baseOffset < fileContent.Length)
            {
                if (baseOffset + blockSize > fileContent.Length)
                {
                    blockSize = fileContent.Length - baseOffset;
                }

                var clonedPart = new byte[blockSize];
                Array.Copy(fileContent, baseOffset, clonedPart, 0, blockSize);

                // BitConverter.GetBytes gives four bytes for any int, so every Base64 id is eight
                // characters and id lengths stay equal.
                blockSet.Add(new FileBlock { Content = clonedPart, Id = Convert.ToBase64String(BitConverter.GetBytes(blockId)) });

                // Update the starting byte offset for the file based on the amount of data just added.
                baseOffset += blockSize;

                // Set the next block id to write to
                blockId += 1;
            }

            return blockSet;
        }

        private class FileBlock
        {
            internal string Id { get; set; }

            internal byte[] Content { get; set; }
        }
    }
}
