/*
 * Solves the direct geodesic problem on an ellipsoid: given a start latitude and longitude, a
 * bearing in degrees and a distance in metres, it returns the end point in degrees. The start
 * latitude is converted to its reduced form, and series coefficients are built from the geodesic's
 * azimuth at the equator. The angular distance is then refined by iteration. Finally the end
 * latitude and the longitude difference are evaluated and the longitude is wrapped.
 */
using System;

internal static class Geodesic
{
    internal static (double LatDeg, double LonDeg) Direct(
        double lat,
        double lon,
        double bearingDeg,
        double distanceM)
    {
        const double b = 6356752.3142451793;
        double alpha1 = bearingDeg * Math.PI / 180.0;
        double phi1 = lat * Math.PI / 180.0;
        double lambda1 = lon * Math.PI / 180.0;

        // Tangent of the reduced latitude; cosU1 and sinU1 are recovered from it algebraically
        // rather than through an arctangent.
        double u1 = 0.9966471893352525 * Math.Tan(phi1);
        double cosU1 = 1.0 / Math.Sqrt(1.0 + u1 * u1);
        double sinU1 = u1 * cosU1;
        double sinAlpha1 = Math.Sin(alpha1);
        double cosAlpha1 = Math.Cos(alpha1);
        double sigma1 = Math.Atan2(u1, cosAlpha1);
        double sinAlpha = cosU1 * sinAlpha1;
        double cosSquaredAlpha = 1.0 - sinAlpha * sinAlpha;
        double uSquared = cosSquaredAlpha * (40680631590769.0 - b * b) / (b * b);
        double bigA = 1.0 + uSquared / 16384.0 * (4096.0 + uSquared * (-768.0 + uSquared * (320.0 - 175.0 * uSquared)));
        double bigB = uSquared / 1024.0 * (256.0 + uSquared * (-128.0 + uSquared * (74.0 - 47.0 * uSquared)));
        // First estimate of the angular distance on the auxiliary sphere, before any series
        // correction.
        double sigma = distanceM / (b * bigA);

        double previous;
        double twoSigmaM;
        double sinSigma;
        double cosSigma;
        double cos2SigmaM;
        // Repeats until successive estimates differ by no more than 1e-12 radians; each pass
        // rebuilds the midpoint term and correction from the previous sigma.
        do
        {
            previous = sigma;
            twoSigmaM = 2.0 * sigma1 + sigma;
            sinSigma = Math.Sin(sigma);
            cosSigma = Math.Cos(sigma);
            cos2SigmaM = Math.Cos(twoSigmaM);
            double deltaSigma = bigB * sinSigma * (
                cos2SigmaM + bigB / 4.0 * (
                    cosSigma * (-1.0 + 2.0 * cos2SigmaM * cos2SigmaM) -
                    bigB / 6.0 * cos2SigmaM *
                    (-3.0 + 4.0 * sinSigma * sinSigma) *
                    (-3.0 + 4.0 * cos2SigmaM * cos2SigmaM)));
            sigma = distanceM / (b * bigA) + deltaSigma;
        }
        while (Math.Abs(sigma - previous) > 1e-12);

        // Sine and cosine are taken again because the loop's values belong to the sigma before its
        // final update.
        sinSigma = Math.Sin(sigma);
        cosSigma = Math.Cos(sigma);
        double lat2 = Math.Atan2(
            sinU1 * cosSigma + cosU1 * sinSigma * cosAlpha1,
            0.9966471893352525 * Math.Sqrt(sinAlpha * sinAlpha + Math.Pow(sinU1 * sinSigma - cosU1 * cosSigma * cosAlpha1, 2.0)));
        double lambda = Math.Atan2(
            sinSigma * sinAlpha1,
            cosU1 * cosSigma - sinU1 * sinSigma * cosAlpha1);
        double c = 0.00020955066654671753 * cosSquaredAlpha * (4.0 + 0.0033528106647474805 * (4.0 - 3.0 * cosSquaredAlpha));
        double twoSigmaM2 = 2.0 * sigma1 + sigma;
        double l = lambda - (1.0 - c) * 0.0033528106647474805 * sinAlpha * (
            sigma + c * sinSigma * (
                Math.Cos(twoSigmaM2) +
                c * cosSigma * (-1.0 + 2.0 * Math.Pow(Math.Cos(twoSigmaM2), 2.0))));
        double longitude = (lambda1 + l) * 180.0 / Math.PI;
        // Wraps into [-180, 180): 190 gives (730 % 360) - 180 = -170, and -190 gives 350 - 180 =
        // 170.
        longitude = ((longitude + 540.0) % 360.0) - 180.0;
        return (lat2 * 180.0 / Math.PI, longitude);
    }
}
