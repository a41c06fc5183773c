/*
 * Copies a measurement component tree and drops File and FileReference children at every depth,
 * recursing into the children it keeps; the root itself is kept whatever its type.
 */
using Jalsavo.DataVault.Entities.Business.Measurements;

namespace Jalsavo.DataVault.Entities.Business.Helpers;

public static class MeasurementComponentHelpers
{
	public static MeasurementComponent CloneWithoutFiles( this MeasurementComponent component )
	{
		var clone = component with { };

		if( clone.Components != null )
		{
			var filtered = new List<MeasurementComponent>();

			foreach( var sub in clone.Components )
			{
				if( sub.Type != MeasurementTypes.File && sub.Type != MeasurementTypes.FileReference )
				{
					filtered.Add( CloneWithoutFiles( sub ) );
				}
			}

			// The clone from `with { }` starts out pointing at the original's list, so assigning a
			// new list here leaves the original tree's children untouched.
			clone.Components = filtered;
		}

		return clone;
	}
}
