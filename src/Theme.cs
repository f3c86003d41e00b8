namespace Circuit
{
    /// <summary>
    /// The theme is used to set the colors of wires, text, voltages, etc.
    /// </summary>
    public abstract class Theme
    {
        /// <summary>
        /// Each subclass supplies its own name; the colors are set only by the theme and its
        /// subclasses, via the protected setters.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// The color of the element outline
        /// </summary>
        public CrossGraphics.Color ElementColor { get; protected set; }

        /// <summary>
        /// The color to use for filling elements
        /// </summary>
        public CrossGraphics.Color ElementFillColor { get; protected set; }

		/// <summary>
		/// Second element color, set by each subclass.
		/// </summary>
		public CrossGraphics.Color ElementSecondaryColor { get; protected set; }

        /// <summary>
        /// The color of the element labels
        /// </summary>
        public CrossGraphics.Color ElementTextColor { get; protected set; }

        public CrossGraphics.Color CircuitNameColor { get; protected set; }

        /// <summary>
        /// The color of normal text on the screen, basically scopes, static labels, and scrollValues
        /// </summary>
        public CrossGraphics.Color TextColor { get; protected set; }

        /// <summary>
        /// Kept as a string; this page always turns the background image off.
        /// </summary>
        public string BackgroundTexture { get; protected set; }

        /// <summary>
        /// The color of the background of the circuit canvas
        /// </summary>
        public CrossGraphics.Color BackgroundColor { get; protected set; }

        /// <summary>
        /// The color of the background of the sidebar top
        /// </summary>
        public CrossGraphics.Color PanelBackgroundColor { get; protected set; }

        /// <summary>
        /// The color of the sidebar background
        /// </summary>
        public CrossGraphics.Color ToolbarBackgroundColor { get; protected set; }

        /// <summary>
        /// The color used when the background grid is drawn at lighter lines
        /// </summary>
        public CrossGraphics.Color GridLightLineColor { get; protected set; }

        /// <summary>
        /// The color used when the background grid is drawn at darker lines
        /// </summary>
        public CrossGraphics.Color GridDarkLineColor { get; protected set; }

        /// <summary>
        /// The color of a lit LED
        /// </summary>
        public CrossGraphics.Color LedLitColor { get; protected set; }

        /// <summary>
        /// The color of an unlit LED
        /// </summary>
        public CrossGraphics.Color LedDimColor { get; protected set; }

        /// <summary>
        /// The color to use when wires are selected
        /// </summary>
        public CrossGraphics.Color SelectColor { get; protected set; }

		/// <summary>
		/// Selection color for things picked up alongside the chosen ones, set by each subclass.
		/// </summary>
		public CrossGraphics.Color SelectIndirectColor { get; protected set; }

        /// <summary>
        /// The color to use when the text that appears next to selected wires is drawn
        /// </summary>
        public CrossGraphics.Color SelectTextColor { get; protected set; }

        /// <summary>
        /// The color of the reticle around placed elements when the cursor
        /// is over a bad location (would be breaking wires or is a bad position)
        /// </summary>
        public CrossGraphics.Color ReticleBadColor { get; protected set; }

        /// <summary>
        /// The color used when the cursor is over a node
        /// </summary>
        public CrossGraphics.Color ReticleOnNodeColor { get; protected set; }

        /// <summary>
        /// The color of the wire that is being draw in the editor before
        /// the user knows to which node it will be snapped.
        /// </summary>
        public CrossGraphics.Color WiringLineColor { get; protected set; }

        /// <summary>
        /// The background color of error messages that appear
        /// while the simulator is running
        /// </summary>
        public CrossGraphics.Color ErrorColor { get; protected set; }

        /// <summary>
        /// The color of the text of error messages that appear
        /// while the simulator is running
        /// </summary>
		public CrossGraphics.Color ErrorTextColor { get; protected set; }

        public Theme ()
        {
            // Defaults shared by every theme; a subclass may override them in its own constructor.
            ReticleBadColor  = CrossGraphics.Colors.Red.WithAlpha (64);
            ReticleOnNodeColor = CrossGraphics.Colors.Green.WithAlpha (64);
            WiringLineColor = CrossGraphics.Colors.Red;
            // Alpha 192 keeps the error background mostly opaque so white text reads over any
            // circuit.
            ErrorColor = CrossGraphics.Colors.Red.WithAlpha (192);
            ErrorTextColor = CrossGraphics.Colors.White;
        }
    }
}
