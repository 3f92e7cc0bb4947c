/*
 * Holds two shared string-to-integer maps, each null until assigned.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Windows;

internal class Lookups
{
	internal static Dictionary<string, int> Primary;

	internal static Dictionary<string, int> Secondary;
}
