/*
 * Converts a baud rate, given either as a label such as "125K" or as an integer in bits per
 * second, into the uint value the card uses. Both tables map to the plain bit rate. The two list
 * methods expose the accepted keys, for example to fill a selection, and the two lookup methods
 * take those same keys back. Any key not in a table falls back to the 250K entry instead of
 * failing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CanLink.Teltato
{
    /// <summary>
    /// TCAN波特率API
    /// </summary>
    public class TCanBaudrateApi : BaudrateApiInterface<uint>, IBaudrateApiInterface
    {
        /// <summary>
        /// 获取波特率参数 (String)
        /// </summary>
        private readonly Dictionary<string, uint> BaudrateParamsByString = new Dictionary<string, uint>()
        {
		        { "50K",50000},
		        { "80K",80000},
		        { "100K",100000},
		        { "125K",125000},
		        { "200K",200000},
		        { "250K",250000},
		        { "400K",400000},
		        { "500K",500000},
                { "666K",666000},
                { "800K",800000},
		        { "1000K",1000000},
        };


        /// <summary>
        /// 获取波特率参数 (Int)
        /// </summary>
        private readonly Dictionary<int, uint> BaudrateParamsByInt = new Dictionary<int, uint>()
        {
		        { 50000,50000 },
		        { 80000,80000 },
		        { 100000,100000 },
		        { 125000,125000 },
		        { 200000,200000 },
		        { 250000,250000 },
		        { 400000,400000 },
		        { 500000,500000 },
		        { 666000,666000 },
		        { 800000,800000 },
		        { 1000000,1000000 },
        };

        /// <summary>
        /// 获取波特率参数
        /// </summary>
        /// <returns></returns>
        public List<string> GetBaudrateStringList()
        {
            // Returns a new list on each call, so callers can change it without affecting the
            // table.
            return BaudrateParamsByString.Keys.ToList();
        }

        /// <summary>
        /// 获取波特率参数
        /// </summary>
        /// <returns></returns>
        public List<int> GetBaudrateIntList()
        {
            return BaudrateParamsByInt.Keys.ToList();
        }

        /// <summary>
        /// 获取波特率参数
        /// </summary>
        /// <param name="baudrateName"></param>
        /// <returns></returns>
        public uint GetBaudrateParamByString(string baudrateName = "250K")
        {
            // The match is exact and case-sensitive, so "250k" or "250 K" misses and gets the
            // default.
            if (BaudrateParamsByString.ContainsKey(baudrateName))
            {
                return BaudrateParamsByString[baudrateName];
            }
            else
            {
                // For example, "300K" is not listed, so 250000 is returned.
                return BaudrateParamsByString["250K"];
            }
        }

        /// <summary>
        /// 获取波特率参数
        /// </summary>
        /// <param name="baudrate"></param>
        /// <returns></returns>
        public uint GetBaudrateParamByInt(int baudrate = 250000)
        {
            if (BaudrateParamsByInt.ContainsKey(baudrate))
            {
                return BaudrateParamsByInt[baudrate];
            }
            else
            {
                // A rate between entries, such as 300000, is not rounded to a neighbouring rate.
                // It returns 250000.
                return BaudrateParamsByInt[250000];
            }
        }

        
    }
}
