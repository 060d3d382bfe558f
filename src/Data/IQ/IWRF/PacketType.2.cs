namespace GURU.Core.Data.IQ.IWRF
{
	/// <summary>
	/// Ids from Sync to AntennaAngles are consecutive, so inserting a member mid-list shifts every
	/// later id.
	/// </summary>
	public enum PacketType
	{
		Sync = 0x77737101,
		RadarInfo = Sync + 1,
		ScanSegment = Sync + 2,
		AntennaCorrection = Sync + 3,
		TSProcessing = Sync + 4,
		TransmitPower = Sync + 5,
		TransmitSample = Sync + 6,
		Calibration = Sync + 7,
		EventNotice = Sync + 8,
		PhaseCode = Sync + 9,
		TransmitInfo = Sync + 10, // for range_delay
		PulseHeader = Sync + 11, // for NCAR Spectra data
		Version = Sync + 12,
		UIOperations = Sync + 13,
		AntennaControlConstants = Sync + 14,
		TransmitSampleV2 = Sync + 15,
		BurstHeader = Sync + 16,
		StatusXML = Sync + 17,
		AntennaAngles = Sync + 18,
		/// <summary>
		/// These ids sit outside the Sync run and are fixed literals, not offsets from Sync.
		/// </summary>
		RVP8OperationsInfo = 0x77737170,
		RVP8PulseHeader = 0x77737171,
		MomentsFieldHeader = 0x77737201,
		MomentsRayHeader = 0x77737202,
		MomentsFieldIndex = 0x77737203,
		PlatformGeoreference = 0x77737211, // for SPOL to add Platform Georef
		GeoreferenceCorrection = 0x77737212 // for SPOL to add GeoRef correction
	}
} // namespace GURU.Core.Data.IQ.IWRF
