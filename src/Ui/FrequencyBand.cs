/*
 * Bindable power and color for one frequency band.
 */
using EZData;
using UnityEngine;

namespace Ui
{
	public class FrequencyBand : Context
	{
		public Property<float> PowerProperty { get; } = new ();
		public float Power
		{
			get => PowerProperty.GetValue();
			set => PowerProperty.SetValue(value);
		}

		public Property<Color> ColorProperty { get; } = new ();
		public Color Color
		{
			get => ColorProperty.GetValue();
			set => ColorProperty.SetValue(value);
		}

		public void SetIsolated(bool isolated)
		{
			// Isolated bands turn green, others a dark blue-gray.
			Color = isolated ? Color.green : new Color(0.1f, 0.1f, 0.2f);
		}
	}
}
