/*
 * Runs Compute through the interface type on a four-feature network in which features 1 and 4 feed
 * feature 2, and feature 2 feeds the sink, feature 3. One test checks how results are grouped per
 * feature and direction, and how the sink's volume accumulates. The other checks that an
 * unrecognised feature code and a pathway to an absent feature id each throw, each with its own
 * exception type. Network takes feature 1's code as a parameter, so both tests share one layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

using InletComInterface;

namespace Tests
{
    public class ComInterfaceTests
    {
        private static readonly VolumeDateRange[] None = new VolumeDateRange[0];

        private static Pathway Path(Direction direction, int source, int destination)
        {
            return new Pathway
            {
                direction = direction,
                sourceFeature = source,
                destinationFeature = destination,
                coefficient = new CouplingCoefficient { coef = 1d, startDate = 0d, endDate = 10d }
            };
        }

        /// <summary>
        /// Only feature 1's code varies, letting one test pass a recognised code and the other an
        /// unrecognised one.
        /// </summary>
        private static Feature[] Network(int inputCode)
        {
            // decay, nourishment and dreding stay null, as a COM client may leave them; so does the
            // input's eqilVolumes.
            return new[]
            {
                new Feature { id = 1, FeatureType = inputCode },
                new Feature { id = 2, FeatureType = 17, InitialVolume = 50d, eqilVolumes = new[] { new VolumeDateRange { volume = 100d, startDate = 0d, endDate = 10d } } },
                new Feature { id = 3, FeatureType = 12, eqilVolumes = None },
                new Feature { id = 4, FeatureType = 11, eqilVolumes = None }
            };
        }

        /// <summary>
        /// There are two Left rates of 10 and one Right rate of 5. The first test expects the two
        /// Left rates to form one group, giving feature 1 a QIn of 20.
        /// </summary>
        private static readonly Transport[] Transports =
        {
            new Transport { volume = 10d, direction = Direction.Left },
            new Transport { volume = 10d, direction = Direction.Left },
            new Transport { volume = 5d, direction = Direction.Right }
        };

        /// <summary>
        /// Left runs 1 to 2 to 3, and Right runs 4 to 2 to 3, so the sink receives from feature 2
        /// in both directions.
        /// </summary>
        private static readonly Pathway[] Paths = { Path(Direction.Left, 1, 2), Path(Direction.Left, 2, 3), Path(Direction.Right, 4, 2), Path(Direction.Right, 2, 3) };

        [Fact]
        public void Compute_maps_the_codes_and_groups_per_feature_day_and_direction()
        {
            ReservoirInterface reservoir = new Reservoir();

            var results = reservoir.Compute(0d, 1d, 0.25d, Transports, Paths, Network(10));

            // The ids are sorted before comparing, so the order of the results is not checked.
            Assert.Equal(new[] { 1, 2, 3, 4 }, results.Select(r => r.id).OrderBy(id => id));
            var input = results.Single(r => r.id == 1);
            var sink = results.Single(r => r.id == 3);
            var rightInput = results.Single(r => r.id == 4);
            // Two Left rates then one Right rate, all on day 0: the Right group sits 2/3 into it.
            Assert.Equal(new[] { Direction.Left, Direction.Right }, input.Direction);
            Assert.Equal(0d, input.Date[0]);
            // With three rates on day 0, the Right group begins after two of them, at 2/3. The
            // value is compared to five decimal places.
            Assert.Equal(2d / 3d, input.Date[1], 5);
            Assert.Equal(new[] { 20d, 0d }, input.QIn);
            Assert.Equal(new[] { 0d, 5d }, rightInput.QIn);
            Assert.True(sink.QIn[0] > 0d && sink.QIn[1] > 0d);
            // Delta equal to QIn means the sink's change per group comes from inflow alone.
            Assert.Equal(sink.QIn, sink.Delta);
            // Volume is the level after the group's last step, not a sum of the steps' levels.
            Assert.Equal(new[] { sink.QIn[0], sink.QIn[0] + sink.QIn[1] }, sink.Volume);
        }

        [Fact]
        public void Compute_rejects_an_unknown_code_or_feature_id()
        {
            ReservoirInterface reservoir = new Reservoir();

            // Code 25 is expected to be rejected with ApplicationException.
            Assert.Throws<ApplicationException>(() => reservoir.Compute(0d, 1d, 0.25d, Transports, Paths, Network(25)));
            // Appends a Left pathway to id 9, which no feature has. The test expects
            // KeyNotFoundException here, not the ApplicationException used for an unknown code.
            var stray = Paths.Concat(new[] { Path(Direction.Left, 2, 9) }).ToArray();
            Assert.Throws<KeyNotFoundException>(() => reservoir.Compute(0d, 1d, 0.25d, Transports, stray, Network(10)));
        }
    }
}
