namespace App.Resources
{
    // The hidden string table's cache, blank pool and decode method, and the accessors that callers
    // use beside those of StringTable.cs. No data for these entries exists here, so they take
    // offset 0 and length 0.
    internal partial class StringTable
    {
        // Blank placeholder pool, as long as the last entry's end in StringTable.cs.
        private static readonly byte[] Pool = new byte[60966];

        /// <summary>
        /// One slot per table entry, so valid indices run from 0 to 2689. A null slot means the
        /// entry has not been decoded yet. This array's length must grow with any accessor that
        /// uses a higher index, or that accessor throws IndexOutOfRangeException before it ever
        /// reaches DecodeString.
        /// </summary>
        private static readonly string[] CachedStrings = new string[2690];

        /// <summary>
        /// Decodes length bytes of Pool from offset as UTF-8 and stores the result in the cache at
        /// index. Each accessor must pass its own index here; a wrong index fills another entry's
        /// slot, and that entry then returns this text. There is no lock. Two threads that miss at
        /// the same moment both decode, and the later write replaces the earlier one with an equal
        /// string.
        /// </summary>
        private static string DecodeString(int index, int offset, int length)
        {
            // GetString throws ArgumentOutOfRangeException when offset plus length runs past
            // Pool.Length. With offset 0 and length 0, as every entry in this file passes, the
            // read is always in range. A zero-length read still returns a non-null string.
            string value = System.Text.Encoding.UTF8.GetString(Pool, offset, length);
            // Storing a non-null value is what lets the next call skip decoding. Because the
            // result is never null, even these zero-length entries are decoded only once per slot,
            // barring the race above.
            CachedStrings[index] = value;
            return value;
        }

        /// <summary>
        /// Every accessor below follows the same pattern. It reads its slot first and decodes only
        /// on a miss. The index in the cache lookup and the index passed to DecodeString must
        /// match, or the cache check and the stored value refer to different slots. The offset and
        /// length given here are the only link to Pool, so an entry with real data must update both
        /// numbers together.
        /// </summary>
        public static string StringAt1531()
        {
            return CachedStrings[1531] ?? DecodeString(1531, 0, 0);
        }

        public static string StringAt1532()
        {
            return CachedStrings[1532] ?? DecodeString(1532, 0, 0);
        }

        public static string StringAt1533()
        {
            return CachedStrings[1533] ?? DecodeString(1533, 0, 0);
        }

        public static string StringAt1534()
        {
            return CachedStrings[1534] ?? DecodeString(1534, 0, 0);
        }

        public static string GetString2228()
        {
            return CachedStrings[2228] ?? DecodeString(2228, 0, 0);
        }

        public static string GetString2231()
        {
            return CachedStrings[2231] ?? DecodeString(2231, 0, 0);
        }

        public static string GetString2234()
        {
            return CachedStrings[2234] ?? DecodeString(2234, 0, 0);
        }

        public static string GetString2414()
        {
            return CachedStrings[2414] ?? DecodeString(2414, 0, 0);
        }

        public static string GetString2415()
        {
            return CachedStrings[2415] ?? DecodeString(2415, 0, 0);
        }

        public static string CachedString2600()
        {
            return CachedStrings[2600] ?? DecodeString(2600, 0, 0);
        }

        public static string CachedString2606()
        {
            return CachedStrings[2606] ?? DecodeString(2606, 0, 0);
        }

        public static string CachedString2634()
        {
            return CachedStrings[2634] ?? DecodeString(2634, 0, 0);
        }

        public static string CachedString2635()
        {
            return CachedStrings[2635] ?? DecodeString(2635, 0, 0);
        }

        public static string CachedString2636()
        {
            return CachedStrings[2636] ?? DecodeString(2636, 0, 0);
        }

        public static string CachedString2637()
        {
            return CachedStrings[2637] ?? DecodeString(2637, 0, 0);
        }

        public static string CachedString2638()
        {
            return CachedStrings[2638] ?? DecodeString(2638, 0, 0);
        }

        public static string CachedString2639()
        {
            return CachedStrings[2639] ?? DecodeString(2639, 0, 0);
        }

        public static string CachedString2640()
        {
            return CachedStrings[2640] ?? DecodeString(2640, 0, 0);
        }

        public static string CachedString2641()
        {
            return CachedStrings[2641] ?? DecodeString(2641, 0, 0);
        }

        public static string CachedString2642()
        {
            return CachedStrings[2642] ?? DecodeString(2642, 0, 0);
        }

        public static string CachedString2643()
        {
            return CachedStrings[2643] ?? DecodeString(2643, 0, 0);
        }

        public static string CachedString2644()
        {
            return CachedStrings[2644] ?? DecodeString(2644, 0, 0);
        }

        public static string CachedString2645()
        {
            return CachedStrings[2645] ?? DecodeString(2645, 0, 0);
        }

        public static string CachedString2646()
        {
            return CachedStrings[2646] ?? DecodeString(2646, 0, 0);
        }

        public static string CachedString2647()
        {
            return CachedStrings[2647] ?? DecodeString(2647, 0, 0);
        }

        public static string CachedString2648()
        {
            return CachedStrings[2648] ?? DecodeString(2648, 0, 0);
        }

        public static string CachedString2649()
        {
            return CachedStrings[2649] ?? DecodeString(2649, 0, 0);
        }

        public static string CachedString2650()
        {
            return CachedStrings[2650] ?? DecodeString(2650, 0, 0);
        }

