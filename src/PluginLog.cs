/*
 * Exposes static read-only values: the five string properties each call f.a on every read, passing
 * an empty string and a distinct number, and one property returns a fixed date.
 */
using System;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout;

public static class PluginLog
{
	public static string SystemName => f.a("", 62286);

	public static string SystemName2 => f.a("", 61896);

	public static string SystemName3 => f.a("", 61927);

	public static string SystemName2All => f.a("", 57950);

	public static string Folder => f.a("", 60731);

	/// <summary>
	/// A new DateTime is built on each read, set to midnight with DateTimeKind.Unspecified.
	/// </summary>
	public static DateTime NopCommerceReleaseDate => new DateTime(2025, 10, 20);
}
