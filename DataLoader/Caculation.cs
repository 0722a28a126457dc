/*
 * Turns lidar profiles into optical and particulate products. The public Caculate sorts profiles
 * by time and merges them in time and range when compression is configured. It then inverts each
 * profile's 532 and 355 nm range-corrected signals backward from a reference bin and sums the
 * extinction into optical depth from the ground. It keeps only the products whose flags were
 * requested, keyed by flag. NearIndex and ReferenceIndex take the blind and reference bins from
 * AlgrithmParams, and the overlap, boundary-layer and multi-wavelength code use them too, so
 * AlgrithmParams must be set before any of these runs.
 */
using System.Globalization;
using System.IO;
using PMTracerRemoter;

public enum ExtinctionCoefficientMethod { Fernald, Klett }

public enum ParticulateMatterMethod { Linear, HumidityCorrected }

/// <summary>
/// WholeProfile reads column products at the reference bin; FixedRange reads them at the bin
/// nearest AtmoTransmittanceRange, kept between the near and reference bins.
/// </summary>
public enum AtmoTransmittanceMode { WholeProfile, FixedRange }

/// <summary>
/// Each product has its own bit so a request can combine several; Caculate stores a product only
/// when its bit is set, and the result dictionary is keyed by single bits.
/// </summary>
[Flags]
public enum Algrithm
{
    RawData = 1 << 0, ExtCoeff = 1 << 1, AODProfile = 1 << 2, AtmoTrans = 1 << 3, MieScattering = 1 << 4,
    EAOD = 1 << 5, HorExtCoeff = 1 << 6, ExtCoeff_Alpha355 = 1 << 7, ExtCoeff_Alpha532 = 1 << 8, Visibility = 1 << 9,
    AtmoTrans_OneWay = 1 << 10, AtmoTrans_TwoWay = 1 << 11, AODSmooth = 1 << 12, AOD = 1 << 13, Visibility_Smooth = 1 << 14,
    AtmoTrans_OneWaySmooth = 1 << 15, AtmoTrans_TwoWaySmooth = 1 << 16, AtmoTrans532_OneWay = 1 << 17,
    AtmoTrans355_OneWay = 1 << 18, Temperature = 1 << 19, Pressure = 1 << 20, Humidity = 1 << 21, PM2P5 = 1 << 22,
    PM10 = 1 << 23, VisibilityScattering = 1 << 24
}

public partial class DataLoader
{
    private const double MolecularLidarRatio = 8 * Math.PI / 3;
    /// <summary>
    /// Products whose per-profile value Caculate replaces by a moving mean after all profiles are
    /// computed.
    /// </summary>
    private static readonly Algrithm[] Smoothed = { Algrithm.AODSmooth, Algrithm.Visibility_Smooth, Algrithm.AtmoTrans_OneWaySmooth, Algrithm.AtmoTrans_TwoWaySmooth };

    // After compression, when set; a smoothed product is the moving mean of its value over five profiles.
    public List<CaculatedData> Caculate(IEnumerable<LidarRawData> datas, Algrithm algrithms)
    {
        var results = Compress(datas.OrderBy(d => d.Time).ToList()).Select(d => Caculate(d, algrithms)).ToList();
        foreach (var smooth in Smoothed.Where(s => algrithms.HasFlag(s)))
        {
            // The unsmoothed values are copied first, so each mean uses original neighbours rather
            // than ones already smoothed in this loop; every smoothed product is a one-element
            // array, hence the [0].
            var plain = results.Select(r => r.Values[smooth][0]).ToList();
            for (int i = 0; i < results.Count; i++)
            {
                // A centred window of up to five profiles, cut at both ends: with 10 results, i =
                // 0 averages profiles 0 to 2, i = 5 averages 3 to 7, and i = 9 averages 7 to 9.
                int from = Math.Max(0, i - 2);
                results[i].Values[smooth] = new[] { plain.Skip(from).Take(Math.Min(results.Count - 1, i + 2) - from + 1).Average() };
            }
        }
        return results;
    }