        public static string CachedString2651()
        {
            return CachedStrings[2651] ?? DecodeString(2651, 0, 0);
        }

        public static string CachedString2652()
        {
            return CachedStrings[2652] ?? DecodeString(2652, 0, 0);
        }

        public static string CachedString2653()
        {
            return CachedStrings[2653] ?? DecodeString(2653, 0, 0);
        }

        public static string CachedString2654()
        {
            return CachedStrings[2654] ?? DecodeString(2654, 0, 0);
        }

        public static string CachedString2655()
        {
            return CachedStrings[2655] ?? DecodeString(2655, 0, 0);
        }

        public static string CachedString2656()
        {
            return CachedStrings[2656] ?? DecodeString(2656, 0, 0);
        }

        public static string CachedString2657()
        {
            return CachedStrings[2657] ?? DecodeString(2657, 0, 0);
        }

        public static string CachedString2658()
        {
            return CachedStrings[2658] ?? DecodeString(2658, 0, 0);
        }

        /// <summary>
        /// From here on the accessors take consecutive slots, 2659 through 2689, in name order.
        /// Inserting an entry in the middle shifts no indices, because each number is written out
        /// by hand. Check that a new index is not already taken.
        /// </summary>
        public static string BufferArgumentName()
        {
            return CachedStrings[2659] ?? DecodeString(2659, 0, 0);
        }

        public static string ByteCountSuffix()
        {
            return CachedStrings[2660] ?? DecodeString(2660, 0, 0);
        }

        public static string CompressedLengthInfix()
        {
            return CachedStrings[2661] ?? DecodeString(2661, 0, 0);
        }

        public static string CompressedLengthSuffix()
        {
            return CachedStrings[2662] ?? DecodeString(2662, 0, 0);
        }

        public static string CwePairingUnsupportedFormat()
        {
            return CachedStrings[2663] ?? DecodeString(2663, 0, 0);
        }

        public static string CwePairingUnsupportedTitle()
        {
            return CachedStrings[2664] ?? DecodeString(2664, 0, 0);
        }

        public static string DataArgumentName()
        {
            return CachedStrings[2665] ?? DecodeString(2665, 0, 0);
        }

        public static string Fh()
        {
            return CachedStrings[2666] ?? DecodeString(2666, 0, 0);
        }

        public static string InvalidHeaderStepCountPrefix()
        {
            return CachedStrings[2667] ?? DecodeString(2667, 0, 0);
        }

        public static string InvalidLuggageLengthPrefix()
        {
            return CachedStrings[2668] ?? DecodeString(2668, 0, 0);
        }

        public static string InvalidLuggageLengthSuffix()
        {
            return CachedStrings[2669] ?? DecodeString(2669, 0, 0);
        }

        public static string InvalidStepCountPrefix()
        {
            return CachedStrings[2670] ?? DecodeString(2670, 0, 0);
        }

        public static string InvalidSubstractionHeaderPrefix()
        {
            return CachedStrings[2671] ?? DecodeString(2671, 0, 0);
        }

        public static string ListSeparator()
        {
            return CachedStrings[2672] ?? DecodeString(2672, 0, 0);
        }

        public static string LowSignalPreferInTitle()
        {
            return CachedStrings[2673] ?? DecodeString(2673, 0, 0);
        }

        public static string LowSignalRemovalFormat()
        {
            return CachedStrings[2674] ?? DecodeString(2674, 0, 0);
        }

        public static string LowSignalTitle()
        {
            return CachedStrings[2675] ?? DecodeString(2675, 0, 0);
        }

        public static string MinimumLengthInfix()
        {
            return CachedStrings[2676] ?? DecodeString(2676, 0, 0);
        }

        public static string ShortBufferPrefix()
        {
            return CachedStrings[2677] ?? DecodeString(2677, 0, 0);
        }

        public static string ShortBufferSuffix()
        {
            return CachedStrings[2678] ?? DecodeString(2678, 0, 0);
        }

        public static string ShortSubstractionPrefix()
        {
            return CachedStrings[2679] ?? DecodeString(2679, 0, 0);
        }

        public static string ShortSubstractionSuffix()
        {
            return CachedStrings[2680] ?? DecodeString(2680, 0, 0);
        }

        public static string StepCountInfix()
        {
            return CachedStrings[2681] ?? DecodeString(2681, 0, 0);
        }

        public static string StorageArgumentName()
        {
            return CachedStrings[2682] ?? DecodeString(2682, 0, 0);
        }

        public static string TrailingLuggagePrefix()
        {
            return CachedStrings[2683] ?? DecodeString(2683, 0, 0);
        }

        public static string TrailingSubstractionPrefix()
        {
            return CachedStrings[2684] ?? DecodeString(2684, 0, 0);
        }

        public static string TrailingSubstractionSuffix()
        {
            return CachedStrings[2685] ?? DecodeString(2685, 0, 0);
        }

        public static string TruncatedLuggagePrefix()
        {
            return CachedStrings[2686] ?? DecodeString(2686, 0, 0);
        }

        public static string UncompressedLengthInfix()
        {
            return CachedStrings[2687] ?? DecodeString(2687, 0, 0);
        }

        public static string ValidationModeOutOfRange()
        {
            return CachedStrings[2688] ?? DecodeString(2688, 0, 0);
        }

        /// <summary>
        /// Index 2689 is the last slot that CachedStrings can hold.
        /// </summary>
        public static string ValidationModeParamName()
        {
            return CachedStrings[2689] ?? DecodeString(2689, 0, 0);
        }
    }
}
