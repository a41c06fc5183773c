using System;

namespace Jalsavo.Sdk.Devices.Id.Business
{
	/// <summary>
	/// Serializable pair of a limit Value and a Sign: GreaterThan, LessThan or Disabled.
	/// </summary>
	[Serializable]
	public class PassFailCriteria
	{
		public enum Signs
		{
			GreaterThan,
			LessThan,
			Disabled
		}

		public double Value;

		public Signs Sign;
	}
}