    private CaculatedData Caculate(LidarRawData data, Algrithm algrithms)
    {
        double dr = data.BinSize;
        int n = data.Signal532.Length, near = NearIndex(data), reference = ReferenceIndex(data);
        // Example: AtmoTransmittanceRange 1000 with bins of 7.5 gives round(133.3) - 1 = 132, the
        // bin at 133 × 7.5 = 997.5; the clamp keeps it between the near and reference bins.
        int end = AtmoTransmittanceMode == AtmoTransmittanceMode.FixedRange
                      ? Math.Clamp((int)Math.Round(AtmoTransmittanceRange / dr) - 1, near, reference)
                      : reference;
        var rcs = RangeCorrectedSignal(data.Signal532, dr);
        // Only the 532 nm backscatter is kept, and both wavelengths use the same reference bin.
        var (alphaA532, betaA532) = Invert(rcs, dr, 532, reference);
        var (alphaA355, _) = Invert(RangeCorrectedSignal(data.Signal355, dr), dr, 355, reference);
        // Inversion yields aerosol extinction only; adding the molecular term gives total
        // extinction, used by optical depth, transmittance, Visibility and HorExtCoeff, while
        // EAOD, VisibilityScattering and the PM values use the aerosol part alone.
        var alpha532 = alphaA532.Select((a, i) => a + MolecularExtinction(i, dr, 532)).ToArray();
        var tau532 = OpticalDepth(alpha532, dr, near);
        // AOD and every transmittance are read at bin end, so they follow AtmoTransmittanceMode.
        double aod = tau532[end];
        double tau355 = OpticalDepth(alphaA355.Select((a, i) => a + MolecularExtinction(i, dr, 355)).ToArray(), dr, near)[end];
        // Humidity growth factor (1 - RH/100)^-0.5 with RH capped at 95: RH 75 gives 0.25^-0.5 =
        // 2, halving the PM values, and RH 95 or more gives about 4.47; Linear uses 1.
        double growth = ParticulateMatterMethod == ParticulateMatterMethod.HumidityCorrected ? Math.Pow(1 - Math.Min(data.Humidity, 95) / 100, -0.5) : 1;
        var result = new CaculatedData { Data = data };
        // Stores a product only when requested, though every product is still computed for each
        // profile.
        void Add(Algrithm algrithm, params double[] values)
        {
            // Scalars arrive as one-element arrays and are never blanked, because blanking needs
            // more than one value.
            if (algrithms.HasFlag(algrithm))
            {
                // Inside the blind range profiles are blanked unless diagnosing.
                result.Values[algrithm] = values.Select((v, i) => i < near && !Dignostic && values.Length > 1 ? double.NaN : v).ToArray();
            }
        }
        Add(Algrithm.RawData, rcs);
        Add(Algrithm.ExtCoeff, alpha532);
        Add(Algrithm.ExtCoeff_Alpha532, alphaA532);
        Add(Algrithm.ExtCoeff_Alpha355, alphaA355);
        Add(Algrithm.MieScattering, betaA532);
        Add(Algrithm.AODProfile, tau532);
        Add(Algrithm.AtmoTrans, tau532.Select(t => Math.Exp(-t)).ToArray());
        Add(Algrithm.AOD, aod);
        Add(Algrithm.AODSmooth, aod);
        Add(Algrithm.EAOD, OpticalDepth(alphaA532, dr, near)[end]);
        Add(Algrithm.AtmoTrans_OneWay, Math.Exp(-aod));
        Add(Algrithm.AtmoTrans_OneWaySmooth, Math.Exp(-aod));
        Add(Algrithm.AtmoTrans_TwoWay, Math.Exp(-2 * aod));
        Add(Algrithm.AtmoTrans_TwoWaySmooth, Math.Exp(-2 * aod));
        Add(Algrithm.AtmoTrans532_OneWay, Math.Exp(-aod));
        Add(Algrithm.AtmoTrans355_OneWay, Math.Exp(-tau355));
        // Example: a total extinction of 0.0004 at the near bin gives 3.912 / 0.0004 / 1000 ≈
        // 9.78.
        Add(Algrithm.Visibility, 3.912 / alpha532[near] / 1000);
        Add(Algrithm.Visibility_Smooth, 3.912 / alpha532[near] / 1000);
        Add(Algrithm.VisibilityScattering, 3.912 / alphaA532[near] / 1000);
        // Mean total extinction over bins near to end, both included.
        Add(Algrithm.HorExtCoeff, alpha532.Skip(near).Take(end - near + 1).Average());
        Add(Algrithm.PM2P5, AlgrithmParams.PM25Factor * alphaA532[near] / growth);
        Add(Algrithm.PM10, AlgrithmParams.PM10Factor * alphaA532[near] / growth);
        Add(Algrithm.Temperature, data.Temperature);
        Add(Algrithm.Pressure, data.Pressure);
        Add(Algrithm.Humidity, data.Humidity);
        return result;
    }

    // The first bin beyond the blind range; bin i lies at (i + 1) * BinSize.
    internal int NearIndex(LidarRawData data)
    {
        // Example: BlindRange 150 with bins of 7.5 gives 20, the bin at 21 × 7.5 = 157.5; the
        // upper clamp leaves at least one bin after it for ReferenceIndex.
        return Math.Clamp((int)Math.Floor(AlgrithmParams.BlindRange / data.BinSize), 0, data.Signal532.Length - 2);
    }

