/*
 * Exercises loading, saving and in-memory conversion of pixel grids through DoubleToImageMethods,
 * checking each result against known values. Saves go through SaveAndLoad, which writes to a
 * temporary bitmap and reads it back as float channels. The shape varies by call: jagged, 2D-array
 * or Image-based. AssertChannels turns every result into [channel][x][y] floats and compares it
 * with Test2, Grey, GreyStretched or Colour. Grey and Colour build fresh arrays on each call, so a
 * test that edits its grid leaves the others' expected values intact. A single grey grid is
 * expected back as three identical channels.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using DoubleToImage;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace UnitTestProject1
{
    [TestClass]
    public class DoubleToImageMethodsTest
    {
        /// <summary>
        /// Backing store for TestContext; MSTest assigns it before each test, and the
        /// deployment-folder paths below depend on it.
        /// </summary>
        private TestContext testContextInstance;

        /// <summary>
        ///Gets or sets the test context which provides
        ///information about and functionality for the current test run.
        ///</summary>
        public TestContext TestContext
        {
            get
            {
                return testContextInstance;
            }
            set
            {
                testContextInstance = value;
            }
        }

        /// <summary>
        ///A test for LoadFromFile
        ///</summary>
        public void LoadFromFileTestHelper<T>()
        {
            // The bitmap is read from the test deployment folder, so it must be deployed with the
            // run; TestContext is set by MSTest before the test runs.
            string path = Path.Combine(TestContext.DeploymentDirectory, "test2.bmp");
            T[][][] returnVal;

            // The helper carries no TestMethod attribute, so it runs only when LoadFromFileTest
            // calls it.
            returnVal = DoubleToImageMethods.LoadFromFile<T>(path);
            AssertChannels(returnVal, Test2);

        }

        [TestMethod()]
        [DeploymentItem("test2.bmp")]
        public void LoadFromFileTest()
        {
            // Only float is exercised here.
            LoadFromFileTestHelper<float>();
            // The non-generic overload yields float[][][], the same shape SaveAndLoad relies on.
            AssertChannels(DoubleToImageMethods.LoadFromFile(Path.Combine(TestContext.DeploymentDirectory, "test2.bmp")), Test2);
        }

        [TestMethod()]
        [DeploymentItem("test2.bmp")]
        public void LoadFromFile2DArrayTest()
        {
            // This overload returns one [x, y] array per channel, so the T[][,] form of
            // AssertChannels flattens it before comparing.
            AssertChannels(DoubleToImageMethods.LoadFromFile2DArray<int>(Path.Combine(TestContext.DeploymentDirectory, "test2.bmp")), Test2);
        }

        [TestMethod()]
        [DeploymentItem("test2.bmp")]
        public void LoadFromImageTest()
        {
            // The Image is disposed after both calls, so neither result may keep a reference to
            // it.
            using (Image img = Image.FromFile(Path.Combine(TestContext.DeploymentDirectory, "test2.bmp")))
            {
                AssertChannels(DoubleToImageMethods.LoadFromImage<byte>(img), Test2);
                AssertChannels(DoubleToImageMethods.LoadFromFile2DArray<double>(img), Test2);
            }
        }

        [TestMethod()]
        public void SaveToBmpLinearGreyTest()
        {
            // The stretch maps min 0 to 0 and max 120 to 255; width 3 comes back as 3, and the
            // T[,] grid's first index is x.
            var expected = new[] { GreyStretched, GreyStretched, GreyStretched };
            // The same expected grid is used for float, int and 2D double input, so the element
            // type must not change the output.
            AssertChannels(SaveAndLoad(f => DoubleToImageMethods.SaveToBmpLinear(Grey(), f)), expected);
            AssertChannels(SaveAndLoad(f => DoubleToImageMethods.SaveToBmpLinear(ToInt(Grey()), f)), expected);
            AssertChannels(SaveAndLoad(f => DoubleToImageMethods.SaveToBmpLinear(To2D(Grey()), f)), expected);
        }

        [TestMethod()]
        public void SaveToBmpNoLinearGreyTest()
        {
            // Without the stretch, the stored bytes are the grid values themselves, which all lie
            // between 0 and 120.
            var expected = new[] { Grey(), Grey(), Grey() };
            AssertChannels(SaveAndLoad(f => DoubleToImageMethods.SaveToBmpNoLinear(Grey(), f)), expected);
            AssertChannels(SaveAndLoad(f => DoubleToImageMethods.SaveToBmpNoLinear(ToInt(Grey()), f)), expected);
            AssertChannels(SaveAndLoad(f => DoubleToImageMethods.SaveToBmpNoLinear(To2D(Grey()), f)), expected);
        }

        [TestMethod()]
        public void ToImageGreyTest()
        {
            var stretched = new[] { GreyStretched, GreyStretched, GreyStretched };
            var raw = new[] { Grey(), Grey(), Grey() };
            // ToImage results are read back straight from the in-memory Image, with no file in
            // between.
            AssertChannels(DoubleToImageMethods.LoadFromImage<float>(DoubleToImageMethods.ToImageLinear(ToInt(Grey()))), stretched);
            AssertChannels(DoubleToImageMethods.LoadFromImage<float>(DoubleToImageMethods.ToImageNoLinear(ToInt(Grey()))), raw);
            AssertChannels(DoubleToImageMethods.LoadFromImage<float>(DoubleToImageMethods.ToImageLinear(To2D(Grey()))), stretched);
            AssertChannels(DoubleToImageMethods.LoadFromImage<float>(DoubleToImageMethods.ToImageNoLinear(To2D(Grey()))), raw);
        }

        [TestMethod()]
        public void GreyRangeRulesTest()
        {
            // A flat grid is not stretched and keeps its raw values.
            float[][] flat = { new float[] { 7, 7 }, new float[] { 7, 7 }, new float[] { 7, 7 } };
            AssertChannels(SaveAndLoad(f => DoubleToImageMethods.SaveToBmpLinear(flat, f)), new[] { flat, flat, flat });
            // NoLinear passes values through, so one above 255 is refused.
            float[][] over = Grey();
            // Raises x 2, y 1 from 120 to 256, one past the byte range.
            over[2][1] = 256;
            // ThrowsExactly fails if a subclass of OverflowException is thrown, so the exact type
            // is part of the contract.
            Assert.ThrowsExactly<OverflowException>(() => DoubleToImageMethods.SaveToBmpNoLinear(over, Path.Combine(Path.GetTempPath(), "over.bmp")));
        }

        [TestMethod()]
        public void SaveToBmpLinearColourTest()
        {
            // Each channel is stretched by its own min and max, so all three come out alike; the
            // caller's float grid keeps its values.
            var expected = new[] { GreyStretched, GreyStretched, GreyStretched };
            var grid = Colour();
            AssertChannels(SaveAndLoad(f => DoubleToImageMethods.SaveToBmpLinear(grid, f)), expected);
            // Colour() builds an independent copy, so this compares the saved grid with untouched
            // values.
            AssertChannels(grid, Colour());
            AssertChannels(SaveAndLoad(f => DoubleToImageMethods.SaveToBmpLinear(Colour().Select(ToInt).ToArray(), f)), expected);
            AssertChannels(SaveAndLoad(f => DoubleToImageMethods.SaveToBmpLinear(Colour().Select(To2D).ToArray(), f)), expected);
        }

        [TestMethod()]
        public void SaveToBmpNoLinearColourTest()
        {
            // Unstretched colour input must come back as Colour(), with every channel kept apart
            // from the others.
            AssertChannels(SaveAndLoad(f => DoubleToImageMethods.SaveToBmpNoLinear(Colour(), f)), Colour());
            AssertChannels(SaveAndLoad(f => DoubleToImageMethods.SaveToBmpNoLinear(Colour().Select(ToInt).ToArray(), f)), Colour());
            AssertChannels(SaveAndLoad(f => DoubleToImageMethods.SaveToBmpNoLinear(Colour().Select(To2D).ToArray(), f)), Colour());
        }

        [TestMethod()]
        public void ToImageColourTest()
        {
            var stretched = new[] { GreyStretched, GreyStretched, GreyStretched };
            // Per channel, min 0 and max 12 map to 0 and 255 after the 0, 20 and 40 offsets are
            // removed, giving GreyStretched three times.
            AssertChannels(DoubleToImageMethods.LoadFromImage<float>(DoubleToImageMethods.ToImageLinear(Colour().Select(ToInt).ToArray())), stretched);
            AssertChannels(DoubleToImageMethods.LoadFromImage<float>(DoubleToImageMethods.ToImageNoLinear(Colour().Select(ToInt).ToArray())), Colour());
            AssertChannels(DoubleToImageMethods.LoadFromImage<float>(DoubleToImageMethods.ToImageLinear(Colour().Select(To2D).ToArray())), stretched);
            AssertChannels(DoubleToImageMethods.LoadFromImage<float>(DoubleToImageMethods.ToImageNoLinear(Colour().Select(To2D).ToArray())), Colour());
        }

        [TestMethod()]
        public void ColourFlatChannelSkipsStretchTest()
        {
            // With one flat channel no channel is stretched, and the raw values come back.
            var grid = Colour();
            // Replaces the blue channel with a flat grid of 9s while red and green keep their
            // ranges.
            grid[2] = new[] { new float[] { 9, 9 }, new float[] { 9, 9 }, new float[] { 9, 9 } };
            // The expected value is the edited grid itself, in raw values, not GreyStretched.
            AssertChannels(SaveAndLoad(f => DoubleToImageMethods.SaveToBmpLinear(grid.Select(ToInt).ToArray(), f)), grid);
        }

        // test2.bmp as [channel][x][y]: top row red, green, blue; bottom row (10,20,30), (40,50,60), (70,80,90).
        private static readonly float[][][] Test2 =
        {
            new[] { new float[] { 255, 10 }, new float[] { 0, 40 }, new float[] { 0, 70 } },
            new[] { new float[] { 0, 20 }, new float[] { 255, 50 }, new float[] { 0, 80 } },
            new[] { new float[] { 0, 30 }, new float[] { 0, 60 }, new float[] { 255, 90 } },
        };

        // A grey grid [x][y] = 10x + 100y, 3 wide (not a multiple of 4) and 2 high, and its stretch.
        private static float[][] Grey() => new[] { new float[] { 0, 100 }, new float[] { 10, 110 }, new float[] { 20, 120 } };
        /// <summary>
        /// Each value is v × 255 / 120. 10 gives 21.25, shown as 21, and 110 gives 233.75, shown as
        /// 234. The halves 42.5 and 212.5 are expected as 42 and 212, which matches rounding to
        /// nearest with ties to even.
        /// </summary>
        private static readonly float[][] GreyStretched = { new float[] { 0, 212 }, new float[] { 21, 234 }, new float[] { 42, 255 } };

        // A colour grid [channel][x][y]: R = x + 10y, G = 20 + R, B = 40 + R.
        private static float[][][] Colour() =>
            new[] { 0, 20, 40 }.Select(o => Enumerable.Range(0, 3).Select(x => new float[] { o + x, o + x + 10 }).ToArray()).ToArray();

        /// <summary>
        /// The cast to int truncates, but every test value is whole, so no information is lost.
        /// </summary>
        private static int[][] ToInt(float[][] grid) => grid.Select(c => c.Select(v => (int)v).ToArray()).ToArray();

        /// <summary>
        /// Assumes a rectangular grid and takes the height from column 0; an empty outer array
        /// would throw on grid[0].
        /// </summary>
        private static double[,] To2D(float[][] grid)
        {
            // The first dimension is x, matching the [x][y] order of the jagged grids.
            var res = new double[grid.Length, grid[0].Length];
            for (int x = 0; x < grid.Length; x++)
                for (int y = 0; y < grid[x].Length; y++)
                    res[x, y] = grid[x][y];
            return res;
        }

        private float[][][] SaveAndLoad(Action<string> save)
        {
            // GetTempFileName creates an empty file with a unique name, and the save callback then
            // writes over it.
            string path = Path.GetTempFileName();
            save(path);
            // The file is read back as float channels whatever element type was saved.
            var res = DoubleToImageMethods.LoadFromFile(path);
            File.Delete(path);
            return res;
        }

        /// <summary>
        /// Flattens each [x, y] array into jagged [x][y] form, using GetLength(0) as the width and
        /// GetLength(1) as the height.
        /// </summary>
        private static void AssertChannels<T>(T[][,] actual, float[][][] expected) =>
            AssertChannels(actual.Select(c => Enumerable.Range(0, c.GetLength(0)).Select(x => Enumerable.Range(0, c.GetLength(1)).Select(y => c[x, y]).ToArray()).ToArray()).ToArray(), expected);

        /// <summary>
        /// Checks three channels, then each channel's width, then each column element by element.
        /// </summary>
        private static void AssertChannels<T>(T[][][] actual, float[][][] expected)
        {
            // A grey source must still yield three channels, which is why the grey tests repeat
            // their expected grid three times.
            Assert.AreEqual(3, actual.Length);
            for (int c = 0; c < 3; c++)
            {
                // Width is checked first so that a wrong size fails with a clear message before
                // the per-column comparison.
                Assert.AreEqual(expected[c].Length, actual[c].Length, "width");
                for (int x = 0; x < expected[c].Length; x++)
                    CollectionAssert.AreEqual(expected[c][x], actual[c][x].Select(v => Convert.ToSingle((object)v)).ToArray(), $"channel {c}, x {x}");
            }
        }

    }
}
