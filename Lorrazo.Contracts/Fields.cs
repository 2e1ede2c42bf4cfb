/*
 * Declares three enumerations: field kinds, two profit modes and five commission systems.
 */
using System;

namespace Lorrazo.Contracts
{
	public enum FieldType
	{
		Text,
		Number,
		Percent,
		Currency,
		Date,
		Enum,
		Formula,
	}

	public enum ProfitMode
	{
		Margin,
		Markup
	}

	public enum CommissionSystem
	{
		TierIncentive,
		PointForPoint,
		PerOverallJobTotal,
		PerOverallGrossProfit,
		ShopCut
	}
}
