/*
 * Maps packet identifiers to names. Each identifier has 0x7777 in its upper 16 bits and a per-kind
 * code in its lower 16 bits, grouped as 0x0001–0x0013, 0x0070–0x0071, 0x0101–0x0103 and
 * 0x0111–0x0112. Its values match GURU.Core.Data.IQ.IWRF.PacketType member for member. Because of
 * that, casting one enum to the other through int keeps the same name. An unlisted identifier
 * casts to an unnamed value and does not throw.
 */
using System;

namespace GURU.Core.Data.IQ
{
    public enum PacketType
    {
        Sync = 0x77770001, // 2004287489,
        RadarInfo = 0x77770002,// 2004287490,
        ScanSegment = 0x77770003, // 2004287491,
        AntennaCorrection = 0x77770004, // 2004287492,
        TSProcessing = 0x77770005,// 2004287493,
        TransmitPower = 0x77770006,// 2004287494,
        TransmitSample = 0x77770007,// 2004287495,
        Calibration = 0x77770008,// 2004287496,
        EventNotice = 0x77770009,// 2004287497,
        PhaseCode = 0x7777000A,// 2004287498,
        TransmitInfo = 0x7777000B,// 2004287499,
        PulseHeader = 0x7777000C,// 2004287500,
        Version = 0x7777000D,// 2004287501,
        UIOperations = 0x7777000E,// 2004287502,
        AntennaControlConstants = 0x7777000F,// 2004287503,
        TransmitSampleV2 = 0x77770010,// 2004287504,
        BurstHeader = 0x77770011,// 2004287505,
        StatusXML = 0x77770012,// 2004287506,
        AntennaAngles = 0x77770013,// 2004287507,


        RVP8OperationsInfo = 0x77770070,// 2004287600,
        RVP8PulseHeader = 0x77770071, // 2004287601,


        MomentsFieldHeader = 0x77770101, // 2004287745,
        MomentsRayHeader = 0x77770102, // 2004287746,
        MomentsFieldIndex = 0x77770103, // 2004287747,

        PlatformGeoreference = 0x77770111, // 2004287761,
        GeoreferenceCorrection = 0x77770112, // 2004287762
    }
}
