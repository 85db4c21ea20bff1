using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using GARDELIX.CryptoProviders.Common;

namespace GARDELIX.Data
{
    /// <summary>
    /// Файл, подписываемый вместе с документом.
    /// </summary>
    [ComVisible(false)]
    public class FileToSign
    {
        public string FileName { get; set; }
        public byte[] FileData { get; set; }
        public byte[] Signature { get; set; }

        /// <summary>
        /// Upper-case hex SHA-1 of the file bytes, returned as FILE_ID.
        /// </summary>
        public string SHA1 { get { return Utils.Fingerprint(FileData); } }
    }

    /// <summary>
    /// Документ на подпись: содержимое (base64) и файлы; BatchId задан для документов пачки.
    /// </summary>
    [ComVisible(false)]
    public class DataToSign
    {
        public DataToSign(string base64Content, string batchId, int documentsCount = 1)
        {
            Data = Utils.Base64Decode(base64Content);
            BatchId = batchId;
            DocumentsCount = documentsCount;
        }

        public string BatchId { get; }
        public int DocumentsCount { get; }
        public DateTime Deadline { get; set; }
        public byte[] Data { get; }
        public byte[] Signature { get; set; }
        public string KeyId { get; set; }
        public List<FileToSign> FilesToSign { get; } = new List<FileToSign>();

        public bool HasContent { get { return Data != null; } }
        public bool HasFiles { get { return FilesToSign.Count > 0; } }

        /// <summary>
        /// Текст документа для просмотра пользователем.
        /// </summary>
        public string Text { get { return HasContent ? Encoding.UTF8.GetString(Data) : ""; } }

        public void AppendFile(string fileName, MemoryStream data)
        {
            FilesToSign.Add(new FileToSign { FileName = fileName, FileData = data.ToArray() });
        }
    }
}
