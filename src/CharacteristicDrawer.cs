/*
 * Draws a live graph in the Scene view of one characteristic from a SoundProcessor, centred on the
 * playback time of an AudioSource. Update runs every frame. It draws an optional border, then up
 * to three curves of the selected characteristic, each sampled at a different density and
 * accumulation range, and a pin at the current time. It can also draw markers for the processor's
 * beats and shifts that fall inside the window. All drawing goes through DrawLine, which maps
 * normalized 0..1 coordinates onto the object's transform and reads the shared Color field for
 * each segment.
 */
using UnityEngine;

/// <summary>
/// Instrument for displaying graph of sound processor characteristics playing in real time.
/// Assign sound source, sound processor and enable characteristics to display.
/// </summary>
public class CharacteristicDrawer : UIWidget
{
    /// <summary>
    /// Picks which SpectralCharacteristic GetCharacteristic returns. None has no case there, so it
    /// yields null and no curves or pin are drawn.
    /// </summary>
    public enum CharacteristicType {
		None,
		Gain,
		Power,
		Density,
		Coherence,
		Isolation,
		Band0,
		Band1,
		Band2,
		Band3,
		Band4,
		Band5,
		ExtraGain,
		Beat
	}
	
	/// <summary>
	/// Source of sound to draw meter for.
	/// </summary>
	public AudioSource Source;
	
	/// <summary>
	/// Sound processor to draw characteristics for.
	/// </summary>
	public SoundProcessor Processor;
	
	/// <summary>
	/// Characteristic to draw graph for/
	/// </summary>
	public CharacteristicType Characteristic = CharacteristicType.Power;
	
	/// <summary>
	/// Pin actual raw value. Elsewise pin beat threshold.
	/// </summary>
	public bool PinRawValue;
	
	/// <summary>
	/// Time range to draw meter for.
	/// </summary>
	public float TimeRange = 3;

    /// <summary>
    /// Draw macro values.
    /// </summary>
    public bool MacroValuesEnabled = true;
	public Color MacroValuesColor = Color.yellow;

	/// <summary>
	/// Draw raw values.
	/// </summary>
	public bool RawValuesEnabled = true;
	public Color RawValuesColor = Color.blue;

    /// <summary>
    /// Draw smooth values.
    /// </summary>
    public bool SmoothValuesEnabled = true;
    public Color SmoothValuesColor = Color.green;

    /// <summary>
    /// Display pin on current time.
    /// </summary>
    public bool PinEnabled = true;
    public Color PinColor = Color.red;

    /// <summary>
    /// Show beats.
    /// </summary>
    public bool BeatsEnabled;
    public Color BeatsColor = Color.magenta;

    /// <summary>
    /// Show shifts.
    /// </summary>
    public bool ShiftsEnabled;
    public Color UpShiftColor = Color.green;
    public Color DownShiftColor = Color.red;

    /// <summary>
    /// Draw border.
    /// </summary>
    public bool BorderEnabled = true;
    public Color BorderColor = Color.gray;

    // Current drawing color.
    private Color Color = Color.white;

    #region Graph on time display
    
    /// <summary>
    /// Maps the selected enum value to the matching processor member. Band0..Band5 index
    /// Processor.Bands directly, so those entries need at least six bands.
    /// </summary>
    private SpectralCharacteristic GetCharacteristic() {
        switch (Characteristic) {
            case CharacteristicType.Gain: return Processor.Gain;
            case CharacteristicType.Power: return Processor.Power;
            case CharacteristicType.Density: return Processor.Density;
            case CharacteristicType.Coherence: return Processor.Coherence;
            case CharacteristicType.Isolation: return Processor.Isolation;
            case CharacteristicType.Band0: return Processor.Bands[0];
            case CharacteristicType.Band1: return Processor.Bands[1];
            case CharacteristicType.Band2: return Processor.Bands[2];
            case CharacteristicType.Band3: return Processor.Bands[3];
            case CharacteristicType.Band4: return Processor.Bands[4];
            case CharacteristicType.Band5: return Processor.Bands[5];
            case CharacteristicType.ExtraGain: return Processor.ExtraGain;
            case CharacteristicType.Beat: return Processor.Beat;
        }
        return null;
	}
	
	/// <summary>
	/// Clamps both points to 0..1 and centres them on the transform. X spans a quarter of
	/// lossyScale.x to each side and y spans half of lossyScale.y to each side. Debug.DrawLine uses
	/// the current Color field and lasts one frame, so the graph must be redrawn on every Update.
	/// </summary>
	private void DrawLine(float ax, float ay, float bx, float by) {
        Debug.DrawLine(
            transform.position + new Vector3(
                (Mathf.Clamp01(ax) - 0.5f) * transform.lossyScale.x * 0.5f,
                (Mathf.Clamp01(ay) - 0.5f) * transform.lossyScale.y,
                0),
            transform.position + new Vector3(
                (Mathf.Clamp01(bx) - 0.5f) * transform.lossyScale.x * 0.5f,
                (Mathf.Clamp01(by) - 0.5f) * transform.lossyScale.y,
                0),
            Color);
	}
	
	private void DrawLine(Vector2 a, Vector3 b) {
		DrawLine(a.x, a.y, b.x, b.y);
	}
	
