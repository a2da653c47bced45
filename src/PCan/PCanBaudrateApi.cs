/*
 * Maps baud rates, given either as names such as "250K" or as bits per second such as 250000, to
 * PCAN baud rate codes through two parallel tables holding the same fourteen rates. An unknown
 * rate falls back to the 250K code, and the list methods expose the keys so a caller can offer the
 * supported choices.
 */
using System.Collections.Generic;
using System.Linq;

namespace CanLink.PCan
{
    public class PCanBaudrateApi : BaudrateApiInterface<TPCANBaudrate>, IBaudrateApiInterface
    {
        /// <summary>
        /// ToList copies the keys, so a caller that changes the returned list does not change the
        /// table.
        /// </summary>
        public List<string> GetBaudrateStringList()
        {
            return BaudrateParamsByString.Keys.ToList();
        }
        public List<int> GetBaudrateIntList()
        {
            return BaudrateParamsByInt.Keys.ToList();
        }
        public TPCANBaudrate GetBaudrateParamByString(string baudrateName = "250K")
        {
            // An unknown name such as "2M" gives PCAN_BAUD_250K; the match is case-sensitive, so
            // "250k" also falls back.
            return BaudrateParamsByString.ContainsKey(baudrateName) ? BaudrateParamsByString[baudrateName] : BaudrateParamsByString["250K"];
        }
        public TPCANBaudrate GetBaudrateParamByInt(int baudrate = 250000)
        {
            // Keys are exact bits per second: 115200 is absent and gives PCAN_BAUD_250K, which is
            // what PCanService gets when its config asks for an unlisted rate.
            return BaudrateParamsByInt.ContainsKey(baudrate) ? BaudrateParamsByInt[baudrate] : BaudrateParamsByInt[250000];
        }
        /// <summary>
        /// 波特率参数集合
        /// </summary>
        private readonly Dictionary<string, TPCANBaudrate> BaudrateParamsByString = new()
        {
            {"5K",TPCANBaudrate.PCAN_BAUD_5K}, {"10K",TPCANBaudrate.PCAN_BAUD_10K}, {"20K",TPCANBaudrate.PCAN_BAUD_20K},
            {"33K",TPCANBaudrate.PCAN_BAUD_33K}, {"47K",TPCANBaudrate.PCAN_BAUD_47K}, {"50K",TPCANBaudrate.PCAN_BAUD_50K},
            {"83K",TPCANBaudrate.PCAN_BAUD_83K}, {"95K",TPCANBaudrate.PCAN_BAUD_95K}, {"100K",TPCANBaudrate.PCAN_BAUD_100K},
            {"125K",TPCANBaudrate.PCAN_BAUD_125K}, {"250K",TPCANBaudrate.PCAN_BAUD_250K}, {"500K",TPCANBaudrate.PCAN_BAUD_500K},
            {"800K",TPCANBaudrate.PCAN_BAUD_800K}, {"1M",TPCANBaudrate.PCAN_BAUD_1M},
        };

        private readonly Dictionary<int, TPCANBaudrate> BaudrateParamsByInt = new()
        {
            {5000,TPCANBaudrate.PCAN_BAUD_5K}, {10000,TPCANBaudrate.PCAN_BAUD_10K}, {20000,TPCANBaudrate.PCAN_BAUD_20K},
            {33000,TPCANBaudrate.PCAN_BAUD_33K}, {47000,TPCANBaudrate.PCAN_BAUD_47K}, {50000,TPCANBaudrate.PCAN_BAUD_50K},
            {83000,TPCANBaudrate.PCAN_BAUD_83K}, {95000,TPCANBaudrate.PCAN_BAUD_95K}, {100000,TPCANBaudrate.PCAN_BAUD_100K},
            {125000,TPCANBaudrate.PCAN_BAUD_125K}, {250000,TPCANBaudrate.PCAN_BAUD_250K}, {500000,TPCANBaudrate.PCAN_BAUD_500K},
            {800000,TPCANBaudrate.PCAN_BAUD_800K}, {1000000,TPCANBaudrate.PCAN_BAUD_1M}
        };
    }
}
