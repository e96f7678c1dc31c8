/*
 * Four shared static string-to-integer lookup tables, each null until assigned.
 */
using System.Collections.Generic;

class Res
{

    internal static Dictionary<string, int> FirstIndex;

    internal static Dictionary<string, int> SecondIndex;

    internal static Dictionary<string, int> ThirdIndex;

    internal static Dictionary<string, int> FourthIndex;

}
