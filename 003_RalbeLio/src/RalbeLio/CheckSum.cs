using System.Collections.Generic;

namespace RalbeLio
{
    public static class CheckSum
    {
        /// <summary>
        /// The sum of every byte of every file, kept to 32 bits.
        /// </summary>
        public static uint ComputeCheckSumOfFiles(List<BurnFileItem> files)
        {
            uint sum = 0;
            foreach (BurnFileItem file in files)
            {
                foreach (byte b in file.DataArr)
                {
                    sum += b;
                }
            }
            return sum;
        }
    }
}
