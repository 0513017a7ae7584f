namespace MediaLib {
	/// <summary>
	/// Frame types for a WMV9 stream
	/// </summary>
	/// 
	public enum WMV9FrameType : int {
		/// <summary>
		/// Negative sentinel sits outside the 0-3 range, so it marks an unset or unrecognised frame
		/// type.
		/// </summary>
		INVALID_FRAME = -1,
		I_FRAME = 0,
		P_FRAME = 1,
		B_FRAME = 2,
		BI_FRAME = 3
	}

	/// <summary>
	/// Profiles for a WMV9 stream
	/// </summary>
	/// 
	public enum WMV9Profile : int {
		/// <summary>
		/// Negative sentinel sits outside the 0-3 range, so it marks an unset or unrecognised
		/// profile.
		/// </summary>
		INVALID_PROFILE = -1,
		SIMPLE_PROFILE = 0,
		MAIN_PROFILE = 1,
		COMPLEX_PROFILE = 2,
		ADVANCED_PROFILE = 3
	}
}
