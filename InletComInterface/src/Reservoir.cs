/*
 * Exposes a reservoir model to COM clients: plain interop structs come in, are turned into the
 * model's F# types, the model runs once, and its per-step output is reshaped into per-feature
 * arrays. Compute converts the transports first. It then converts the features and builds pathways
 * by looking up their source and destination ids among those features, and passes all three lists
 * in one request. The results are grouped by feature, whole day and direction, and right-direction
 * entries are shifted within the day by a fraction derived from the transport order.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

using ReservoirModel = Models.Inlet.Reservoir;

namespace InletComInterface
{
    /// <summary>
    /// One transport entry, converted one to one into the model's transport; the order of the array
    /// matters for the in-day offset computed in Compute.
    /// </summary>
    public struct Transport
    {
        public double volume;
        public Direction direction;
    };

    /// <summary>
    /// A volume tied to a date span; dates less than 0.01 apart are treated as a single occurrence
    /// by CreateDateSpan.
    /// </summary>
    public struct VolumeDateRange
    {
        public double volume;
        public double startDate;
        public double endDate;
    }

    /// <summary>
    /// FeatureType is an integer code translated by DetermineFeatureType, so an unknown code aborts
    /// the whole Compute call; any of the four range arrays may be null and then becomes an empty
    /// list.
    /// </summary>
    public struct Feature
    {
        public int id;
        public double InitialVolume;
        public int FeatureType;
        public VolumeDateRange[] eqilVolumes;
        public VolumeDateRange[] decay;
        public VolumeDateRange[] nourishment;
        public VolumeDateRange[] dreding;
    };

    public struct CouplingCoefficient
    {
        public double coef;
        public double startDate;
        public double endDate;
    };

    /// <summary>
    /// sourceFeature and destinationFeature must match some Feature.id passed in the same call,
    /// otherwise the F# Seq.find lookup throws KeyNotFoundException.
    /// </summary>
    public struct Pathway
    {
        public Direction direction;
        public int sourceFeature;
        public int destinationFeature;
        public CouplingCoefficient coefficient;
    };

    /// <summary>
    /// Parallel arrays: index i in every array describes the same day-and-direction group of this
    /// feature.
    /// </summary>
    public struct FeatureResult
    {
        public int id;
        public double[] Volume;
        public double[] QIn;
        public double[] QOut;
        public double[] Delta;
        public Direction[] Direction;
        public double[] Date;
    }

    /// <summary>
    /// The int base keeps Left as 0 and Right as 1 across the COM boundary.
    /// </summary>
    public enum Direction : int { Left, Right };

    [Guid("F2E7B6DA-CAE7-46B2-93C1-9B73845253D1")]
    public interface ReservoirInterface
    {
        FeatureResult[] Compute(
            double startDate,
            double endDate,
            double dt,
            Transport[] transport,
            Pathway[] paths,
            Feature[] features);
    }

    /// <summary>
    /// With ClassInterfaceType.None, COM clients reach this class only through ReservoirInterface.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("9449C2AA-5D3C-4CBA-AE9F-7B204B7802C1")]
    public class Reservoir : ReservoirInterface
    {
        /// <summary>
        /// Example: (10.0, 10.005) gives Once(10.0) and (10.0, 12.0) gives Range(10.0, 12.0);
        /// because of Math.Abs, reversed dates such as (12.0, 10.0) also give a Range, kept in that
        /// order.
        /// </summary>
        private ReservoirModel.DateSpan CreateDateSpan(double startDate, double endDate)
        {            
            /* If start date is the same as end date, then it's just one occurence */
            if (Math.Abs(endDate-startDate) < 0.01)
            {
                return ReservoirModel.DateSpan.NewOnce(startDate);
            }
            else
            {
                return ReservoirModel.DateSpan.NewRange(Tuple.Create(startDate, endDate));
            }
        }

        /// <summary>
        /// Accepted codes are 10 to 24 and 27; 25, 26 and anything else throw ApplicationException.
        /// </summary>
        private ReservoirModel.FeatureType DetermineFeatureType(int type)
        {
            switch (type)
            {
                case 10:
                    return ReservoirModel.FeatureType.QLeftIn;
                case 11:
                    return ReservoirModel.FeatureType.QRightIn;
                case 12:
                    return ReservoirModel.FeatureType.QLeftOut;
                case 13:
                    return ReservoirModel.FeatureType.QRightOut;
                case 14:
                    return ReservoirModel.FeatureType.AttachmentBar;
                case 15:
                    return ReservoirModel.FeatureType.Bay;
                case 16:
                    return ReservoirModel.FeatureType.BypassBar;                
                case 17:
                    return ReservoirModel.FeatureType.Channel;
                case 18:
                    return ReservoirModel.FeatureType.DepositionBasin;
                case 19:
                    return ReservoirModel.FeatureType.EbbShoal;
                case 20:
                    return ReservoirModel.FeatureType.FloodShoal;
                case 21:
                    return ReservoirModel.FeatureType.Impoundment;
                case 22:
                    return ReservoirModel.FeatureType.Offshore;
                case 23:
                    return ReservoirModel.FeatureType.Shore;
                case 24:
                    return ReservoirModel.FeatureType.Trap;
                case 27:
                    return ReservoirModel.FeatureType.User;

                default:
                    throw new ApplicationException("Invalid feature type");
            }
        }

        public FeatureResult[] Compute(
            double startDate,
            double endDate,
            double dt,
            [In] Transport[] transport,
            [In] Pathway[] paths,
            [In] Feature[] features)
        {
            
            // Deferred, so the projection reruns each time transports is enumerated: on the next
            // two lines and again when the request is built.
            var transports = transport.Select(t => new ReservoirModel.Transport(t.volume, (t.direction == Direction.Left) ? ReservoirModel.Direction.Left : ReservoirModel.Direction.Right));
            // leftCount is the length of the leading run of Left entries, and rightCount is the
            // run of Right entries right after it. For L,L,L,R,R,L this gives 3 and 2, and the
            // trailing L is ignored. In the result, each Right group's date is its day plus
            // leftCount / (leftCount + rightCount), so day 5 becomes 5.6, while Left groups keep
            // the whole day.
            var leftCount = transports.TakeWhile(t => t.Direction == ReservoirModel.Direction.Left).Count();
            var rightCount = transports.Skip(leftCount).TakeWhile(t => t.Direction == ReservoirModel.Direction.Right).Count();

            // Deferred query, so every SeqModule.Find below re-enumerates it and builds fresh
            // Feature objects. eqilVolumes, decay, nourishment and dreding become empty lists
            // when null.
            var currentFeatures = features.Select(ft =>
                            new ReservoirModel.Feature(
                                                        ft.id, 
                                                        ft.InitialVolume, 
                                                        DetermineFeatureType(ft.FeatureType),
                                                        ft.eqilVolumes == null ? Microsoft.FSharp.Collections.ListModule.Empty<ReservoirModel.VolumeDateRange>() : Microsoft.FSharp.Collections.ListModule.OfSeq(ft.eqilVolumes.Select(eq => new ReservoirModel.VolumeDateRange(CreateDateSpan(eq.startDate, eq.endDate), eq.volume))),
                                                        ft.decay == null ? Microsoft.FSharp.Collections.ListModule.Empty<ReservoirModel.VolumeDateRange>() : Microsoft.FSharp.Collections.ListModule.OfSeq(ft.decay.Select(d => new ReservoirModel.VolumeDateRange(CreateDateSpan(d.startDate, d.endDate), d.volume))),
                                                        ft.nourishment == null ? Microsoft.FSharp.Collections.ListModule.Empty<ReservoirModel.VolumeDateRange>() : Microsoft.FSharp.Collections.ListModule.OfSeq(ft.nourishment.Select(d => new ReservoirModel.VolumeDateRange(CreateDateSpan(d.startDate, d.endDate), d.volume))),
                                                        ft.dreding == null ? Microsoft.FSharp.Collections.ListModule.Empty<ReservoirModel.VolumeDateRange>() : Microsoft.FSharp.Collections.ListModule.OfSeq(ft.dreding.Select(d => new ReservoirModel.VolumeDateRange(CreateDateSpan(d.startDate, d.endDate), d.volume)))
                                                      )
                         );

            // Also deferred; ListModule.OfSeq in the request runs it. Each Find then re-enumerates
            // currentFeatures, so the features held by pathways are different objects from those
            // in the request's feature list, built from the same input.
            var currentPaths = paths.Select(pt => 
                new ReservoirModel.Pathway(
                                            (pt.direction == Direction.Left) ? ReservoirModel.Direction.Left : ReservoirModel.Direction.Right,
                                            Microsoft.FSharp.Collections.SeqModule.Find(Microsoft.FSharp.Core.FSharpFunc<ReservoirModel.Feature, bool>.FromConverter(ft => ft.Id == pt.sourceFeature), currentFeatures),
                                            Microsoft.FSharp.Collections.SeqModule.Find(Microsoft.FSharp.Core.FSharpFunc<ReservoirModel.Feature, bool>.FromConverter(ft => ft.Id == pt.destinationFeature), currentFeatures),
                                            new ReservoirModel.CouplingCoefficient(CreateDateSpan(pt.coefficient.startDate, pt.coefficient.endDate), pt.coefficient.coef)));

            // The three lists are materialized here in input order, which is when feature-type and
            // pathway lookup errors surface.
            var request = new ReservoirModel.ReservoirRequest(
                startDate, endDate, dt,
                Microsoft.FSharp.Collections.ListModule.OfSeq(currentFeatures),
                Microsoft.FSharp.Collections.ListModule.OfSeq(currentPaths),
                Microsoft.FSharp.Collections.ListModule.OfSeq(transports));

            // From its use below, each result item pairs a feature id with a sequence of (date,
            // direction, step) tuples. LINQ GroupBy keeps keys in order of first appearance, so
            // each FeatureResult lists its days and directions in the order the model produced
            // them, and features appear in the order of their first output step.
            var result = ReservoirModel.Compute(request);

            // Flattens the model's per-feature step results, then groups by feature, whole day
            // (Math.Floor of the date) and direction. The flows of all steps of one day and
            // direction are summed; Volume is the level after the group's last step.
            return result.SelectMany(r => r.Item2.Select(d => new { id = r.Item1, Date = d.Item1, Delta = d.Item3.Delta, Direction = d.Item2 == ReservoirModel.Direction.Left ? Direction.Left : Direction.Right, QIn = d.Item3.QIn, QOut = d.Item3.QOut, Volume = d.Item3.CurrentVolume }))
                    .GroupBy(r => new
                        {
                            r.id,
                            Date = Math.Floor(r.Date),
                            r.Direction
                        })
                    .Select(group => new
                    {
                        id = group.Key.id,
                        Date = group.Key.Date + (group.Key.Direction == Direction.Left ? 0.0 : (leftCount / ((float)leftCount + rightCount))),                        
                        Direction = group.Key.Direction,
                        Delta = group.Sum(d => d.Delta),
                        QIn = group.Sum(d => d.QIn),
                        QOut = group.Sum(d => d.QOut),
                        Volume = group.OrderBy(d => d.Date).Last().Volume
                    }).GroupBy(r => r.id)
                    .Select(gr =>
                        new FeatureResult
                        {
                            id = gr.Key,
                            Date = gr.Select(v => v.Date).ToArray(),
                            Direction = gr.Select(v => v.Direction).ToArray(),
                            Delta = gr.Select(d => d.Delta).ToArray(),
                            QIn = gr.Select(d => d.QIn).ToArray(),
                            QOut = gr.Select(d => d.QOut).ToArray(),
                            Volume = gr.Select(d => d.Volume).ToArray()
                        }).ToArray();
        }        
    }
}
