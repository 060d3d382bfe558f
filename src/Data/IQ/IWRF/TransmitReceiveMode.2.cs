namespace GURU.Core.Data.IQ.IWRF
{
	/// <summary>
	/// Every value is given explicitly, so reordering members leaves the numbers unchanged.
	/// </summary>
	public enum TransmitReceiveMode
	{
		NotSet = 0,
		IWRF_SINGLE_POL = 1,
		IWRF_ALT_HV_CO_ONLY = 2,
		IWRF_ALT_HV_CO_CROSS = 3,
		IWRF_ALT_HV_FIXED_HV = 4,
		IWRF_SIM_HV_FIXED_HV = 5,
		IWRF_SIM_HV_SWITCHED_HV = 6,
		IWRF_H_ONLY_FIXED_HV = 7,
		IWRF_V_ONLY_FIXED_HV = 8,
		IWRF_XMIT_RCV_MODE_LAST = 9
	}
} // namespace GURU.Core.Data.IQ.IWRF
