/*
 * Defines a paper-like light theme: the constructor assigns the inherited Theme colors, putting
 * black elements on a cream background with teal grid lines and the "Paper" background texture
 * name.
 */
using CrossGraphics;

namespace Circuit
{
	public class PaperTheme : Theme
	{
		public override string Name { get { return "Paper"; } }
	
		public PaperTheme ()
		{
			ElementColor = Colors.Black;
			ElementFillColor = Colors.White.WithAlpha( 212 );
			ElementSecondaryColor = Colors.Black;
			ElementTextColor = Colors.Black;
			TextColor = Colors.Black;
			CircuitNameColor = new Color( 83, 155, 163 );
			
			SelectColor = new Color( 59, 191, 191 );
			// Set after SelectColor because it copies that color and keeps a third of its alpha.
			SelectIndirectColor = SelectColor.WithAlpha( SelectColor.Alpha / 3 );
			SelectTextColor = new Color( 255, 255, 255 );
					
			BackgroundTexture = "Paper";
			
			
			BackgroundColor = new Color( 252, 253, 232 );	// Common paper color
			GridLightLineColor = new Color( 205, 224, 217 );
			// Same shade as CircuitNameColor above.
			GridDarkLineColor = new Color( 83, 155, 163 );
			
			LedLitColor = new Color( 0, 212, 0 );
			LedDimColor = new Color( 200, 212, 200 );
			
			PanelBackgroundColor = new Color( 205, 224, 217 );
			ToolbarBackgroundColor = Colors.White;
		}
	}
}
