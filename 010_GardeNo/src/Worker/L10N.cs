/*
 * Each method returns its own name as a string, fixed by nameof when the code is compiled, so a
 * caller gets the key itself and not any text. Nothing is read, cached or shared between calls,
 * and the methods do not depend on one another.
 */
namespace GardeNo.Worker
{
    /// <summary>
    /// Holder of the hidden (obfuscated) worker message lookups. Each member returns its own key, not the text.
    /// </summary>
    internal static class L10N
    {
        internal static string bl() => nameof(bl);
        internal static string bm() => nameof(bm);
        internal static string bn() => nameof(bn);
        internal static string bo() => nameof(bo);
        internal static string bp() => nameof(bp);
        internal static string bq() => nameof(bq);
        internal static string bs() => nameof(bs);
        internal static string bx() => nameof(bx);
        internal static string cc() => nameof(cc);
        internal static string cx() => nameof(cx);
        internal static string cy() => nameof(cy);
        internal static string cz() => nameof(cz);
        /// <summary>
        /// For example, cz0() returns "cz0". Renaming a method therefore changes the key it
        /// returns.
        /// </summary>
        internal static string cz0() => nameof(cz0);
        internal static string cz1() => nameof(cz1);
        internal static string d0() => nameof(d0);
        internal static string d1() => nameof(d1);
        internal static string d2() => nameof(d2);
        internal static string d3() => nameof(d3);
        internal static string d4() => nameof(d4);
        internal static string d5() => nameof(d5);
        internal static string d6() => nameof(d6);
        internal static string d7() => nameof(d7);
        internal static string d8() => nameof(d8);
        internal static string d9() => nameof(d9);
        internal static string k1() => nameof(k1);
        internal static string k2() => nameof(k2);
        internal static string k3() => nameof(k3);
        internal static string k4() => nameof(k4);
        internal static string k5() => nameof(k5);
    }
}
