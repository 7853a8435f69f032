/*
 * Declares enumerations used as indicator settings; calvoriaOrderflow reads CalvoriaDteType and
 * CalvoriaValueOrderFlow to choose which order-flow value it sums.
 */
#region NinjaScript generated code. Neither change nor remove.

namespace NinjaTrader.NinjaScript
{
	/// <summary>
	/// DTE_0 selects the plain order-flow fields and DTE_1 selects the fields prefixed with One.
	/// </summary>
	public enum CalvoriaDteType
	{
		DTE_0,
		DTE_1
	}
	public enum CalvoriaValueOrderFlow
	{
		Gex,
		Dex,
		Convexity
	}
}
namespace NinjaTrader.NinjaScript.Indicators
{
	public enum CalvoriaAlignAxisProfile
	{
		Left,
		Right,
		Manual
	}
	public enum CalvoriaClassicGexSource
	{
		Volume,
		OI
	}
	public enum CalvoriaDirectionProfile
	{
		Left,
		Right,
		Both
	}
	public enum CalvoriaPanelCorner
	{
		TopLeft,
		TopRight,
		BottomLeft,
		BottomRight
	}
	public enum CalvoriaSubscriptionType
	{
		Classic,
		State
	}
}
#endregion
