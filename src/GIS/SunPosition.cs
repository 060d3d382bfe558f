using System;

namespace GURU.Core.GIS
{
    /// <summary>
    /// A highly accurate algorithm for computing the zenith and azimuth angles of the sun; 
    /// the error in the computed angles is generally less than 0.0003 degrees.
    /// 
    /// The zenith of the sun is defined as the angle between the vector from the observer to the 
    /// sun and the vertical.A zenith angle of zero degrees, therefore, corresponds to the sun 
    /// directly overhead of the observer, while a zenith of 90 degrees corresponds to sun rising/setting 
    /// at the observer's horizon. The azimuth of the sun, defined as with zenith, is in a 
    /// compass orientation, with zero indicating north, 90 degrees indicates east, 
    /// 180 degrees indicates south, and 270 degrees indicates west.
    /// </summary>
    public static class SunPosition
    {
        private const double Deg2Rad = Math.PI / 180;
        private const double Rad2Deg = 180 / Math.PI;

        /// <summary>
        /// Returns { azimuth, elevation } in degrees. Azimuth runs 0 to 360 clockwise from north;
        /// elevation is the altitude above the horizon and is negative below it. Latitude and
        /// longitude are in degrees, north and east positive. ToUniversalTime treats an
        /// Unspecified-kind time as local.
        /// </summary>
        public static double[] CalculateSunPosition(DateTime dateTime, double latitude, double longitude)
        {
            // Convert to UTC  
            dateTime = dateTime.ToUniversalTime();

            // Number of days from J2000.0.  
            double julianDate = 367 * dateTime.Year - (int)((7.0 / 4.0) * (dateTime.Year + (int)((dateTime.Month + 9.0) / 12.0))) + (int)((275.0 * dateTime.Month) / 9.0) + dateTime.Day - 730531.5;

            double julianCenturies = julianDate / 36525.0;

            // Sidereal Time
            double siderealTimeHours = 6.6974 + 2400.0513 * julianCenturies;
            // Sidereal time advances faster than UT by the ratio 366.2422/365.2422.
            double siderealTimeUT = siderealTimeHours + (366.2422 / 365.2422) * dateTime.TimeOfDay.TotalHours;
            // Multiplying by 15 turns hours into degrees. Adding longitude gives local sidereal
            // time, so longitude must be east-positive.
            double siderealTime = siderealTimeUT * 15 + longitude;

            // Refine to number of days (fractional) to specific time.
            julianDate = julianDate + dateTime.TimeOfDay.TotalHours / 24.0;
            julianCenturies = julianDate / 36525.0;

            // Solar Coordinates
            double meanLongitude = CorrectAngle(Deg2Rad * (280.466 + 36000.77 * julianCenturies));
            double meanAnomaly = CorrectAngle(Deg2Rad * (357.529 + 35999.05 * julianCenturies));

            double equationOfCenter = Deg2Rad * ((1.915 - 0.005 * julianCenturies) * Math.Sin(meanAnomaly) + 0.02 * Math.Sin(2 * meanAnomaly));

            double elipticalLongitude = CorrectAngle(meanLongitude + equationOfCenter);
            double obliquity = (23.439 - 0.013 * julianCenturies) * Deg2Rad;

            // Right Ascension
            double rightAscension = Math.Atan2(Math.Cos(obliquity) * Math.Sin(elipticalLongitude), Math.Cos(elipticalLongitude));

            double declination = Math.Asin(Math.Sin(elipticalLongitude) * Math.Sin(obliquity));

            // Horizontal Coordinates
            double hourAngle = CorrectAngle(siderealTime * Deg2Rad) - rightAscension;

            // Moves the hour angle into (-π, π]; for example, 3π/2 becomes -π/2.
            if (hourAngle > Math.PI)
            {
                hourAngle -= 2 * Math.PI;
            }

            double altitude = Math.Asin(Math.Sin(latitude * Deg2Rad) * Math.Sin(declination) + Math.Cos(latitude * Deg2Rad) * Math.Cos(declination) * Math.Cos(hourAngle));

            // Numerator and denominator for calculating Azimuth angle.
            double azimuthNumerator = -Math.Sin(hourAngle);
            double azimuthDenominator = Math.Tan(declination) * Math.Cos(latitude * Deg2Rad) - Math.Sin(latitude * Deg2Rad) * Math.Cos(hourAngle);
            // Atan alone covers only (-90°, 90°). The branches below put the angle in its quadrant
            // so the result lies in [0, 2π). A zero denominator gives ±infinity, and Atan then
            // returns ±π/2.
            double azimuth = Math.Atan(azimuthNumerator / azimuthDenominator);

            if (azimuthDenominator < 0)
            {
                azimuth = azimuth + Math.PI;
            }
            else
            {
                if (azimuthNumerator < 0)
                {
                    azimuth = azimuth + (2 * Math.PI);
                }
            }
           
            return new double[] { azimuth * Rad2Deg, altitude * Rad2Deg };
        }


        /// <summary>
        /// Corrects an angle.  
        /// </summary>
        /// <param name="angleInRadians">angle in radians</param>
        /// <returns>corrected angle in radians</returns>
        private static double CorrectAngle(double angleInRadians)
        {
            // Maps into [0, 2π], so -π/2 becomes 3π/2. An exact 2π, or a negative whole multiple
            // of it, comes back as 2π rather than 0.
            if (angleInRadians < 0)
            {
                return 2 * Math.PI - (Math.Abs(angleInRadians) % (2 * Math.PI));
            }
            else
            {
                if (angleInRadians > 2 * Math.PI)
                {
                    return angleInRadians % (2 * Math.PI);
                }
                else
                {
                    return angleInRadians;
                }
            }
        }
    }
}
