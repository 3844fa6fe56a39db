/*
 * Builds a five-feature network, wires Left and Right pathways through it, feeds a run of
 * transport rates into Compute through the interface type, and prints each returned result.
 * Compute takes its inputs in this order: three numbers, then transports, then pathways, then
 * features. Each result carries parallel arrays (Date, Direction, Volume, QIn, QOut, Delta), and
 * these are printed as rows of aligned columns, one column per entry.
 */
using System;
using System.Globalization;
using System.Linq;

using InletComInterface;

namespace Example
{
    /// <summary>
    /// Stands in for the COM client, which is a Windows program and absent here. It makes the
    /// class through ReservoirInterface, as a COM client would, and prints what comes back.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Wraps one equilibrium volume, valid from startDate to endDate, in a one-element array,
        /// which is the shape eqilVolumes takes.
        /// </summary>
        private static VolumeDateRange[] Span(double volume, double startDate, double endDate)
        {
            return new[] { new VolumeDateRange { volume = volume, startDate = startDate, endDate = endDate } };
        }

        /// <summary>
        /// Every pathway gets coefficient 1.0 over dates 0 to 10, which spans the whole 0 to 2
        /// range passed to Compute.
        /// </summary>
        private static Pathway Path(Direction direction, int source, int destination)
        {
            return new Pathway
            {
                direction = direction,
                sourceFeature = source,
                destinationFeature = destination,
                coefficient = new CouplingCoefficient { coef = 1.0, startDate = 0.0, endDate = 10.0 }
            };
        }

        public static void Main()
        {
            // Declaring the variable as the interface type keeps the calls to interface members
            // only.
            ReservoirInterface reservoir = new Reservoir();

            // Codes 10 and 11 are the Left and Right inputs, 12 the sink, 17 and 15 standard
            // features with equilibrium volumes.
            var none = new VolumeDateRange[0];
            var features = new[]
            {
                new Feature { id = 1, FeatureType = 10, eqilVolumes = none },
                new Feature { id = 2, FeatureType = 17, InitialVolume = 50.0, eqilVolumes = Span(100.0, 0.0, 10.0) },
                new Feature { id = 3, FeatureType = 15, InitialVolume = 80.0, eqilVolumes = Span(200.0, 0.0, 10.0) },
                new Feature { id = 4, FeatureType = 12, eqilVolumes = none },
                new Feature { id = 5, FeatureType = 11, eqilVolumes = none }
            };
            // Left flow runs 1 to 2 to 3 to 4, and Right flow runs 5 to 3 to 2 to 4. So features 2
            // and 3 carry both directions, and feature 4 receives from both.
            var paths = new[]
            {
                Path(Direction.Left, 1, 2),
                Path(Direction.Left, 2, 3),
                Path(Direction.Left, 3, 4),
                Path(Direction.Right, 5, 3),
                Path(Direction.Right, 3, 2),
                Path(Direction.Right, 2, 4)
            };
            // Rates are given in order Left, Left, Right, Left, Right, and each carries its own
            // volume.
            var transport = new[]
            {
                new Transport { volume = 10.0, direction = Direction.Left },
                new Transport { volume = 12.0, direction = Direction.Left },
                new Transport { volume = 8.0, direction = Direction.Right },
                new Transport { volume = 10.0, direction = Direction.Left },
                new Transport { volume = 6.0, direction = Direction.Right }
            };

            var results = reservoir.Compute(0.0, 2.0, 0.25, transport, paths, features);

            foreach (var result in results)
            {
                Console.WriteLine($"feature {result.id}");
                Console.WriteLine("  Date   " + Join(result.Date));
                // Direction names are padded to width 9, the same width as the numbers, so each
                // entry stays under its column.
                Console.WriteLine("  Dir    " + string.Join(" ", result.Direction.Select(d => d.ToString().PadLeft(9))));
                Console.WriteLine("  Volume " + Join(result.Volume));
                Console.WriteLine("  QIn    " + Join(result.QIn));
                Console.WriteLine("  QOut   " + Join(result.QOut));
                Console.WriteLine("  Delta  " + Join(result.Delta));
            }
        }

        /// <summary>
        /// Uses four fixed decimals with the invariant culture, so the decimal separator does not
        /// follow the machine's locale. For example, 12.5 becomes "12.5000", padded with two spaces
        /// to nine characters.
        /// </summary>
        private static string Join(double[] values)
        {
            return string.Join(" ", values.Select(v => v.ToString("F4", CultureInfo.InvariantCulture).PadLeft(9)));
        }
    }
}
