/*
 * Models a buzzer as a 1000 ohm resistor that also makes sound. At each iteration it feeds an
 * audio player one sample of a 4000 Hz sine, scaled by the voltage across the buzzer. The player
 * comes from the circuit's NewAudioPlayer factory at the simulation's sample rate, and it is
 * stopped when the element is deleted.
 */
using System;
using Circuit.Elements;
using CrossGraphics;

namespace Circuit.Elements
{
	public class BuzzerElm : ResistorElm
	{
		/// <summary>
		/// Stays null until a factory is available, and is replaced whenever the sample rate
		/// changes.
		/// </summary>
		AudioPlayer _player;

		public override string DescriptionText
		{
			get
			{
				return "Plays 4kHz audio when the DC voltage is greater than 2 V.";
			}
		}

		public BuzzerElm(CirSim sim, int xa, int ya, int xb, int yb, int f,
					   StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f, st)
		{			
		}

		protected override double GetDefaultResistance()
		{
			return 1000;
		}

		public override int GetTypeId()
		{
			return (int)ElementType.Buzzer;
		}

		public override bool IsPolarityReversible
		{
			get
			{
				return false;
			}
		}

		public override double MinSimBandwidth
		{
			get
			{
				return MinAudioSimBandwidth;
			}
		}

		public override bool NeedsPowerOf2SimBandwidth
		{
			get
			{
				return true;
			}
		}

		public override void startIteration()
		{
			// Rounds the rate: a time step of 5e-6 s gives 200000 samples per second.
			int simFreq = (int)(1.0 / Circuit.SimTimeStep + 0.5);
			if (_player == null || _player.SimFrequency != simFreq)
			{
				if (Circuit.NewAudioPlayer != null)
				{
					if (_player != null)
						_player.Stop();
					_player = Circuit.NewAudioPlayer(simFreq);
				}
			}
			if (_player != null)
			{
				var vDiff = getVoltageDiff();
				// Differences below 2 V become silence, negative ones included.
				if (vDiff < 2)
					vDiff = 0;
				// The sample is a 4000 Hz sine taken at simulation time, with the voltage
				// difference as its amplitude.
				_player.EmitSample(Circuit, vDiff * Math.Sin(4000 * 2 * pi * Circuit.SimTime));
			}
		}

		public override void delete()
		{
			base.delete();
			// Stop player for early shutdown.
			if (_player != null)
			{
				_player.Stop();
				_player = null;
			}
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			calcLeads(Circuit.GridSize);
		}

		protected override void draw(IGraphics g)
		{
			var circleRadius = 8;
			setBbox(point1, point2, circleRadius * 2 * 1.45f);
			draw2Leads(g);
			setVoltageColor(g, (volts[0] + volts[1]) / 2);
			var center = interpPoint(lead1, lead2, 0.5);
			g.DrawOval(center.X - circleRadius, center.Y - circleRadius, circleRadius * 2, circleRadius * 2, 3);
			if (Circuit.ShowValues)
				drawValues(g, "", 16);
			doDots(g);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			base.getInfo(arr);
			arr[0] = "Buzzer";
		}
	}
}
