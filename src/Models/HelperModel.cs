/*
 * Checks whether an uploaded file starts with one of three accepted four-byte signatures. It reads
 * up to 16 bytes from a stream it opens and disposes.
 */
using System;
using Microsoft.AspNetCore.Http;
using iDeal.Api.Data.Entity;
using System.Runtime.CompilerServices;
using System.IO;

namespace iDeal.Api.Models
{
    public class HelperModel
    {
        public static bool IsSecureExcelByMagicNumber(IFormFile uploadFile)
        {
            using (Stream fs = uploadFile.OpenReadStream())
            using (BinaryReader br = new BinaryReader(fs))
            {
                Byte[] bytes = br.ReadBytes(16);
                if (bytes.Length < 4)
                {
                    return false;
                }
                string bin = BitConverter.ToString(bytes);
                // BitConverter.ToString writes each byte as two hex digits joined by hyphens, so
                // the first 11 characters hold exactly four bytes (4 × 2 digits plus 3 hyphens).
                string analyzeStr = bin.Substring(0, 11).ToUpper();
                if (analyzeStr != "50-4B-03-04" && analyzeStr != "D0-CF-11-E0" && analyzeStr != "50-4B-07-08")
                {
                    return false;
                }
            }
            return true;
        }
    }
}
