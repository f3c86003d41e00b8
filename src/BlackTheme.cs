/*
 * Defines a dark color set: the constructor fills the color properties inherited from Theme with
 * light gray and white on black, and Name reports the theme as "Black".
 */
using CrossGraphics;

namespace Circuit
{
	public class BlackTheme : Theme
	{
		public override string Name { get { return "Black"; } }
	
		public BlackTheme ()
		{
			ElementColor = new Color( 212, 212, 212 );
			ElementSecondaryColor = Colors.White;
			ElementTextColor = Colors.White;
			ElementFillColor = Colors.Black.WithAlpha( 106 );
			TextColor = Colors.White;
			CircuitNameColor = new Color( 212, 212, 212 );
			
			SelectColor = new Color( 52, 120, 184 );
			// Derived from SelectColor, so it must be assigned after it; it keeps the same color
			// with a third of that color's alpha.
			SelectIndirectColor = SelectColor.WithAlpha( SelectColor.Alpha / 3 );
			SelectTextColor = new Color( 255, 255, 255 );
					
			BackgroundTexture = "";
			BackgroundColor = Colors.Black;
			GridLightLineColor = new Color( 48, 48, 48 );
			GridDarkLineColor = new Color( 64, 64, 64 );
			
			LedLitColor = new Color( 0, 212, 0 );
			LedDimColor = new Color( 32, 64, 32 );
			
			PanelBackgroundColor = new Color( 16, 16, 16 );
			ToolbarBackgroundColor = Colors.Black;
		}
	}
}
