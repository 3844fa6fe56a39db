/*
 * Holds the inlet reservoir model: record-like types with read-only properties, structural
 * equality, hashing and ordering, plus the static functions that step feature volumes through
 * time. Compute gives each transport rate a date, then for every rate hands
 * Utilities.Equation.Solve a pass function built on ComputeTimeStep, a net-flow function built on
 * VolumeChange, a starting step taken from the latest step in the same direction, and a
 * convergence test. Within a pass, FeatureInflow sums coefficient-weighted upstream outflows and
 * ComputeFeature or ComputeFeatureStep turns that inflow into a new FeatureStepVal. Step lists
 * pair feature ids with values, newest first, and helpers read them through LastFeatureResult.
 * Once every rate is solved, CollateSteps regroups the steps into one history per feature.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using StepList = Microsoft.FSharp.Collections.FSharpList<System.Tuple<int, Models.Inlet.Reservoir.FeatureStepVal>>;
using DirectionStep = System.Tuple<Models.Inlet.Reservoir.Direction, Microsoft.FSharp.Collections.FSharpList<System.Tuple<int, Models.Inlet.Reservoir.FeatureStepVal>>>;

namespace Models.Inlet
{
    public static partial class Reservoir
    {
        /// <summary>
        /// The record comparisons cast this enum to int, so Left (0) sorts before Right (1).
        /// </summary>
        [Serializable]
        public enum Direction
        {
            Left = 0,
            Right = 1,
        }

        /// <summary>
        /// Only the four Q types get special handling in FeatureInflow and ComputeFeature; every
        /// other type goes through ComputeFeatureStep.
        /// </summary>
        [Serializable]
        public enum FeatureType
        {
            /// <summary>
            /// A QLeftIn feature takes the transport volume only on Left steps, and a QRightIn
            /// feature only on Right steps.
            /// </summary>
            QLeftIn = 0,
            QRightIn = 1,
            /// <summary>
            /// The Out types accumulate their inflow as volume and report no outflow.
            /// </summary>
            QLeftOut = 2,
            QRightOut = 3,
            AttachmentBar = 4,
            Bay = 5,
            BypassBar = 6,
            Channel = 7,
            DepositionBasin = 8,
            EbbShoal = 9,
            FloodShoal = 10,
            Impoundment = 11,
            Offshore = 12,
            Shore = 13,
            Trap = 14,
            User = 15,
        }

        /// <summary>
        /// Ordered values compare directly. Only pairs involving NaN fall through to the comparer.
        /// </summary>
        private static int CompareValues(double x, double y, IComparer comp)
        {
            if (x < y) return -1;
            if (x > y) return 1;
            if (x == y) return 0;
            // The F# generic comparison decides only the unordered case, where one or both values
            // are NaN.
            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, x, y);
        }

        /// <summary>
        /// NaN is treated as equal to NaN here, unlike ==, so IEquatable equality holds for NaN
        /// fields.
        /// </summary>
        private static bool EqualValues(double x, double y)
        {
            // x != x is true only for NaN, so the first clause matches exactly when both values
            // are NaN.
            return (x != x && y != y) || x == y;
        }

        /// <summary>
        /// Routes a double through the F# generic hash, so the comparer passed to
        /// GetHashCode(IEqualityComparer) decides how each field hashes.
        /// </summary>
        private static int HashValue(IEqualityComparer comp, double value)
        {
            return LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, value);
        }

        /// <summary>
        /// Worked number: CombineHash(0, 5) = -1640531527 + 5 + 0 = -1640531522. The sum wraps on
        /// overflow in the default unchecked context.
        /// </summary>
        private static int CombineHash(int hash, int value)
        {
            // Each field is mixed into the running hash with shifts and a constant, so field order
            // changes the result.
            return -1640531527 + (value + ((hash << 6) + (hash >> 2)));
        }

        /// <summary>
        /// One boundary transport: a volume entering on one side. Compute dates it by its position
        /// in the request list, and FeatureInflow and the convergence test read its volume and
        /// direction.
        /// </summary>
        [Serializable]
        public sealed class Transport : IEquatable<Transport>, IStructuralEquatable, IComparable<Transport>, IComparable, IStructuralComparable
        {
            internal double inputVolume;
            internal Direction direction;

            public double InputVolume { get { return inputVolume; } }
            public Direction Direction { get { return direction; } }

            public Transport(double inputVolume, Direction direction)
            {
                this.inputVolume = inputVolume;
                this.direction = direction;
            }

            public int CompareTo(Transport obj)
            {
                return CompareTo(obj, LanguagePrimitives.GenericComparer);
            }

            public int CompareTo(object obj)
            {
                // The cast throws for an object of another type; a null argument reaches the typed
                // overload and compares as greater.
                return CompareTo((Transport)obj);
            }

            public int CompareTo(object obj, IComparer comp)
            {
                var other = (Transport)obj;
                // Any instance sorts after null.
                if (other == null) return 1;
                // Volume decides the order first, and direction breaks ties.
                int result = CompareValues(inputVolume, other.inputVolume, comp);
                if (result != 0) return result;
                return ((int)direction).CompareTo((int)other.direction);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                int hash = 0;
                // Direction is mixed in first and volume last, the reverse of the comparison
                // order; the hash still depends on both fields.
                hash = CombineHash(hash, (int)direction);
                hash = CombineHash(hash, HashValue(comp, inputVolume));
                return hash;
            }

            public override int GetHashCode()
            {
                // The default hash goes through the F# generic equality comparer, so it matches
                // what the structural overload gives for that comparer.
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                var other = obj as Transport;
                if (other == null) return false;
                // This comparer-based Equals uses ==, so a NaN volume never equals itself here,
                // unlike Equals(Transport).
                return inputVolume == other.inputVolume && direction == other.direction;
            }

            public bool Equals(Transport obj)
            {
                if (obj == null) return false;
                return EqualValues(inputVolume, obj.inputVolume) && direction == obj.direction;
            }

            public override bool Equals(object obj)
            {
                var other = obj as Transport;
                // Object equality routes to the typed Equals, so it uses the NaN-equal rule rather
                // than ==.
                if (other != null) return Equals(other);
                return false;
            }
        }

        /// <summary>
        /// One feature's result for one step: the inflow rate, the outflow, the volume after the
        /// step, and the net volume change. ComputeFeatureStep and ComputeFeature build these, and
        /// VolumeChange and LastFeatureFlow read them back.
        /// </summary>
        [Serializable]
        public sealed class FeatureStepVal : IEquatable<FeatureStepVal>, IStructuralEquatable, IComparable<FeatureStepVal>, IComparable, IStructuralComparable
        {
            internal double qIn;
            internal double qOut;
            internal double currentVolume;
            internal double delta;

            public double QIn { get { return qIn; } }
            public double QOut { get { return qOut; } }
            public double CurrentVolume { get { return currentVolume; } }
            public double Delta { get { return delta; } }

            /// <summary>
            /// Argument order is qIn, qOut, currentVolume, delta. ComputeFeatureStep passes (rate,
            /// rate + clamped - deltaV, volume, delta), so a swap here would silently exchange
            /// flows and volumes.
            /// </summary>
            public FeatureStepVal(double qIn, double qOut, double currentVolume, double delta)
            {
                this.qIn = qIn;
                this.qOut = qOut;
                this.currentVolume = currentVolume;
                this.delta = delta;
            }

            public int CompareTo(FeatureStepVal obj)
            {
                return CompareTo(obj, LanguagePrimitives.GenericComparer);
            }

            public int CompareTo(object obj)
            {
                return CompareTo((FeatureStepVal)obj);
            }

            public int CompareTo(object obj, IComparer comp)
            {
                var other = (FeatureStepVal)obj;
                if (other == null) return 1;
                // Fields are compared in declaration order, and the first difference decides.
                int result = CompareValues(qIn, other.qIn, comp);
                if (result != 0) return result;
                result = CompareValues(qOut, other.qOut, comp);
                if (result != 0) return result;
                result = CompareValues(currentVolume, other.currentVolume, comp);
                if (result != 0) return result;
                return CompareValues(delta, other.delta, comp);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                int hash = 0;
                // Fields are hashed in reverse declaration order, so swapping two values with the
                // same hash changes the result.
                hash = CombineHash(hash, HashValue(comp, delta));
                hash = CombineHash(hash, HashValue(comp, currentVolume));
                hash = CombineHash(hash, HashValue(comp, qOut));
                hash = CombineHash(hash, HashValue(comp, qIn));
                return hash;
            }

            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                var other = obj as FeatureStepVal;
                if (other == null) return false;
                // The comparer overload uses ==, so a NaN field makes two otherwise identical
                // values unequal here.
                return qIn == other.qIn && qOut == other.qOut && currentVolume == other.currentVolume && delta == other.delta;
            }

            public bool Equals(FeatureStepVal obj)
            {
                if (obj == null) return false;
                // The typed overload uses EqualValues, so NaN fields compare equal.
                return EqualValues(qIn, obj.qIn) && EqualValues(qOut, obj.qOut)
                    && EqualValues(currentVolume, obj.currentVolume) && EqualValues(delta, obj.delta);
            }

            public override bool Equals(object obj)
            {
                var other = obj as FeatureStepVal;
                if (other != null) return Equals(other);
                return false;
            }
        }

        /// <summary>
        /// A two-case union of one exact date (Once) or an inclusive date range (Range). The
        /// internal constructors keep subclasses in this assembly, and IsActive and the comparison
        /// code assume every instance is one of these two.
        /// </summary>
        [Serializable]
        public abstract class DateSpan : IEquatable<DateSpan>, IStructuralEquatable, IComparable<DateSpan>, IComparable, IStructuralComparable
        {
            internal DateSpan()
            {
            }

            /// <summary>
            /// Builds a single-date span; IsActive later matches it only by exact equality.
            /// </summary>
            public static DateSpan NewOnce(double item)
            {
                return new Once(item);
            }

            /// <summary>
            /// True for the single-date case.
            /// </summary>
            public bool IsOnce { get { return this is Once; } }

            /// Start, End
            public static DateSpan NewRange(Tuple<double, double> item)
            {
                // The tuple is stored as given. A range whose start is after its end is never
                // active in IsActive, because no date meets both bounds.
                return new Range(item);
            }

            /// <summary>
            /// True for the inclusive start–end case.
            /// </summary>
            public bool IsRange { get { return this is Range; } }

            /// <summary>
            /// Tag is 0 for Range and 1 for Once. CompareTo uses the tag first, so every Range
            /// sorts before every Once.
            /// </summary>
            public int Tag { get { return this is Once ? 1 : 0; } }

            public int CompareTo(DateSpan obj)
            {
                // The typed overload uses the F# generic comparer for the NaN fallback.
                return CompareTo(obj, LanguagePrimitives.GenericComparer);
            }

            public int CompareTo(object obj)
            {
                return CompareTo((DateSpan)obj);
            }

            public int CompareTo(object obj, IComparer comp)
            {
                var other = (DateSpan)obj;
                // Any span sorts after null.
                if (other == null) return 1;
                int thisTag = Tag;
                int otherTag = other.Tag;
                // Tags are equal beyond this point, so the casts to the same subclass cannot fail.
                if (thisTag != otherTag) return thisTag - otherTag;
                var range = this as Range;
                if (range != null)
                {
                    var otherRange = (Range)other;
                    // Ranges order by start, then by end: (1, 5) sorts before (2, 3) because 1 <
                    // 2.
                    int result = CompareValues(range.Item.Item1, otherRange.Item.Item1, comp);
                    if (result != 0) return result;
                    return CompareValues(range.Item.Item2, otherRange.Item.Item2, comp);
                }
                // Both spans are Once here, so their single dates decide the order.
                return CompareValues(((Once)this).Item, ((Once)other).Item, comp);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                var range = this as Range;
                if (range != null)
                {
                    int first = HashValue(comp, range.Item.Item1);
                    // Range hashes its two ends with a ×33 mix and seeds with tag 0, while Once
                    // seeds with 1.
                    return CombineHash(0, ((first << 5) + first) ^ HashValue(comp, range.Item.Item2));
                }
                // Once seeds with 1, so a Once and a Range with similar dates start from different
                // seeds.
                return CombineHash(1, HashValue(comp, ((Once)this).Item));
            }

            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                var other = obj as DateSpan;
                if (other == null) return false;
                // Spans of different cases are never equal.
                if (Tag != other.Tag) return false;
                var range = this as Range;
                if (range != null)
                {
                    var otherRange = (Range)other;
                    // The comparer overload compares both ends with ==.
                    return range.Item.Item1 == otherRange.Item.Item1 && range.Item.Item2 == otherRange.Item.Item2;
                }
                return ((Once)this).Item == ((Once)other).Item;
            }

            public bool Equals(DateSpan obj)
            {
                if (obj == null) return false;
                if (Tag != obj.Tag) return false;
                var range = this as Range;
                if (range != null)
                {
                    // Compares the two start–end tuples with F# structural equality in its ER
                    // mode.
                    return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(range.Item, ((Range)obj).Item);
                }
                // Single dates use the NaN-equal rule.
                return EqualValues(((Once)this).Item, ((Once)obj).Item);
            }

            public override bool Equals(object obj)
            {
                var other = obj as DateSpan;
                if (other != null) return Equals(other);
                return false;
            }

            /// <summary>
            /// An inclusive span from Item.Item1 to Item.Item2.
            /// </summary>
            [Serializable]
            public class Range : DateSpan
            {
                /// <summary>
                /// Readonly, so a span's dates cannot change after construction.
                /// </summary>
                internal readonly Tuple<double, double> item;

                internal Range(Tuple<double, double> item)
                {
                    this.item = item;
                }

                public Tuple<double, double> Item { get { return item; } }
            }

            /// <summary>
            /// A span that covers exactly one date.
            /// </summary>
            [Serializable]
            public class Once : DateSpan
            {
                internal readonly double item;

                internal Once(double item)
                {
                    this.item = item;
                }

                public double Item { get { return item; } }
            }
        }

        /// <summary>
        /// A volume attached to a date span. Features hold lists of these, and VolumeForDate
        /// returns the volume of the first entry whose span covers a date.
        /// </summary>
        [Serializable]
        public sealed class VolumeDateRange : IEquatable<VolumeDateRange>, IStructuralEquatable, IComparable<VolumeDateRange>, IComparable, IStructuralComparable
        {
            internal DateSpan active;
            internal double volume;

            public DateSpan Active { get { return active; } }
            public double Volume { get { return volume; } }

            public VolumeDateRange(DateSpan active, double volume)
            {
                this.active = active;
                this.volume = volume;
            }

            public int CompareTo(VolumeDateRange obj)
            {
                return CompareTo(obj, LanguagePrimitives.GenericComparer);
            }

            public int CompareTo(object obj)
            {
                return CompareTo((VolumeDateRange)obj);
            }

            public int CompareTo(object obj, IComparer comp)
            {
                var other = (VolumeDateRange)obj;
                if (other == null) return 1;
                // The span decides the order first, so entries sort by when they apply before by
                // how much.
                int result = active.CompareTo(other.active, comp);
                if (result != 0) return result;
                return CompareValues(volume, other.volume, comp);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                int hash = 0;
                // Volume is mixed in before the span's hash.
                hash = CombineHash(hash, HashValue(comp, volume));
                hash = CombineHash(hash, active.GetHashCode(comp));
                return hash;
            }

            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                var other = obj as VolumeDateRange;
                if (other == null) return false;
                // The comparer overload compares the volume with ==, unlike the typed Equals.
                return active.Equals(other.active, comp) && volume == other.volume;
            }

            public bool Equals(VolumeDateRange obj)
            {
                if (obj == null) return false;
                return active.Equals(obj.active) && EqualValues(volume, obj.volume);
            }

            public override bool Equals(object obj)
            {
                var other = obj as VolumeDateRange;
                if (other != null) return Equals(other);
                return false;
            }
        }

        /// <summary>
        /// A pathway weight that applies over a date span. FeatureInflow uses the pathway only on
        /// dates its span covers and multiplies the source's outflow by the coefficient.
        /// </summary>
        [Serializable]
        public sealed class CouplingCoefficient : IEquatable<CouplingCoefficient>, IStructuralEquatable, IComparable<CouplingCoefficient>, IComparable, IStructuralComparable
        {
            internal DateSpan active;
            internal double coefficient;

            public DateSpan Active { get { return active; } }
            public double Coefficient { get { return coefficient; } }

            public CouplingCoefficient(DateSpan active, double coefficient)
            {
                this.active = active;
                this.coefficient = coefficient;
            }

            public int CompareTo(CouplingCoefficient obj)
            {
                return CompareTo(obj, LanguagePrimitives.GenericComparer);
            }

            public int CompareTo(object obj)
            {
                return CompareTo((CouplingCoefficient)obj);
            }

            public int CompareTo(object obj, IComparer comp)
            {
                var other = (CouplingCoefficient)obj;
                if (other == null) return 1;
                // Span first, then coefficient value.
                int result = active.CompareTo(other.active, comp);
                if (result != 0) return result;
                return CompareValues(coefficient, other.coefficient, comp);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                int hash = 0;
                // Coefficient is mixed in before the span's hash.
                hash = CombineHash(hash, HashValue(comp, coefficient));
                hash = CombineHash(hash, active.GetHashCode(comp));
                return hash;
            }

            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                var other = obj as CouplingCoefficient;
                if (other == null) return false;
                return active.Equals(other.active, comp) && coefficient == other.coefficient;
            }

            public bool Equals(CouplingCoefficient obj)
            {
                if (obj == null) return false;
                return active.Equals(obj.active) && EqualValues(coefficient, obj.coefficient);
            }

            public override bool Equals(object obj)
            {
                var other = obj as CouplingCoefficient;
                if (other != null) return Equals(other);
                return false;
            }
        }

        /// <summary>
        /// One reservoir feature: an id, a starting volume, a type and four date-keyed volume
        /// lists. Every field takes part in equality and hashing.
        /// </summary>
        [Serializable]
        public sealed class Feature : IEquatable<Feature>, IStructuralEquatable, IComparable<Feature>, IComparable, IStructuralComparable
        {
            internal int id;
            internal double initialVolume;
            internal FeatureType featureType;
            /// <summary>
            /// Supplies the per-date volume that scales the inflow in ComputeFeatureStep.
            /// </summary>
            internal FSharpList<VolumeDateRange> activeDates;
            /// <summary>
            /// Read by ComputeFeatureStep, where it is capped at the adjusted volume before being
            /// removed.
            /// </summary>
            internal FSharpList<VolumeDateRange> decay;
            /// <summary>
            /// Added to the volume and delta in ComputeFeatureStep, then taken back out in
            /// VolumeChange.
            /// </summary>
            internal FSharpList<VolumeDateRange> nourishment;
            /// <summary>
            /// Removed from volume and delta in ComputeFeatureStep, then added back in
            /// VolumeChange.
            /// </summary>
            internal FSharpList<VolumeDateRange> dredging;

            public int Id { get { return id; } }
            public double InitialVolume { get { return initialVolume; } }
            public FeatureType FeatureType { get { return featureType; } }
            public FSharpList<VolumeDateRange> ActiveDates { get { return activeDates; } }
            public FSharpList<VolumeDateRange> Decay { get { return decay; } }
            public FSharpList<VolumeDateRange> Nourishment { get { return nourishment; } }
            public FSharpList<VolumeDateRange> Dredging { get { return dredging; } }

            public Feature(int id, double initialVolume, FeatureType featureType, FSharpList<VolumeDateRange> activeDates,
                FSharpList<VolumeDateRange> decay, FSharpList<VolumeDateRange> nourishment, FSharpList<VolumeDateRange> dredging)
            {
                this.id = id;
                this.initialVolume = initialVolume;
                this.featureType = featureType;
                this.activeDates = activeDates;
                this.decay = decay;
                this.nourishment = nourishment;
                this.dredging = dredging;
            }

            public int CompareTo(Feature obj)
            {
                return CompareTo(obj, LanguagePrimitives.GenericComparer);
            }

            public int CompareTo(object obj)
            {
                return CompareTo((Feature)obj);
            }

            public int CompareTo(object obj, IComparer comp)
            {
                var other = (Feature)obj;
                if (other == null) return 1;
                // Id decides the order first, so features sort mainly by id.
                int result = id.CompareTo(other.id);
                if (result != 0) return result;
                result = CompareValues(initialVolume, other.initialVolume, comp);
                if (result != 0) return result;
                result = ((int)featureType).CompareTo((int)other.featureType);
                if (result != 0) return result;
                // The lists compare element by element through their own structural comparison.
                result = activeDates.CompareTo(other.activeDates, comp);
                if (result != 0) return result;
                result = decay.CompareTo(other.decay, comp);
                if (result != 0) return result;
                result = nourishment.CompareTo(other.nourishment, comp);
                if (result != 0) return result;
                return dredging.CompareTo(other.dredging, comp);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                int hash = 0;
                // Fields are mixed from last to first.
                hash = CombineHash(hash, dredging.GetHashCode(comp));
                hash = CombineHash(hash, nourishment.GetHashCode(comp));
                hash = CombineHash(hash, decay.GetHashCode(comp));
                hash = CombineHash(hash, activeDates.GetHashCode(comp));
                hash = CombineHash(hash, (int)featureType);
                hash = CombineHash(hash, HashValue(comp, initialVolume));
                hash = CombineHash(hash, id);
                return hash;
            }

            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// FeatureInflow matches a pathway's destination through this overload, so the
            /// destination has to equal the feature in every field, including all four lists, not
            /// just share its id.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                var other = obj as Feature;
                if (other == null) return false;
                return id == other.id
                    && initialVolume == other.initialVolume
                    && featureType == other.featureType
                    && activeDates.Equals(other.activeDates, comp)
                    && decay.Equals(other.decay, comp)
                    && nourishment.Equals(other.nourishment, comp)
                    && dredging.Equals(other.dredging, comp);
            }

            public bool Equals(Feature obj)
            {
                if (obj == null) return false;
                // The typed overload compares the lists with F# structural equality in its ER mode
                // and the volume with the NaN-equal rule.
                return id == obj.id
                    && EqualValues(initialVolume, obj.initialVolume)
                    && featureType == obj.featureType
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(activeDates, obj.activeDates)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(decay, obj.decay)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(nourishment, obj.nourishment)
                    && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(dredging, obj.dredging);
            }

            public override bool Equals(object obj)
            {
                var other = obj as Feature;
                if (other != null) return Equals(other);
                return false;
            }
        }

        /// <summary>
        /// A directed link from a source feature to a destination feature for one transport
        /// direction, weighted by a dated coefficient. FeatureInflow reads only the source's Id and
        /// matches the destination structurally.
        /// </summary>
        [Serializable]
        public sealed class Pathway : IEquatable<Pathway>, IStructuralEquatable, IComparable<Pathway>, IComparable, IStructuralComparable
        {
            internal Direction direction;
            /// <summary>
            /// Only its Id is read when flows are summed; the rest of the object matters only for
            /// equality and ordering.
            /// </summary>
            internal Feature sourceFeature;
            internal Feature destinationFeature;
            internal CouplingCoefficient coefficient;

            public Direction Direction { get { return direction; } }
            public Feature SourceFeature { get { return sourceFeature; } }
            public Feature DestinationFeature { get { return destinationFeature; } }
            public CouplingCoefficient Coefficient { get { return coefficient; } }

            public Pathway(Direction direction, Feature sourceFeature, Feature destinationFeature, CouplingCoefficient coefficient)
            {
                this.direction = direction;
                this.sourceFeature = sourceFeature;
                this.destinationFeature = destinationFeature;
                this.coefficient = coefficient;
            }

            public int CompareTo(Pathway obj)
            {
                return CompareTo(obj, LanguagePrimitives.GenericComparer);
            }

            public int CompareTo(object obj)
            {
                return CompareTo((Pathway)obj);
            }

            public int CompareTo(object obj, IComparer comp)
            {
                var other = (Pathway)obj;
                if (other == null) return 1;
                // Direction decides the order first, then source, destination and coefficient.
                int result = ((int)direction).CompareTo((int)other.direction);
                if (result != 0) return result;
                result = sourceFeature.CompareTo(other.sourceFeature, comp);
                if (result != 0) return result;
                result = destinationFeature.CompareTo(other.destinationFeature, comp);
                if (result != 0) return result;
                return coefficient.CompareTo(other.coefficient, comp);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                int hash = 0;
                hash = CombineHash(hash, coefficient.GetHashCode(comp));
                hash = CombineHash(hash, destinationFeature.GetHashCode(comp));
                hash = CombineHash(hash, sourceFeature.GetHashCode(comp));
                hash = CombineHash(hash, (int)direction);
                return hash;
            }

            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                var other = obj as Pathway;
                if (other == null) return false;
                // Source and destination compare structurally through the comparer overloads, so
                // whole features are compared.
                return direction == other.direction
                    && sourceFeature.Equals(other.sourceFeature, comp)
                    && destinationFeature.Equals(other.destinationFeature, comp)
                    && coefficient.Equals(other.coefficient, comp);
            }

            public bool Equals(Pathway obj)
            {
                if (obj == null) return false;
                // The typed overload calls the typed Equals of each member, so NaN values compare
                // equal.
                return direction == obj.direction
                    && sourceFeature.Equals(obj.sourceFeature)
                    && destinationFeature.Equals(obj.destinationFeature)
                    && coefficient.Equals(obj.coefficient);
            }

            public override bool Equals(object obj)
            {
                var other = obj as Pathway;
                if (other != null) return Equals(other);
                return false;
            }
        }

        /// <summary>
        /// The bundle Compute reads: date range, step length and the three input lists. It exposes
        /// no properties, so only code in this assembly reads its fields.
        /// </summary>
        [Serializable]
        public class ReservoirRequest
        {
            /// <summary>
            /// Each entry becomes one time step, in list order.
            /// </summary>
            internal FSharpList<Transport> transport;
            internal double startDate;
            internal FSharpList<Pathway> paths;
            internal FSharpList<Feature> features;
            internal double endDate;
            /// <summary>
            /// Spacing between consecutive transport dates in Compute and the dt passed down to
            /// each feature step.
            /// </summary>
            internal double dt;

            /// <summary>
            /// Parameter order (features, paths, transport) differs from field declaration order;
            /// the COM layer passes them in this order.
            /// </summary>
            public ReservoirRequest(double startDate, double endDate, double dt, FSharpList<Feature> features, FSharpList<Pathway> paths, FSharpList<Transport> transport)
            {
                this.startDate = startDate;
                this.endDate = endDate;
                this.dt = dt;
                this.features = features;
                this.paths = paths;
                this.transport = transport;
            }
        }

        /// <summary>
        /// A Once span matches only an exactly equal date. A Range includes both its ends.
        /// </summary>
        public static bool IsActive(DateSpan span, double date)
        {
            // A null span falls through to the cast below and fails when range.Item is read.
            var once = span as DateSpan.Once;
            if (once != null)
            {
                // Exact double equality. Dates built as ndx * dt + startDate can carry rounding: 3
                // * 0.1 gives 0.30000000000000004, which does not match Once(0.3).
                return date == once.Item;
            }
            // Any span that is not Once is taken to be Range.
            var range = (DateSpan.Range)span;
            // Both ends are inclusive: Range(2, 4) is active on 2, 3 and 4.
            return range.Item.Item1 <= date && date <= range.Item.Item2;
        }

        /// <summary>
        /// This returns the first match, which is the newest entry because results are consed to
        /// the front.
        /// </summary>
        public static FSharpOption<TValue> LastFeatureResult<TId, TValue>(TId featureId, FSharpList<Tuple<TId, TValue>> featureResults)
        {
            foreach (var item in featureResults)
            {
                // Ids compare with F# generic equality, so the method works for any id type.
                if (LanguagePrimitives.HashCompare.GenericEqualityIntrinsic(item.Item1, featureId))
                {
                    return FSharpOption<TValue>.Some(item.Item2);
                }
            }
            // At runtime FSharpOption None is null, which is why callers test the result against
            // null.
            return FSharpOption<TValue>.None;
        }

        /// <summary>
        /// The volume of the first entry active on the date, or zero when none covers it.
        /// </summary>
        public static double VolumeForDate(double date, FSharpList<VolumeDateRange> ranges)
        {
            // Entries are checked in list order, so where spans overlap the earlier entry wins.
            foreach (var range in ranges)
            {
                if (IsActive(range.Active, date))
                {
                    return range.Volume;
                }
            }
            // Callers treat zero as no nourishment, decay or dredging; in ComputeFeatureStep it
            // also becomes the divisor for fac.
            return 0d;
        }

        /// <summary>
        /// The newest outflow of the feature, found as LastFeatureResult finds it. A feature with
        /// no result yet contributes no flow.
        /// </summary>
        internal static double LastFeatureFlow(StepList featResults, int featureId)
        {
            // Reads the newest entry for the id in the step list given, which in ComputeTimeStep
            // is the pass in progress.
            var last = LastFeatureResult(featureId, featResults);
            return last != null ? last.Value.QOut : 0d;
        }

        /// <summary>
        /// Returns the inflow a feature receives for one step. Q-In features take the boundary
        /// transport directly; every other feature sums coefficient × latest outflow over the
        /// active pathways that end at it.
        /// </summary>
        internal static double FeatureInflow(FSharpList<Pathway> pathways, double date, Transport rate, Feature feature, StepList featResults)
        {
            switch (feature.FeatureType)
            {
                // Boundary inputs take the transport volume only when the direction matches their
                // side. Otherwise they get zero, whatever pathways point at them.
                case FeatureType.QLeftIn:
                    if (rate.Direction == Direction.Left) return rate.InputVolume;
                    if (rate.Direction == Direction.Right) return 0d;
                    // Only a Direction value outside Left and Right reaches this break and falls
                    // through to the pathway sum.
                    break;
                case FeatureType.QRightIn:
                    if (rate.Direction == Direction.Left) return 0d;
                    if (rate.Direction == Direction.Right) return rate.InputVolume;
                    break;
            }

            // Only pathways that are active on this date, end at this feature and carry the same
            // direction as the current rate contribute.
            var activePaths = ListModule.Filter(
                FSharpFunc<Pathway, bool>.FromConverter(path =>
                    IsActive(path.Coefficient.Active, date)
                    && path.DestinationFeature.Equals(feature, LanguagePrimitives.GenericEqualityComparer)
                    && path.Direction == rate.Direction),
                pathways);

            // With no matching active pathway the inflow stays zero.
            double acc = 0d;
            foreach (var pw in activePaths)
            {
                // Inflow is the coefficient-weighted sum of the sources' latest flows. Source
                // features not yet computed in this pass use whatever the current results hold for
                // them.
                acc = acc + pw.Coefficient.Coefficient * LastFeatureFlow(featResults, pw.SourceFeature.Id);
            }
            // Example: two paths with coefficients 0.4 and 0.6 and source outflows 10 and 5 give
            // 0.4 × 10 + 0.6 × 5 = 7.
            return acc;
        }

        /// <summary>
        /// Turns one feature's inflow into a step result. It picks a starting inflow and volume,
        /// applies the semi-implicit update, then adds nourishment and removes decay and dredging.
        /// TStep is read only for IsEmpty on lastStepByDir.
        /// </summary>
        internal static Tuple<int, FeatureStepVal> ComputeFeatureStep<TStep>(double dt, double date, Feature feature, StepList curIter,
            FSharpList<TStep> lastStepByDir, StepList lastStepByTime, double rate)
        {
            Tuple<double, double> start;
            // With no earlier step in this direction, the start volume comes from the initial
            // volume or the latest step in time. The inflow is averaged with the previous iterate
            // once one exists.
            if (lastStepByDir.IsEmpty)
            {
                if (curIter.IsEmpty)
                {
                    // With no history at all, the raw rate is used unaveraged and the volume
                    // starts from the feature's initial volume.
                    start = new Tuple<double, double>(rate, feature.InitialVolume);
                }
                else
                {
                    // Reads this feature's entry from the iterate in progress.
                    var current = LastFeatureResult(feature.Id, curIter);
                    // On the first pass of an iteration this feature has no entry yet, so the new
                    // rate stands in and the average is just the rate.
                    double qIn = current != null ? current.Value.QIn : rate;
                    double averagedQIn = (qIn + rate) / 2d;
                    // Reads the newest step in time, which may belong to the other direction.
                    var lastTime = LastFeatureResult(feature.Id, lastStepByTime);
                    // Volume carries over from the latest step in time whatever its direction. The
                    // initial volume is used only if that step lacks this feature.
                    start = lastTime != null ? new Tuple<double, double>(averagedQIn, lastTime.Value.CurrentVolume)
                        : new Tuple<double, double>(averagedQIn, feature.InitialVolume);
                }
            }
            else
            {
                // This branch needs entries for this feature in both lists. .Value on a None
                // option throws, so a direction with history must already have a result for every
                // feature.
                var lastTime = LastFeatureResult(feature.Id, lastStepByTime);
                // A missing entry here makes cur.Value throw.
                var cur = LastFeatureResult(feature.Id, curIter);
                // The mean of the previous iterate's inflow and the new inflow damps oscillation
                // between solver passes.
                start = new Tuple<double, double>((cur.Value.QIn + rate) / 2d, lastTime.Value.CurrentVolume);
            }

            // The averaged or raw inflow used by the update; the returned QIn is still the
            // unaveraged rate.
            double curQIn = start.Item1;
            // Volume before this step.
            double curVolume = start.Item2;

            // Writes the id, inflow and dt to the console on every feature step.
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1:F6} {2:F6}", feature.Id, curQIn, dt));
            // fac is half the inflow over the feature's active-date volume for this date. With
            // inflow 10 and volume 100, fac = 0.05. If no active-date entry covers the date and
            // VolumeForDate gives zero, fac is infinite or NaN.
            double fac = curQIn / (2d * VolumeForDate(date, feature.ActiveDates));
            // This is a semi-implicit update: (Q + V(1 - fac)) / (1 + fac). With Q = 10, V = 50,
            // fac = 0.05 it gives (10 + 47.5) / 1.05 ≈ 54.76.
            double adjusted = (curQIn + curVolume * (1d - fac)) / (1d + fac);
            // Logs fac and the adjusted volume for each step.
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "fac = {0:F6} vol = {1:F6}", fac, adjusted));

            double nourishment = VolumeForDate(date, feature.Nourishment);
            // Raw decay for the date, before the cap against the adjusted volume.
            double decay = VolumeForDate(date, feature.Decay);
            // Decay is limited to the adjusted volume, so a large decay value removes no more than
            // the feature holds.
            double clamped = decay < adjusted ? decay : adjusted;
            // Dredging is not capped, so volume can go below zero.
            double dredging = VolumeForDate(date, feature.Dredging);
            // Change from the update alone, before nourishment, decay and dredging.
            double deltaV = adjusted - curVolume;
            // Continuing the example with adjusted 54.76 and start volume 50: deltaV = 4.76. With
            // decay 2, dredging 1 and no nourishment, volume = 54.76 - 2 - 1 = 51.76 and delta =
            // 1.76. A rate of 10 then gives outflow 10 + 2 - 4.76 = 7.24.
            double volume = adjusted + nourishment - clamped - dredging;
            double delta = deltaV + nourishment - clamped - dredging;

            // The outflow balances the step. Outflow = inflow + decay removed - volume gained, so
            // inflow - outflow equals deltaV minus decay. Nourishment and dredging are left out of
            // the outflow and only move volume and delta.
            return new Tuple<int, FeatureStepVal>(feature.Id, new FeatureStepVal(rate, rate + clamped - deltaV, volume, delta));
        }

        /// <summary>
        /// Dispatches by feature type. Q-In and Q-Out features get fixed rules, and every other
        /// type goes to ComputeFeatureStep.
        /// </summary>
        internal static Tuple<int, FeatureStepVal> ComputeFeature<TStep>(double dt, double date, Feature feature, StepList curIter,
            FSharpList<TStep> lastStepByDir, StepList lastStepByTime, Direction direction, double rate)
        {
            switch (feature.FeatureType)
            {
                case FeatureType.QLeftIn:
                case FeatureType.QRightIn:
                    if (direction == Direction.Left || direction == Direction.Right)
                    {
                        // Source features pass the boundary rate through and hold no volume.
                        return new Tuple<int, FeatureStepVal>(feature.Id, new FeatureStepVal(rate, rate, 0d, 0d));
                    }
                    // Only a Direction value outside Left and Right reaches this break; it then
                    // goes through ComputeFeatureStep.
                    break;
                case FeatureType.QLeftOut:
                case FeatureType.QRightOut:
                    // The newest step in time may be of either direction, so an Out feature
                    // accumulates across both.
                    var lastTime = LastFeatureResult(feature.Id, lastStepByTime);
                    if (lastTime != null)
                    {
                        // Outflow features only collect volume. Each step adds the inflow to the
                        // stored volume, and there is no outflow.
                        return new Tuple<int, FeatureStepVal>(feature.Id, new FeatureStepVal(rate, 0d, rate + lastTime.Value.CurrentVolume, rate));
                    }
                    // With no earlier step the volume starts at the inflow itself.
                    return new Tuple<int, FeatureStepVal>(feature.Id, new FeatureStepVal(rate, 0d, rate, rate));
            }
            // Every other type, plus Q-In under an out-of-range direction, goes through the
            // general update.
            return ComputeFeatureStep(dt, date, feature, curIter, lastStepByDir, lastStepByTime, rate);
        }

        /// <summary>
        /// Runs one solver pass for a single rate and date: each feature gets its inflow and a new
        /// step value, and its entry in the working list is replaced. The result is tagged with the
        /// rate's direction.
        /// </summary>
        public static DirectionStep ComputeTimeStep<TLastDir, TStep, TLastTime, TCurrent>(FSharpList<Feature> features, FSharpList<Pathway> pathways,
            double dt, double date, Transport rate, TLastDir lastStepByDirDirection, FSharpList<TStep> lastStepByDir,
            TLastTime lastStepByTimeDirection, StepList lastStepByTime, TCurrent curIterDirection, StepList curIter)
        {
            // Starts from curIter, so features not yet recomputed in this pass keep their values
            // from the previous iterate.
            var results = curIter;
            // Features are solved in list order, so an upstream feature should come before its
            // destinations for its new flow to be used within the same pass.
            foreach (var feat in features)
            {
                // Reads the working list, which already holds this pass's results for features
                // handled earlier in the loop.
                double inflow = FeatureInflow(pathways, date, rate, feat, results);
                // The working list also serves as curIter, so ComputeFeatureStep averages against
                // this pass's entry where one exists.
                var itemAtFeat = ComputeFeature(dt, date, feat, results, lastStepByDir, lastStepByTime, rate.Direction, inflow);
                // The feature's old entry is removed before the new one is consed on, so each id
                // appears at most once in the results.
                var filtResults = ListModule.Filter(
                    FSharpFunc<Tuple<int, FeatureStepVal>, bool>.FromConverter(result => result.Item1 != feat.Id),
                    results);
                // The new entry goes to the front, so LastFeatureResult finds it first.
                results = StepList.Cons(itemAtFeat, filtResults);
            }
            // Tagged with the rate's direction, so Compute can later find the last step for each
            // direction.
            return new DirectionStep(rate.Direction, results);
        }

        /// <summary>
        /// Sums the feature deltas of one iterate with nourishment taken out and dredging put back.
        /// Compute's convergence test checks this against the transport volume. TDirection is not
        /// read.
        /// </summary>
        public static double VolumeChange<TDirection>(FSharpList<Feature> features, double date, TDirection stepDirection, StepList step)
        {
            // Starts at zero, so an empty step gives zero net change.
            double net = 0d;
            foreach (var item in step)
            {
                int id = item.Item1;
                // ListModule.Find throws if a result id has no matching feature.
                var feature = ListModule.Find(FSharpFunc<Feature, bool>.FromConverter(f => f.Id == id), features);
                // Looked up for the same date the step used, so these cancel the amounts
                // ComputeFeatureStep applied.
                double nourishment = VolumeForDate(date, feature.Nourishment);
                double dredging = VolumeForDate(date, feature.Dredging);
                // Nourishment is removed and dredging added back, so the net is the natural volume
                // change the solver compares against the input volume.
                net = net + item.Item2.Delta + dredging - nourishment;
            }
            // Example: delta 1.76 with dredging 1 and no nourishment adds 1.76 + 1 - 0 = 2.76,
            // which is deltaV minus the capped decay.
            return net;
        }

        /// <summary>
        /// Each step's value is prepended to its feature's history. Features absent from stepVal
        /// are dropped from the result, and the output order of features is the reverse of stepVal.
        /// </summary>
        internal static FSharpList<Tuple<TId, FSharpList<Tuple<TDate, TDirection, TValue>>>> CollateSteps<TId, TValue, TDirection, TDate>(
            FSharpList<Tuple<TId, TValue>> stepVal, TDirection dir, TDate date,
            FSharpList<Tuple<TId, FSharpList<Tuple<TDate, TDirection, TValue>>>> collate)
        {
            // A new list is built on each call; features are taken from collate only when stepVal
            // mentions them.
            var acc = FSharpList<Tuple<TId, FSharpList<Tuple<TDate, TDirection, TValue>>>>.Empty;
            foreach (var item in stepVal)
            {
                TId featId = item.Item1;
                // Finds the feature's history so far by id using F# generic equality.
                var existing = ListModule.TryFind(
                    FSharpFunc<Tuple<TId, FSharpList<Tuple<TDate, TDirection, TValue>>>, bool>.FromConverter(
                        candidate => LanguagePrimitives.HashCompare.GenericEqualityIntrinsic(candidate.Item1, featId)),
                    collate);
                // Stores the date, the direction and the step value together.
                var value = new Tuple<TDate, TDirection, TValue>(date, dir, item.Item2);
                Tuple<TId, FSharpList<Tuple<TDate, TDirection, TValue>>> collated;
                if (existing != null)
                {
                    // Prepends the new entry. Compute passes steps newest first, so by the end
                    // each history runs oldest first.
                    collated = new Tuple<TId, FSharpList<Tuple<TDate, TDirection, TValue>>>(
                        existing.Value.Item1,
                        FSharpList<Tuple<TDate, TDirection, TValue>>.Cons(value, existing.Value.Item2));
                }
                else
                {
                    // A feature seen for the first time starts a one-entry history.
                    collated = new Tuple<TId, FSharpList<Tuple<TDate, TDirection, TValue>>>(
                        featId,
                        FSharpList<Tuple<TDate, TDirection, TValue>>.Cons(value, FSharpList<Tuple<TDate, TDirection, TValue>>.Empty));
                }
                // Consing onto acc reverses the feature order compared with stepVal.
                acc = FSharpList<Tuple<TId, FSharpList<Tuple<TDate, TDirection, TValue>>>>.Cons(collated, acc);
            }
            return acc;
        }

        /// Compute a reservoir according to the request
        public static FSharpList<Tuple<int, FSharpList<Tuple<double, Direction, FeatureStepVal>>>> Compute(ReservoirRequest request)
        {
            // Each transport is paired with its date before any solving starts.
            var rateList = new List<Tuple<double, Transport>>();
            int ndx = 0;
            foreach (var transport in request.transport)
            {
                // Each transport rate gets the date startDate + index * dt. With start 0 and dt
                // 0.5, the third rate falls on 1.0.
                rateList.Add(new Tuple<double, Transport>(ndx * request.dt + request.startDate, transport));
                // The index counts from zero, so the first rate falls on startDate.
                ndx++;
            }
            var rates = ListModule.OfSeq(rateList);

            // Feature count passed to the solver as its last two arguments.
            int featureCount = request.features.Length;

            // One solved DirectionStep per rate, newest first.
            var collate = FSharpList<DirectionStep>.Empty;
            foreach (var entry in rates)
            {
                // The date of this rate, used for the active-span checks of every feature this
                // step.
                double date = entry.Item1;
                Transport rate = entry.Item2;

                // The starting point is the last solved step with the same direction. If there is
                // none, an empty Left step is used, and ComputeFeatureStep treats it as having no
                // history.
                var stepsOption = ListModule.TryFind<DirectionStep>(
                    FSharpFunc<DirectionStep, bool>.FromConverter(step => rate.Direction == step.Item1),
                    collate);
                // The last step in the same direction is both the solver's starting iterate and
                // the history ComputeFeatureStep checks.
                var steps = stepsOption != null ? stepsOption.Value : new DirectionStep(Direction.Left, StepList.Empty);

                // An iterate counts as converged when the net volume change is within 0.5 of the
                // input volume for this step.
                var converged = FSharpFunc<double, bool>.FromConverter(dV => Math.Abs(rate.InputVolume - dV) < 0.5);

                // The newest entry in collate is the step just before this date, because steps are
                // consed to the front.
                var lastOption = Utilities.List.FirstOrNone<DirectionStep>(collate);
                // The first rate finds collate empty and gets an empty Left step, so every feature
                // then starts from its initial volume.
                var lastStepsByTime = lastOption != null ? lastOption.Value : new DirectionStep(Direction.Left, StepList.Empty);

                // Fixes this rate's date, transport and history, so each solver call maps only the
                // current iterate to the next.
                var timeStep = FSharpFunc<DirectionStep, DirectionStep>.FromConverter(current =>
                    ComputeTimeStep(request.features, request.paths, request.dt, date, rate,
                        steps.Item1, steps.Item2, lastStepsByTime.Item1, lastStepsByTime.Item2, current.Item1, current.Item2));

                // Gives the solver the net volume change of an iterate, using this rate's date.
                var timeStepNetFlow = FSharpFunc<DirectionStep, double>.FromConverter(current =>
                    VolumeChange(request.features, date, current.Item1, current.Item2));

                // The solver is called with featureCount * 2 and featureCount as its last two
                // arguments. Each solved step is consed to the front, so collate runs newest
                // first.
                collate = FSharpList<DirectionStep>.Cons(
                    Utilities.Equation.Solve<DirectionStep, double>(timeStep, timeStepNetFlow, steps, converged, featureCount * 2, featureCount),
                    collate);
            }

            // dates is reversed to match collate's newest-first order, so each head of remaining
            // pairs with its own date.
            var dates = ListModule.Reverse(ListModule.Map(
                FSharpFunc<Tuple<double, Transport>, double>.FromConverter(tuple => tuple.Item1), rates));

            // Starts empty; CollateSteps adds one entry per feature for each step.
            var result = FSharpList<Tuple<int, FSharpList<Tuple<double, Direction, FeatureStepVal>>>>.Empty;
            // Walks collate from the newest step while dates runs from the newest date.
            var remaining = collate;
            foreach (var stepDate in dates)
            {
                // collate holds one step per rate, so remaining runs out exactly when dates does.
                var step = remaining.Head;
                // Moves to the next older step.
                remaining = remaining.Tail;
                // Example with steps A then B: B comes first and gives [B]; A then gives [A, B],
                // so each feature's history is oldest first.
                result = CollateSteps(step.Item2, step.Item1, stepDate, result);
            }
            // One entry per feature in the last step folded in, which is the first step in time;
            // each holds (date, direction, value) tuples in date order.
            return result;
        }
    }
}
