/*
 * Defines a plain white theme: the constructor assigns the inherited Theme colors with black
 * elements on a white background and gray grid lines, and Name reports it as "White".
 */
using CrossGraphics;

namespace Circuit
{
	public class WhiteTheme : Theme
	{
		public override string Name { get { return "White"; } }
	
		public WhiteTheme ()
		{
			ElementColor = Colors.Black;
			ElementFillColor = Colors.White.WithAlpha( 212 );
			ElementSecondaryColor = new Color( 51, 51, 51 );
			ElementTextColor = Colors.Black;
			TextColor = Colors.Black;
			CircuitNameColor = new Color( 124, 129, 146 );
			
			SelectColor = new Color( 52, 120, 184 );
			// Must follow the SelectColor assignment, since it takes that color with its alpha
			// divided by three.
			SelectIndirectColor = SelectColor.WithAlpha( SelectColor.Alpha / 3 );
			SelectTextColor = new Color( 255, 255, 255 );
					
			BackgroundTexture = "";
			BackgroundColor = Colors.White;
			GridLightLineColor = new Color( 230, 232, 239 );
			// Same shade as CircuitNameColor.
			GridDarkLineColor = new Color( 124, 129, 146 );
			
			LedLitColor = new Color( 0, 212, 0 );
			LedDimColor = new Color( 200, 212, 200 );
			
			PanelBackgroundColor = new Color( 210, 212, 219 );
			ToolbarBackgroundColor = Colors.White;
		}
	}
}