	public void Update() {
		// Check we can draw.
		if (Processor == null) return;
		if (Source == null) return;
		if (!Source.isPlaying) return;
				
		// Draw border.
		if (BorderEnabled) {
			Color = BorderColor;
			DrawLine(0, 0, 0, 1);
			DrawLine(0, 1, 1, 1);
			DrawLine(1, 1, 1, 0);
			DrawLine(1, 0, 0, 0);
			// These short ticks at x = 0.5 mark the centre of the window, which is where the
			// current time lands.
			DrawLine(0.5f, 0.0f, 0.5f, 0.1f);
			DrawLine(0.5f, 0.9f, 0.5f, 1.0f);
		}
		
		// Compute time range.
		float time = Source.time + Processor.TimeShift;
		float timeMin = time - Mathf.Max(TimeRange, 0.1f);
		float timeMax = time + Mathf.Max(TimeRange, 0.1f);
        float timeRange = timeMax - timeMin;
		
		SpectralCharacteristic characteristic = GetCharacteristic();
		if (characteristic != null) {
			// Draw macro, raw and smooth characteristic values.
			for (int type = 0; type < 3; type++) {
				int accRange = 0;
				int curvesCount = 500;
                if (type == 0) {
                    if (!RawValuesEnabled) continue;

                    // Setup.
                    Color = RawValuesColor;
                    accRange = 0;
                    curvesCount = 500;
                }
                else if (type == 1) {
                    if (!MacroValuesEnabled) continue;

                    // Setup.
                    Color = MacroValuesColor;
                    accRange = 100;
                    curvesCount = 75;
                }
                else if (type == 2) {
                    if (!SmoothValuesEnabled) continue;

                    // Setup.
                    Color = SmoothValuesColor;
                    accRange = 2;
                    curvesCount = 100;
                }
				
				// Iterate and setup lines.
                float step = timeRange / (transform.lossyScale.x * curvesCount);
				float prevX = 0;
				float prevY = 0;
				for (float t = timeMin; t <= timeMax; t += step) { 
					float x = (t - timeMin) / timeRange;
					float y = characteristic.GetValue(t, accRange);
					// On the first sample there is no previous point, so prev is set to the
					// current point and the first segment has zero length.
					if (t == timeMin) {
						prevX = x;
						prevY = y;
					}
					
					DrawLine(prevX, prevY, x, y);
					prevX = x;
					prevY = y;
				}
			}
	
            // Draw pin.
            if (PinEnabled) {
                Color = PinColor;
                // The pin height is the characteristic at the current time. It uses accumulation
                // range 0 when PinRawValue is set, otherwise 2, the same range as the smooth
                // curve.
                DrawLine(0.5f, 0, 0.5f, GetCharacteristic().GetValue(time, PinRawValue ? 0 : 2));
            }
		}
		
		
		// Beats display.
		if (BeatsEnabled) {
			Color = BeatsColor;
			for (int i = 0; i < Processor.Beats.Count; i++) {
				float beat = Processor.Beats[i];
				if (beat < timeMin || beat > timeMax) continue;
				float power = Processor.BeatPowers[i];
				float xPos = (beat - timeMin) / timeRange;
				
				// Draw distinctiveness circles.
				int circles = 3;
				// A power below InsaneBeatThreshold gives one marker, below HardcoreBeatThreshold
				// gives two, and otherwise three. Markers stack at y = 0.25, 0.5 and 0.75.
				if (power < Processor.InsaneBeatThreshold) circles = 1;
				else if (power < Processor.HardcoreBeatThreshold) circles = 2;
				for (int j = 0; j < circles; j++) {
					float yPos = 0.25f + j * 0.25f;
					float radiusY = 0.1f;
					// Dividing by lossyScale.x cancels the width scaling in DrawLine, so the
					// marker width follows lossyScale.y only. Each marker is drawn as a top bar, a
					// bottom bar and a vertical stroke.
					float radiusX = 0.1f * (transform.lossyScale.y) / transform.lossyScale.x;
					DrawLine(xPos - radiusX, yPos - radiusY, xPos + radiusX, yPos - radiusY);
					DrawLine(xPos + radiusX, yPos + radiusY, xPos - radiusX, yPos + radiusY);
					DrawLine(xPos, yPos + radiusY, xPos, yPos - radiusY);
				}
			}
		}
		
		// Shifts display.
		if (ShiftsEnabled) {
            // Up
            Color = UpShiftColor;
            foreach (float shift in Processor.UpShifts) {
                if (shift < timeMin || shift > timeMax) continue;
                float xPos = (shift - timeMin) / timeRange;

                // Generate vertical elements.
                float halfWidth = 0.2f * (transform.lossyScale.y) / transform.lossyScale.x;
                float halfHeight = 0.1f;
                // Stacks chevrons at heights 0.15, 0.25 … 0.85, eight in all. The 0.86 bound
                // tolerates float drift in the repeated additions. Up shifts put the apex at the
                // top of each chevron.
                for (float height = 0.15f; height <= 0.86f; height += 0.1f) {
                    DrawLine(xPos - halfWidth, height - halfHeight, xPos, height + halfHeight);
                    DrawLine(xPos, height + halfHeight, xPos + halfWidth, height - halfHeight);
                }
            }

            // Down
            Color = DownShiftColor;
            foreach (float shift in Processor.DownShifts) {
                if (shift < timeMin || shift > timeMax) continue;
                float xPos = (shift - timeMin) / timeRange;

                // Generate vertical elements.
                float halfWidth = 0.2f * (transform.lossyScale.y) / transform.lossyScale.x;
                float halfHeight = 0.1f;
                for (float height = 0.15f; height <= 0.86f; height += 0.1f) {
                    // Down shifts mirror the up chevrons, with the apex at the bottom.
                    DrawLine(xPos - halfWidth, height + halfHeight, xPos, height - halfHeight);
                    DrawLine(xPos, height - halfHeight, xPos + halfWidth, height + halfHeight);
                }
            }
		}
	}
	#endregion
}
