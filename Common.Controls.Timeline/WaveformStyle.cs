/*
 * Declares the two waveform styles, Half and Full.
 */
namespace Common.Controls.Timeline {
	public enum WaveformStyle {
		/// <summary>
		/// Half has value 0, so an unset WaveformStyle defaults to it.
		/// </summary>
		Half,
		Full
	}
}
