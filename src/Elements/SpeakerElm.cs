/*
 * Makes a resistive load that also plays its voltage as sound: each simulation iteration it sends
 * the voltage across its terminals, divided by a peak amplitude, to an audio player as one sample.
 * The player comes from the circuit's NewAudioPlayer factory at a rate derived from the time step,
 * is replaced when that rate changes, and is stopped on delete. The peak amplitude is saved after
 * the resistor's fields and can be edited, and UpdatePoints builds the polygon that draw fills.
 */
using System;

namespace Circuit.Elements
{
    // This is based on ResistorElm, making it a passive load element that absorbs power (does not generate any)
    public class SpeakerElm : ResistorElm
    {
        /// <summary>
        /// Created in startIteration; stays null when the circuit has no NewAudioPlayer factory,
        /// and is reset to null by delete.
        /// </summary>
        AudioPlayer _player;

        /// <summary>
        /// Voltage that maps to a sample of 1.0; setEditValue keeps edited values at 0.001 or
        /// above.
        /// </summary>
        double _peakAmplitude;
        CrossGraphics.Polygon _shape;

        public override string DescriptionText
        {
            get { return "Passive audio element that plays whatever signal it receives."; }
        }

        public override string WikipediaUrl
        {
            get { return "http://en.wikipedia.org/wiki/Loudspeaker"; }
        }

        public SpeakerElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
            : base(sim, xa, ya, xb, yb, f, st)
        {
            // Reads the value that dump appends after the base fields, so the two must keep the
            // same order.
            _peakAmplitude = st.NextDouble(2.192);
        }

        public override string dump()
        {
            return base.dump() + " " + DV(_peakAmplitude);
        }

        protected override double GetDefaultResistance() { return 75;  }
        public override int GetTypeId()  { return 69; }
        public override bool IsPolarityReversible { get { return false; } }
        public override double MinSimBandwidth { get { return MinAudioSimBandwidth; } }
        public override bool NeedsPowerOf2SimBandwidth { get { return true; } }

        public override void startIteration()
        {
            // Sample rate is the reciprocal of the time step, rounded to the nearest integer; a
            // step of 2.5e-5 s gives 40000.
            int newFreq = (int)(1 / Circuit.SimTimeStep + 0.5);
            // A player is only replaced when the rate changes; without a factory, an existing
            // player is kept at its old rate.
            if (_player == null || _player.SimFrequency != newFreq)
            {
                if (Circuit.NewAudioPlayer != null)
                {
                    // The old player is stopped before it is replaced.
                    if (_player != null) _player.Stop();
                    _player = Circuit.NewAudioPlayer(newFreq);
                }
            }

            // Each sample is the voltage difference over the peak amplitude; 1.096 V with a peak
            // of 2.192 gives 0.5.
            if (_player != null)
                _player.EmitSample(Circuit, getVoltageDiff() / _peakAmplitude);
        }

        public override void delete()
        {
            base.delete();
            // Nulling the player means a later startIteration would create a fresh one.
            if (_player != null)
            {
                _player.Stop();
                _player = null;
            }
        }

        public override void UpdatePoints()
        {
            base.UpdatePoints();

            // Our graphic representation and click-rect will be larger than a normal 2-terminal element
            calcLeads(Circuit.GridSize * 4 / 3);

            // The shape is rebuilt from the leads each time the points move, so draw always
            // matches the current position.
            _shape = new CrossGraphics.Polygon();

            CircuitPoint speakerCenter = new CircuitPoint();
            CircuitPoint speakerOut = new CircuitPoint();
            CircuitPoint speakerIn = new CircuitPoint();
            CircuitPoint backFrameIn = new CircuitPoint();
            CircuitPoint backFrameOut = new CircuitPoint();
            CircuitPoint leadCenter = new CircuitPoint();
            CircuitPoint trailCenter = new CircuitPoint();

            int ha = 16; // Half of amplitude of shape, in pixels

            interpPoint2(lead1, lead2, speakerCenter, speakerOut, 0.3, ha);
            interpPoint2(lead1, lead2, speakerCenter, speakerIn, 0.7, ha);
            interpPoint2(lead1, lead2, speakerCenter, backFrameIn, 0.3, 0);
            interpPoint2(lead1, lead2, speakerCenter, backFrameOut, 0.7, 0);
            interpPoint2(lead1, lead2, leadCenter, speakerCenter, 0.1, ha * 0.7);
            interpPoint2(lead1, lead2, trailCenter, speakerCenter, 0.9, ha * 0.7);

            // The six points are added in outline order to form one closed polygon.
            _shape.AddPoint(speakerOut.X, speakerOut.Y);
            _shape.AddPoint(speakerIn.X, speakerIn.Y);
            _shape.AddPoint(backFrameOut.X, backFrameOut.Y);
            _shape.AddPoint(trailCenter.X, trailCenter.Y);
            _shape.AddPoint(leadCenter.X, leadCenter.Y);
            _shape.AddPoint(backFrameIn.X, backFrameIn.Y);

            // The box is padded to 1.3 times the half-height so clicks just outside the shape
            // still hit it.
            setBbox(point1, point2, ha * 1.3f);
        }

        protected override void draw(CrossGraphics.IGraphics g)
        {
            draw2Leads(g);
            // The body colour follows the mean of the two terminal voltages.
            setVoltageColor(g, (volts[0] + volts[1]) / 2);
            g.FillPolygon(_shape);

            if (Circuit.ShowValues)
            {
                drawValues(g, "", 10);
            }
            doDots(g);
            drawPosts(g);
        }

        public override void getInfo(string[] arr)
        {
            base.getInfo(arr);
            
            // Replaces the title row that the base class fills in.
            arr[0] = "Speaker";
        }

        public override EditInfo getEditInfo(int n)
        {
            // Index 1 is taken here; every other index is handled by ResistorElm.
            if (n == 1)
            {
                return new EditInfo("Peak Amplitude (V)", _peakAmplitude);
            }

            return base.getEditInfo(n);
        }

        public override void setEditValue(int n, EditInfo ei)
        {
            if (n == 1)
            {
                double val = ei.Value;
                // Edited values below 0.001 are raised to 0.001, which keeps the divisor in
                // startIteration above zero.
                if (val < 0.001) val = 0.001;
                _peakAmplitude = val;
            }
            else base.setEditValue(n, ei);
        }
    }
}
