namespace GURU.Core.Data.IQ.IWRF
{
    // event cause
    // 其实和Event一样，只是同一个意思不同的来源
    public enum EventCause
    {
        /// <summary>
        /// Values are numbered implicitly: DONE is 1, ANTENNA_FAULT is 8 and LAST is 9. Inserting a
        /// member shifts every later value.
        /// </summary>
        IWRF_EVENT_CAUSE_NOT_SET = 0,
        IWRF_EVENT_CAUSE_DONE,            // normal end               - if EOS
        IWRF_EVENT_CAUSE_TIMEOUT,         // some sort of timeout     - if EOS
        IWRF_EVENT_CAUSE_TIMER,           // scan timer (no-op scans) - if EOS
        IWRF_EVENT_CAUSE_ABORT,           // user/operator abort
        IWRF_EVENT_CAUSE_SCAN_ABORT,      // scan pipeline abort      - if EOS
        IWRF_EVENT_CAUSE_RESTART,         // scan pipeline restart    - if SOS
        IWRF_EVENT_CAUSE_SCAN_STATE_TIMEOUT, // scan state timeout    - if EOS
        IWRF_EVENT_CAUSE_ANTENNA_FAULT,   // antenna fault            - either
        IWRF_EVENT_CAUSE_LAST
    }
}
