using System;
using System.Linq;
using System.Windows.Data;

namespace Rennetia
{
	/// <summary>
	/// Maps a profile's Locale attribute to the index of the locale combo box and back; the array
	/// order must match the ComboBoxItems.
	/// </summary>
	public class LocaleSelectedIndexConverter : IValueConverter
	{
		private static string[] Locales		= { "Any", "NA", "JP", "EU" };

		/// <summary>
		/// Receives UI knowledge from the model
		/// </summary>
		public object Convert( object Value, Type TargetType, object Parameter, System.Globalization.CultureInfo Culture )
		{
			if ( Value is string )
			{
				string SVal		= (string)Value;
				for ( int i = 0 ; i < Locales.Length ; i++ )
				{
					// Case-insensitive, so "eu" selects index 3.
					if ( string.Compare( Locales[ i ], SVal, true ) == 0 )
					{
						return i;
					}
				}
			}

			// Unknown, missing or non-string values show as index 0.
			return 0;		// Any
		}

		/// <summary>
		/// Receives model knowledge from the UI; also makes sure the value doesn't go out of range
		/// </summary>
		public object ConvertBack( object Value, Type TargetType, object Parameter, System.Globalization.CultureInfo Culture )
		{
			if ( Value is Int32 )
			{
				int Idx		= (int)Value;
				// SelectedIndex is -1 when nothing is selected, so any out-of-range index is
				// written back as "Any".
				if ( Idx >= 0 && Idx < Locales.Length )
				{
					return Locales[ Idx ];
				}
			}

			return Locales[ 0 ];				// Any
		}
	}
}
