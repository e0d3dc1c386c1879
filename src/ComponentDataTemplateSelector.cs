using System.Windows;
using System.Windows.Controls;

namespace Rennetia
{
	/// <summary>
	/// Determines the template to use based on the status of our component
	/// </summary>
	public class ComponentDataTemplateSelector : DataTemplateSelector
	{
		public override DataTemplate SelectTemplate( object item, DependencyObject container )
		{
			Component Comp	= item as Component;
			if ( Comp != null )
			{
				// Both keys are defined in the Grid resources around the plugins list;
				// FindResource searches upward from the container and throws if neither is found.
				return (DataTemplate) ( (FrameworkElement) container).FindResource( Comp.IsInstalled ? "InstalledComponentTemplate" : "UninstalledComponentTemplate" );
			}

			// Items that are not a Component fall back to default template selection.
			return base.SelectTemplate( item, container );
		}
	}
}
