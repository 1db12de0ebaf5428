using System;

namespace MIRAController.Models.Positioning
{
    /// <summary>
    /// Splits a decimal angle into degrees, minutes, seconds and milliseconds.
    /// </summary>
    public class GeoAngle
    {
        public bool IsNegative { get; set; }
        public int Degrees { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }
        public double Milliseconds { get; set; }

        public static GeoAngle FromDouble(double angleInDegrees)
        {
            // bring the double inside the -180 and 180 interval
            while (angleInDegrees < -180)
                angleInDegrees += 360;

            while (angleInDegrees > 180)
                angleInDegrees -= 360;

            // 190 wraps to -170. For 12.5125: Degrees 12, totalSeconds 1845, Seconds 45, Minutes 30,
            // Milliseconds about 0.
            var result = new GeoAngle();

            result.IsNegative = angleInDegrees < 0;

            angleInDegrees = Math.Abs(angleInDegrees);

            // The degree value is the integral portion of the angle
            result.Degrees = (int)Math.Floor(angleInDegrees);
            double tmp = angleInDegrees - result.Degrees;

            // The total number of seconds is the total 
            // fraction of a degree multiplied by the number of 
            // seconds in a degree (3600)
            int totalSeconds = (int)Math.Floor(3600 * tmp);

            // the seconds are obtained by using the remainder of 
            // division of the totat number of seconds by 60
            result.Seconds = totalSeconds % 60;

            // the total number of seconds devided by 60 (integral division) 
            // will render the total number of minutes in the angle
            result.Minutes = (int)Math.Floor((double)totalSeconds / 60);

            // the senconds represented as a double will be the rest of the 
            // division computed above
            tmp = (tmp * 3600) - totalSeconds;

            // the milliseconds will be the fractional part of the computation
            // done above multiplied by 1000 ( 1 second = 1000 milliseconds )
            result.Milliseconds = 1000 * tmp;

            return result;
        }

        public string ToString(bool lat)
        {
            // Only the latitude form carries the sign.
            int signedDegrees = IsNegative ? -Degrees : Degrees;

            var resultLeft = lat ?
                $"{signedDegrees}{Minutes:00}" :
                $"{Degrees}{Minutes:00}".PadLeft(5, '0');

            // Seconds are converted to a fraction of a minute: 45 s gives 0.75, printed as ".75",
            // which becomes "750000". Latitude 12.5125 therefore gives "1230.750000".
            var right = (Seconds + Milliseconds / 1000) / 60;
            var resultRight = right.ToString("##.0######").Substring(1).PadRight(6, '0');

            return $"{resultLeft}.{resultRight}";
        }
    }
}
