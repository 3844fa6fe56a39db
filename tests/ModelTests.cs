/*
 * Tests run the reservoir model end to end and the iterative solver on its own. Small helpers
 * build single-entry dated lists, ranges and pathways, and pull one feature's step values out of
 * the nested result, which is keyed by feature id. The model tests check conservation between
 * features and exact volumes per step, while the solver test traces pass counts by hand with a
 * function that adds one each pass.
 */
using System;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Xunit;

using Model = Models.Inlet.Reservoir;

namespace Tests
{
    public class ModelTests
    {
        /// <summary>
        /// This shared empty list is passed wherever a feature has no dated entries.
        /// </summary>
        private static readonly FSharpList<Model.VolumeDateRange> None = FSharpList<Model.VolumeDateRange>.Empty;

        private static FSharpList<Model.VolumeDateRange> Entry(Model.DateSpan span, double volume)
        {
            return ListModule.OfArray(new[] { new Model.VolumeDateRange(span, volume) });
        }

        private static Model.DateSpan Range(double start, double end)
        {
            return Model.DateSpan.NewRange(Tuple.Create(start, end));
        }

        private static Model.Pathway Path(Model.Feature source, Model.Feature destination)
        {
            // Every pathway gets the same direction and a coefficient of 1 over 0 to 10, so the
            // tests vary only the endpoints.
            return new Model.Pathway(Model.Direction.Left, source, destination, new Model.CouplingCoefficient(Range(0d, 10d), 1d));
        }

        private static Model.FeatureStepVal[] History(FSharpList<Tuple<int, FSharpList<Tuple<double, Model.Direction, Model.FeatureStepVal>>>> result, int id)
        {
            // Single throws if the id is missing or appears twice, and the step values keep the
            // order they have in the result.
            return result.Single(r => r.Item1 == id).Item2.Select(step => step.Item3).ToArray();
        }

        [Fact]
        public void Compute_moves_the_transport_through_the_network()
        {
            var input = new Model.Feature(1, 0d, Model.FeatureType.QLeftIn, None, None, None, None);
            var channel = new Model.Feature(2, 50d, Model.FeatureType.Channel, Entry(Range(0d, 10d), 100d), None, None, None);
            var sink = new Model.Feature(3, 0d, Model.FeatureType.QLeftOut, None, None, None, None);
            var transport = new[] { 10d, 10d, 10d }.Select(v => new Model.Transport(v, Model.Direction.Left));
            var request = new Model.ReservoirRequest(0d, 1d, 0.5d,
                ListModule.OfArray(new[] { input, channel, sink }),
                ListModule.OfArray(new[] { Path(input, channel), Path(channel, sink) }),
                ListModule.OfSeq(transport));

            var result = Model.Compute(request);

            var channelSteps = History(result, 2);
            var sinkSteps = History(result, 3);
            // (10 + 50 * 0.95) / 1.05, the comment's own example.
            Assert.Equal(54.76, channelSteps[0].CurrentVolume, 2);
            // What leaves the channel on the first step arrives at the sink unchanged, which is
            // consistent with a coupling coefficient of 1.
            Assert.Equal(channelSteps[0].QOut, sinkSteps[0].QIn, 6);
            // The sink only accumulates, so its second-step volume is its first-step volume plus
            // its second-step inflow.
            Assert.Equal(sinkSteps[0].CurrentVolume + sinkSteps[1].QIn, sinkSteps[1].CurrentVolume, 6);
            for (int step = 0; step < 3; step++)
            {
                // Summing Delta over all features on each step should come within 0.5 of the 10
                // fed in on that step.
                double net = result.Sum(r => r.Item2.ElementAt(step).Item3.Delta);
                Assert.True(Math.Abs(10d - net) < 0.5, $"step {step} net {net}");
            }
        }

        [Fact]
        public void Compute_takes_decay_nourishment_and_dredging_on_their_active_dates_only()
        {
            // With no inflow the volume only moves by the dated terms: nourishment once at 0.5,
            // dredging over 0.5 to 1.0 inclusive, and a decay at 1.5 larger than the volume held.
            var bay = new Model.Feature(1, 10d, Model.FeatureType.Bay, Entry(Range(0d, 10d), 100d),
                Entry(Model.DateSpan.NewOnce(1.5d), 100d),
                Entry(Model.DateSpan.NewOnce(0.5d), 4d),
                Entry(Range(0.5d, 1d), 1d));
            // There are five zero transports, one for each volume the assertion below expects.
            var transport = Enumerable.Repeat(new Model.Transport(0d, Model.Direction.Left), 5);
            var request = new Model.ReservoirRequest(0d, 2d, 0.5d,
                ListModule.OfArray(new[] { bay }), FSharpList<Model.Pathway>.Empty, ListModule.OfSeq(transport));

            var volumes = History(Model.Compute(request), 1).Select(v => v.CurrentVolume).ToArray();

            // Read in order, the expected volumes are 10 untouched, then 10 + 4 - 1 = 13, then 13
            // - 1 = 12, then 0 once the decay of 100 exceeds the 12 held, and 0 again after that.
            Assert.Equal(new[] { 10d, 13d, 12d, 0d, 0d }, volumes);
        }

        [Fact]
        public void Solve_runs_the_required_passes_then_stops_on_the_test_or_the_budget()
        {
            // Because step adds one on each pass, the returned value counts the passes taken, and
            // same hands that iterate straight to the test.
            var step = FSharpFunc<int, int>.FromConverter(x => x + 1);
            // In the last case maxIter has fallen to -2 by the fifth pass, so the spent-budget
            // branch, not the test, returns 5.
            var same = FSharpFunc<int, int>.FromConverter(x => x);

            // The test holds from the start, yet three passes are required before it counts.
            Assert.Equal(4, Utilities.Equation.Solve(step, same, 0, FSharpFunc<int, bool>.FromConverter(x => true), 10, 3));
            // Stops on the first iterate that meets the test.
            Assert.Equal(6, Utilities.Equation.Solve(step, same, 0, FSharpFunc<int, bool>.FromConverter(x => x >= 6), 10, 0));
            // The test never holds, so the budget of five more passes ends it.
            Assert.Equal(6, Utilities.Equation.Solve(step, same, 0, FSharpFunc<int, bool>.FromConverter(x => false), 5, 0));
            // The budget runs out before the four required passes; the fifth pass ends it, long
            // before the test would hold.
            Assert.Equal(5, Utilities.Equation.Solve(step, same, 0, FSharpFunc<int, bool>.FromConverter(x => x >= 1000), 2, 4));
        }
    }
}