    internal int ReferenceIndex(LidarRawData data)
    {
        // The bin whose range is nearest ReferenceRange: 6000 with bins of 7.5 gives 800 - 1 =
        // 799, at 800 × 7.5 = 6000; it is kept at least one bin past the near bin and inside the
        // profile.
        return Math.Clamp((int)Math.Round(AlgrithmParams.ReferenceRange / data.BinSize) - 1, NearIndex(data) + 1, data.Signal532.Length - 1);
    }

    // The background is the mean of the far tenth of the profile.
    private static double[] RangeCorrectedSignal(double[] signal, double dr)
    {
        // Integer division picks the start: with 1000 bins, bins 900 to 999 are averaged.
        double background = signal.Skip(signal.Length * 9 / 10).Average();
        // Range is (i + 1) * dr, the same bin-to-range rule as NearIndex.
        return signal.Select((s, i) => (s - background) * Math.Pow((i + 1) * dr, 2)).ToArray();
    }

    private static double MolecularExtinction(int i, double dr, double waveLength)
    {
        // Scales with the inverse fourth power of wavelength and falls by a factor e every 8000 in
        // range; at 355 nm it is (532/355)^4 ≈ 5.04 times the 532 nm value.
        return 1.16e-5 * Math.Pow(532 / waveLength, 4) * Math.Exp(-(i + 1) * dr / 8000);
    }

    // Aerosol extinction and backscatter, integrated backward from the reference bin, where the air
    // is taken as clear. Fernald separates the molecules; Klett treats the air as one component.
    private (double[] Alpha, double[] Beta) Invert(double[] x, double dr, double waveLength, int reference)
    {
        bool fernald = ExtinctionCoefficientMethod == ExtinctionCoefficientMethod.Fernald;
        double s = AlgrithmParams.LidarRatio;
        var alpha = new double[x.Length];
        var beta = new double[x.Length];
        // The start at the reference bin is purely molecular: backscatter (extinction over
        // MolecularLidarRatio) for Fernald, extinction for Klett, matching what each branch
        // carries in total.
        double total = MolecularExtinction(reference, dr, waveLength) / (fernald ? MolecularLidarRatio : 1);
        // Each step fills bin i - 1 from bin i, so the loop must run downward, and bins from the
        // reference upward stay zero.
        for (int i = reference; i > 0; i--)
        {
            // At the reference bin the signal is the mean of up to 11 bins around it to damp
            // noise; Skip and Take trim the window near either end of the profile.
            double xi = i == reference ? x.Skip(reference - 5).Take(11).Average() : x[i];
            double m = MolecularExtinction(i - 1, dr, waveLength);
            if (fernald)
            {
                // Step factor built from the molecular extinction of both bins and the difference
                // between the aerosol and molecular lidar ratios.
                double a = Math.Exp((s - MolecularLidarRatio) * (m + MolecularExtinction(i, dr, waveLength)) / MolecularLidarRatio * dr);
                // Here total is the total backscatter: removing the molecular backscatter leaves
                // the aerosol part, which the lidar ratio turns into extinction.
                total = x[i - 1] * a / (xi / total + s * (xi + x[i - 1] * a) * dr);
                beta[i - 1] = total - m / MolecularLidarRatio;
                alpha[i - 1] = s * beta[i - 1];
            }
            else
            {
                // Klett carries total extinction: removing the molecular extinction leaves the
                // aerosol part, and the lidar ratio gives its backscatter.
                total = x[i - 1] / (xi / total + (xi + x[i - 1]) * dr);
                alpha[i - 1] = total - m;
                beta[i - 1] = alpha[i - 1] / s;
            }
        }
        return (alpha, beta);
    }

    // From the ground; inside the blind range the extinction of the near bin stands.
    private static double[] OpticalDepth(double[] alpha, double dr, int near)
    {
        double sum = 0;
        // The captured running sum is evaluated once, in order, by ToArray. With near 20, tau[19]
        // = 20 × alpha[20] × dr, as if the whole blind range had the near bin's extinction.
        return alpha.Select((a, i) => sum += alpha[Math.Max(i, near)] * dr).ToArray();
    }

