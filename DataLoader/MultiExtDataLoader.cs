/*
 * Reduces each profile to mean 355 and 532 nm aerosol extinction and their Angstrom exponent,
 * reusing the base DataLoader pipeline with its near and reference bins. RawDatas and the base
 * AlgrithmParams must be set before Caculate.
 */
using PMTracerRemoter;

namespace MultiWaveLengthExtDataLoader
{
    public class MultiExtResult
    {
        public DateTime Time { get; set; }
        public double Alpha355 { get; set; }
        public double Alpha532 { get; set; }
        public double AngstromExponent { get; set; }
    }

    // Per profile the mean aerosol extinction at 355 and 532 nm over the valid path, and the
    // Angstrom exponent between them.
    public class MultiExtDataLoader : DataLoader
    {
        public List<LidarRawData> RawDatas { get; set; }
        public bool UseDefaultMultiExtComputeParam { get; set; }

        public List<MultiExtResult> Caculate()
        {
            // Only the two aerosol extinction products are requested; profiles are still sorted
            // and compressed as in the base class.
            return Caculate(RawDatas, Algrithm.ExtCoeff_Alpha355 | Algrithm.ExtCoeff_Alpha532).Select(r =>
                {
                    // Bins near to reference - 1: the blanked blind range is skipped, and the
                    // reference bin, which the inversion leaves at zero, is left out.
                    int near = NearIndex(r.Data), count = ReferenceIndex(r.Data) - near;
                    double a355 = r.Values[Algrithm.ExtCoeff_Alpha355].Skip(near).Take(count).Average();
                    double a532 = r.Values[Algrithm.ExtCoeff_Alpha532].Skip(near).Take(count).Average();
                    // Example: means 0.2 and 0.1 give -ln 2 / ln(355/532) ≈ -0.693 / -0.405 ≈
                    // 1.71.
                    return new MultiExtResult
                        {
                            Time = r.Data.Time,
                            Alpha355 = a355,
                            Alpha532 = a532,
                            AngstromExponent = -Math.Log(a355 / a532) / Math.Log(355.0 / 532)
                        };
                }).ToList();
        }
    }
}
