/*
 * Drives Zhang2D's dealiasing passes over a synthetic sweep with Nyquist velocity N = 10. True
 * velocities peak at gate 15 and fall by 0.25 per gate, and Raw folds anything above N down by 2N.
 * The flag arrays the passes write are compared as comma-joined strings, and Runs builds the
 * expected strings from (flag, count) pairs.
 */
using System;
using System.Linq;
using GURU.Core.Algorithms;
using Xunit;

namespace GURU.Core.Tests
{
    public class Zhang2DTests
    {
        const float N = 10;
        // Ray 0 peaks just above Nyquist, rays 1-3 below it, rays 4-7 alias over gates 8-22.
        static readonly float[] Peak = { 10.6f, 9.6f, 9.6f, 9.6f, 11.9f, 11.9f, 11.9f, 11.9f };
        static float True(int r, int g) => Peak[r] - 0.25f * Math.Abs(g - 15);
        /// <summary>
        /// For example, ray 4 at gate 15 has a true velocity of 11.9, which is above 10, so its raw
        /// value is 11.9 - 20 = -8.1.
        /// </summary>
        static float[] Raw(int r) => Enumerable.Range(0, 30).Select(g => True(r, g) > N ? True(r, g) - 2 * N : True(r, g)).ToArray();
        static string Flags(float[] vda) => string.Join(",", vda);
        static string Runs(params (int Flag, int Count)[] runs) => string.Join(",", runs.SelectMany(x => Enumerable.Repeat(x.Flag, x.Count)));
        static float[][] Rows(float value) => Enumerable.Range(0, 3).Select(_ => Enumerable.Repeat(value, 8).ToArray()).ToArray();

        [Fact]
        public void PassesRefoldAnAliasedSweepToItsTrueVelocities()
        {
            float[][] vel = Enumerable.Range(0, 8).Select(Raw).ToArray(), vda = vel.Select(v => new float[30]).ToArray();
            // Gate 29 of ray 0 is set to NaN; the expected flags end with -1 at gate 29 on all
            // four initial rays.
            vel[0][29] = float.NaN;
            Zhang2D.ProcessInitialRay(vel[0], vda[0], vel[1..4], vda[1..4], N, 10);
            for (int r = 0; r < 4; r++)
            {
                Assert.Equal(Runs((11, 29), (-1, 1)), Flags(vda[r]));
                for (int g = 0; g < 29; g++) Assert.Equal(True(r, g), vel[r][g], 0.0001);
            }

            float[][] prvV = { vel[3], vel[2], vel[1] }, prvD = { vda[3], vda[2], vda[1] };
            float[] raw = (float[])vel[4].Clone();
            Zhang2D.ProcessRayFirstPass(4, vel[4], vda[4], prvV, prvD, N, 1000);
            // The first pass only writes flags: velocities stay raw, and the aliased gates 8-22
            // are left at flag 0.
            Assert.Equal(raw, vel[4]);
            Assert.Equal(Runs((11, 4), (10, 3), (11, 1), (0, 15), (10, 6), (0, 1)), Flags(vda[4]));

            Zhang2D.ProcessRayMultipass(4, vel[4], vda[4], prvV, prvD, vel[5..8], vda[5..8], N, 1000);
            for (int g = 0; g < 30; g++) Assert.Equal(True(4, g), vel[4][g], 0.0001);
            Assert.Equal(Runs((11, 29), (30, 1)), Flags(vda[4]));
        }

        [Fact]
        public void MultipassFallsBackOnFollowingRaysWhenPreviousOnesAreNotConfident()
        {
            float[] vel = Enumerable.Repeat(-9f, 8).ToArray(), vda = new float[8];
            // The previous rays carry flag 0, so the expected result comes from the following rays
            // at 11: each -9 is raised by 2N to 11 and flagged 20.
            Zhang2D.ProcessRayMultipass(0, vel, vda, Rows(-9), Rows(0), Rows(11), Rows(11), N, 1000);
            Assert.All(vel, v => Assert.Equal(11f, v));
            Assert.Equal(Runs((20, 8)), Flags(vda));
        }

        /// <summary>
        /// In the confidence case, gate 5 scores its own 0, plus 1 from gates 2-4 and 5 from gates
        /// 6-7, giving 6. Gates 0-4 all reach 9.
        /// </summary>
        [Fact]
        public void BestFoldAndConfidenceScores()
        {
            Assert.Equal(8f, Zhang2D.GetBestFold(15, 8, N));
            Assert.Equal(16f, Zhang2D.GetBestFold(15, -4, N));
            Assert.Equal(-16f, Zhang2D.GetBestFold(-15, 4, N));
            // The value -10 equals -N and is expected unchanged, even though -10 + 2N = 10 lies
            // nearer 15.
            Assert.Equal(-10f, Zhang2D.GetBestFold(15, -10, N));
            // Own weight (11: 5, 10: 3, 20: 1) plus the M + 3 gates on either side.
            Assert.Equal(new[] { 9, 9, 9, 9, 9, 6, 5, 5 }, Zhang2D.GetMultipassConfidenceScores(new float[] { 11, 10, 20, 0, 0, 0, 0, 11 }, 0));
        }
    }
}
