/*
 * Numbered string getters each return StringCache at their own index when that slot is non-null
 * and otherwise return DecodeAndCache called with that index and two numbers, so the
 * null-coalescing operator skips the call once a slot holds a value. The second arguments form one
 * unbroken run: each equals the previous getter's second plus its third, so together they cover
 * 168187 up to 168767 with no gap or overlap.
 */
namespace Resources {
    internal partial class StringTable {
        /// <summary>
        /// The suffix 5396 is also the slot read and the index passed; if the two differed, this
        /// getter would read another getter's slot. Its stretch starts at 168187 and spans 99.
        /// </summary>
        public static string GetString5396() {
            return StringCache[5396] ?? DecodeAndCache(5396, 168187, 99);
        }

        /// <summary>
        /// 168187 + 99 = 168286, where this stretch begins; changing any third argument would
        /// require shifting every later second argument by the same amount for the run to stay
        /// contiguous.
        /// </summary>
        public static string GetString5397() {
            return StringCache[5397] ?? DecodeAndCache(5397, 168286, 102);
        }

        public static string GetString5398() {
            return StringCache[5398] ?? DecodeAndCache(5398, 168388, 5);
        }

        public static string GetString5399() {
            return StringCache[5399] ?? DecodeAndCache(5399, 168393, 10);
        }

        public static string GetString5400() {
            return StringCache[5400] ?? DecodeAndCache(5400, 168403, 5);
        }

        public static string GetString5401() {
            return StringCache[5401] ?? DecodeAndCache(5401, 168408, 6);
        }

        public static string GetString5402() {
            return StringCache[5402] ?? DecodeAndCache(5402, 168414, 19);
        }

        public static string GetString5403() {
            return StringCache[5403] ?? DecodeAndCache(5403, 168433, 6);
        }

        public static string GetString5404() {
            return StringCache[5404] ?? DecodeAndCache(5404, 168439, 11);
        }

        public static string GetString5405() {
            return StringCache[5405] ?? DecodeAndCache(5405, 168450, 9);
        }

        public static string GetString5406() {
            return StringCache[5406] ?? DecodeAndCache(5406, 168459, 29);
        }

        public static string GetString5407() {
            return StringCache[5407] ?? DecodeAndCache(5407, 168488, 4);
        }

        public static string GetString5408() {
            return StringCache[5408] ?? DecodeAndCache(5408, 168492, 7);
        }

        public static string GetString5409() {
            return StringCache[5409] ?? DecodeAndCache(5409, 168499, 28);
        }

        public static string GetString5410() {
            return StringCache[5410] ?? DecodeAndCache(5410, 168527, 8);
        }

        public static string GetString5411() {
            return StringCache[5411] ?? DecodeAndCache(5411, 168535, 14);
        }

        public static string GetString5412() {
            return StringCache[5412] ?? DecodeAndCache(5412, 168549, 15);
        }

        /// <summary>
        /// Largest third argument in this run, 36: 168564 + 36 = 168600, the start used by
        /// GetString5414.
        /// </summary>
        public static string GetString5413() {
            return StringCache[5413] ?? DecodeAndCache(5413, 168564, 36);
        }

        public static string GetString5414() {
            return StringCache[5414] ?? DecodeAndCache(5414, 168600, 8);
        }

        public static string GetString5415() {
            return StringCache[5415] ?? DecodeAndCache(5415, 168608, 8);
        }

        public static string GetString5416() {
            return StringCache[5416] ?? DecodeAndCache(5416, 168616, 4);
        }

        /// <summary>
        /// 5417, 5418 and 5421 share the smallest third argument, 3: here 168620 + 3 = 168623, the
        /// start for GetString5418.
        /// </summary>
        public static string GetString5417() {
            return StringCache[5417] ?? DecodeAndCache(5417, 168620, 3);
        }

        public static string GetString5418() {
            return StringCache[5418] ?? DecodeAndCache(5418, 168623, 3);
        }

        public static string GetString5419() {
            return StringCache[5419] ?? DecodeAndCache(5419, 168626, 5);
        }

        public static string GetString5420() {
            return StringCache[5420] ?? DecodeAndCache(5420, 168631, 9);
        }

        public static string GetString5421() {
            return StringCache[5421] ?? DecodeAndCache(5421, 168640, 3);
        }

        public static string GetString5422() {
            return StringCache[5422] ?? DecodeAndCache(5422, 168643, 26);
        }

        public static string GetString5423() {
            return StringCache[5423] ?? DecodeAndCache(5423, 168669, 33);
        }

        public static string GetString5424() {
            return StringCache[5424] ?? DecodeAndCache(5424, 168702, 25);
        }

        public static string GetString5425() {
            return StringCache[5425] ?? DecodeAndCache(5425, 168727, 34);
        }

        /// <summary>
        /// Last getter in the run: 168761 + 6 = 168767, one past the final position the run covers.
        /// </summary>
        public static string GetString5426() {
            return StringCache[5426] ?? DecodeAndCache(5426, 168761, 6);
        }
    }
}