    private List<LidarRawData> Compress(List<LidarRawData> datas)
    {
        var config = DataCompressionConfiguration;
        if (config == null || datas.Count == 0)
        {
            return datas;
        }
        // Original bins merged into each new bin: RangeResolution 30 over bins of 7.5 gives 4, and
        // anything rounding below 1 keeps the original bins.
        int cells = Math.Max(1, (int)Math.Round(config.RangeResolution / datas[0].BinSize));
        // Profiles fall into buckets of TimeResolution minutes counted in DateTime ticks; zero or
        // negative resolution uses one-tick buckets, so only identical times merge.
        long ticks = config.TimeResolution > 0 ? TimeSpan.FromMinutes(config.TimeResolution).Ticks : 1;
        // GroupBy keeps first-appearance order, so the sorted input stays sorted; metadata comes
        // from each group's first profile, and the bin size grows by the merge factor.
        return datas.GroupBy(d => d.Time.Ticks / ticks).Select(g => new LidarRawData
            {
                Time = g.First().Time,
                Location = g.First().Location,
                Heading = g.First().Heading,
                BinSize = g.First().BinSize * cells,
                Signal532 = Average(g.Select(d => d.Signal532).ToList(), cells),
                Signal355 = Average(g.Select(d => d.Signal355).ToList(), cells),
                Temperature = g.Average(d => d.Temperature),
                Pressure = g.Average(d => d.Pressure),
                Humidity = g.Average(d => d.Humidity),
                LaserEnergy = g.Average(d => d.LaserEnergy)
            }).ToList();
    }

    private static double[] Average(List<double[]> signals, int cells)
    {
        // The new length is the first profile's length divided by cells, dropping the remainder:
        // 1001 bins merged by 4 give 250. Each new bin is the group mean of each profile's mean
        // over its cells bins.
        return Enumerable.Range(0, signals[0].Length / cells).Select(i => signals.Average(s => s.Skip(i * cells).Take(cells).Average())).ToArray();
    }

    // ln RCS fitted by a line from twice to four times the blind range, where the overlap is
    // complete; O(r) = RCS / exp(fit), at most 1.
    public double[] CaculateOverlap(LidarRawData data)
    {
        var x = RangeCorrectedSignal(data.Signal532, data.BinSize);
        // Bins 2 × near + 1 and 4 × near + 3 lie at twice and four times the near bin's range;
        // with near 20 that is bins 41 to 83, cut back to the reference bin while keeping at least
        // three bins.
        int to = Math.Min(4 * NearIndex(data) + 3, ReferenceIndex(data)), from = Math.Min(2 * NearIndex(data) + 1, to - 2);
        // Only positive bins enter the fit because the logarithm needs them.
        var fit = Enumerable.Range(from, to - from + 1).Where(i => x[i] > 0).ToList();
        double mr = fit.Average(), my = fit.Average(i => Math.Log(x[i]));
        // Least-squares slope of ln RCS against bin index.
        double slope = fit.Sum(i => (i - mr) * (Math.Log(x[i]) - my)) / fit.Sum(i => (i - mr) * (i - mr));
        // Each bin's ratio to the extrapolated line, capped at 1; a bin with non-positive signal
        // gives 0 or less.
        return x.Select((v, i) => Math.Min(1, v / Math.Exp(my + slope * (i - mr)))).ToArray();
    }

    // The boundary layer top: where ln RCS falls steepest between the blind and the reference range.
    public double BoundaryLayerHeight(LidarRawData data)
    {
        var x = RangeCorrectedSignal(data.Signal532, data.BinSize);
        // Bins near + 3 to reference - 3, so the six-bin difference stays between the near and
        // reference bins; with near 20 and reference 799 that is bins 23 to 796.
        var bins = Enumerable.Range(NearIndex(data) + 3, Math.Max(0, ReferenceIndex(data) - NearIndex(data) - 5))
                             .Where(i => x[i - 3] > 0 && x[i + 3] > 0).ToList();
        // The most negative log ratio across six bins wins, and its range is (i + 1) × BinSize;
        // NaN when no bin has positive signal at both ends.
        return bins.Count == 0 ? double.NaN : (bins.MinBy(i => Math.Log(x[i + 3] / x[i - 3])) + 1) * data.BinSize;
    }

    // A row per profile and product: time, product, values.
    public static void WriteCsv(TextWriter writer, IEnumerable<CaculatedData> results)
    {
        foreach (var result in results)
        {
            foreach (var value in result.Values)
            {
                // Each Prepend goes in front, so the row reads time, product name, values; the
                // invariant culture keeps commas out of numbers, and blanked bins print as NaN.
                writer.WriteLine(string.Join(",", value.Value.Select(v => v.ToString(CultureInfo.InvariantCulture))
                                                            .Prepend(value.Key.ToString()).Prepend(result.Data.Time.ToString("yyyy-MM-dd HH:mm:ss"))));
            }
        }
    }
}
