/*
 * Maps a fixed set of bitrates to driver timing parameters, keyed primarily by name. The string
 * table holds one GCanBaudrateParam for each of 15 names. The integer table only turns a bit/s
 * value into one of those names, so a lookup by number reads both tables. Any name or number not
 * in the tables, including a name in a different letter case, returns the 250K entry instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CanLink.GuangCheng
{
    /// <summary>
    /// GCAN波特率API
    /// </summary>
    public class GCanBaudrateApi : BaudrateApiInterface<GCanBaudrateParam>, IBaudrateApiInterface
    {
        /// <summary>
        /// 获取波特率参数 (String)
        /// </summary>
        private readonly Dictionary<string, GCanBaudrateParam> BaudrateParamsByString = new Dictionary<string, GCanBaudrateParam>()
        {
                { "5K",new GCanBaudrateParam("5K",0xBF,0xFF)},
                { "10K",new GCanBaudrateParam("10K",0x31,0x1C)},
                { "20K",new GCanBaudrateParam("20K",0x18,0x1C)},
                { "40K",new GCanBaudrateParam("40K",0x87,0xFF)},
                { "50K",new GCanBaudrateParam("50K",0x09,0x1C)},
                { "80K",new GCanBaudrateParam("80K",0x83,0xFF)},
                { "100K",new GCanBaudrateParam("100K",0x04,0x1C)},
                { "125K",new GCanBaudrateParam("125K",0x03,0x1C)},
                { "200K",new GCanBaudrateParam("200K",0x81,0xFA)},
                { "250K",new GCanBaudrateParam("250K",0x01,0x1C)},
                { "400K",new GCanBaudrateParam("400K",0x80,0xFA)},
                { "500K",new GCanBaudrateParam("500K",0x00,0x1C)},
                { "666K",new GCanBaudrateParam("666K",0x80,0xB6)},
                { "800K",new GCanBaudrateParam("800K",0x00,0x16)},
                { "1000K",new GCanBaudrateParam("1000K",0x00,0x14)},
        };

        /// <summary>
        /// 获取波特率参数 (Int)
        /// </summary>
        private readonly Dictionary<int, string> BaudrateNamesByInt = new Dictionary<int, string>()
        {
                { 5000,"5K" },
                { 10000,"10K" },
                { 20000,"20K" },
                { 40000,"40K" },
                { 50000,"50K" },
                { 80000,"80K" },
                { 100000,"100K" },
                { 125000,"125K" },
                { 200000,"200K" },
                { 250000,"250K" },
                { 400000,"400K" },
                { 500000,"500K" },
                { 666000,"666K" },
                { 800000,"800K" },
                { 1000000,"1000K" },
        };

        /// <summary>
        /// 获取波特率参数
        /// </summary>
        /// <returns></returns>
        public List<string> GetBaudrateStringList()
        {
            // ToList builds a new list on each call, so callers can change the result without
            // touching the table.
            return BaudrateParamsByString.Keys.ToList();
        }

        /// <summary>
        /// 获取波特率参数
        /// </summary>
        /// <returns></returns>
        public List<int> GetBaudrateIntList()
        {
            // These are the same 15 rates as the names; for example 666000 pairs with "666K".
            return BaudrateNamesByInt.Keys.ToList();
        }

        /// <summary>
        /// 获取波特率参数
        /// </summary>
        /// <param name="baudrateName"></param>
        /// <returns></returns>
        public GCanBaudrateParam GetBaudrateParamByString(string baudrateName = "250K")
        {
            // The dictionary uses the default case-sensitive string comparer, so "250k" misses and
            // falls back. A null name makes ContainsKey throw ArgumentNullException instead of
            // falling back.
            if (BaudrateParamsByString.ContainsKey(baudrateName))
            {
                return BaudrateParamsByString[baudrateName];
            }
            else
            {
                // The fallback key is also the parameter default, so an unknown name returns a
                // result only while "250K" stays in the table.
                return BaudrateParamsByString["250K"];
            }
        }

        /// <summary>
        /// 获取波特率参数
        /// </summary>
        /// <param name="baudrate"></param>
        /// <returns></returns>
        public GCanBaudrateParam GetBaudrateParamByInt(int baudrate = 250000)
        {
            if (BaudrateNamesByInt.ContainsKey(baudrate))
            {
                // Two-step lookup, for example 200000 → "200K" → the entry with timing bytes 0x81
                // and 0xFA. Every int key must name an existing string key, or this indexer throws
                // KeyNotFoundException.
                return BaudrateParamsByString[BaudrateNamesByInt[baudrate]];
            }
            else
            {
                // A rate that is not in the table, such as 300000, returns the 250K entry rather
                // than a nearby rate.
                return BaudrateParamsByString["250K"];
            }
        }
    }
}
