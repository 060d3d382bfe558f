using System;
using GURU.Core.GIS;
using Xunit;

namespace GURU.Core.Tests
{
    public class SunPositionTests
    {
        [Fact]
        public void AzimuthAndElevationMatchAnIndependentEphemeris()
        {
            // Apparent positions from a VSOP87 ephemeris, no refraction. At transit the sun stands due south at
            // 90 - latitude + declination; the equinox fell at 03:06 UTC, so at Greenwich noon the declination was +0.147.
            var cases = new (double Lat, double Lon, DateTime Utc, double Az, double El)[]
            {
                (51.4779, 0, new DateTime(2024, 3, 20, 12, 7, 18, DateTimeKind.Utc), 180, 90 - 51.4779 + 0.1466),
                (40, -105, new DateTime(2024, 5, 5, 18, 56, 38, DateTimeKind.Utc), 180, 90 - 40 + 16.5554),
                (59.91, 10.75, new DateTime(2024, 6, 21, 3, 0, 0, DateTimeKind.Utc), 49.1811, 4.7140),
                (59.91, 10.75, new DateTime(2024, 6, 21, 18, 0, 0, DateTimeKind.Utc), 290.6771, 15.1994),
                (-33.87, 151.21, new DateTime(2024, 11, 5, 0, 0, 0, DateTimeKind.Utc), 56.9179, 61.3333),
            };
            foreach (var c in cases)
            {
                double[] r = SunPosition.CalculateSunPosition(c.Utc, c.Lat, c.Lon);
                Assert.True(Math.Abs(r[0] - c.Az) < 0.03 && Math.Abs(r[1] - c.El) < 0.03, $"{c}: {r[0]} {r[1]}");
            }
        }
    }
}
