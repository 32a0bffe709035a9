/*
 * Computes the CRC-32 of a whole file, read fully into memory, after ValidFileExists has rejected
 * blank or missing names.
 */
using Force.Crc32;
using System.IO;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Helpers
{
    public class Crc32
    {
        public static uint CalculateCrc32(string fullFileName)
        {
            Utilities.ValidFileExists(fullFileName);
            var data = File.ReadAllBytes(fullFileName);
            var crc32 = Crc32Algorithm.Compute(data);

            return crc32;
        }
    }
}
