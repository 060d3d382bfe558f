namespace GURU.Core.Data.IQ.IWRF
{
	/// <summary>
	/// Implicit values: DONE is 1 and ANTENNA_FAULT is 8; LAST ends the range.
	/// </summary>
	public enum EventCause
	{
		IWRF_EVENT_CAUSE_NOT_SET = 0,
		IWRF_EVENT_CAUSE_DONE, /**< normal ending */
		IWRF_EVENT_CAUSE_TIMEOUT, /**< timed out */
		IWRF_EVENT_CAUSE_TIMER, /**< timed based*/
		IWRF_EVENT_CAUSE_ABORT, /**< unplanned exits*/
		IWRF_EVENT_CAUSE_SCAN_ABORT,
		IWRF_EVENT_CAUSE_RESTART,
		IWRF_EVENT_CAUSE_SCAN_STATE_TIMEOUT,
		IWRF_EVENT_CAUSE_ANTENNA_FAULT,
		IWRF_EVENT_CAUSE_LAST
	}
} // namespace GURU.Core.Data.IQ.IWRF
