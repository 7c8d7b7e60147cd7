using System;
using System.IO;
using DoubleToImage;

namespace Example
{
    // Saves a grey gradient and a colour grid as BMP, stretched and raw, into the folder given as
    // the first argument, then reads one file back and prints some of its pixels.
    public static class Program
    {
        public static void Main(string[] args)
        {
            string dir = args.Length > 0 ? args[0] : ".";
            Directory.CreateDirectory(dir);

            // Grey gradient [x][y], 5 wide and 3 high, values 0..120.
            var grey = new float[5][];
            for (int x = 0; x < 5; x++)
                grey[x] = new float[] { 10 * x, 10 * x + 40, 10 * x + 80 };
            DoubleToImageMethods.SaveToBmpLinear(grey, Path.Combine(dir, "grey_linear.bmp"));
            DoubleToImageMethods.SaveToBmpNoLinear(grey, Path.Combine(dir, "grey_nolinear.bmp"));

            // Colour grid [channel][x, y], 3 wide and 2 high.
            var colour = new int[3][,];
            for (int c = 0; c < 3; c++)
            {
                colour[c] = new int[3, 2];
                for (int x = 0; x < 3; x++)
                    for (int y = 0; y < 2; y++)
                        colour[c][x, y] = 20 * c + x + 10 * y;
            }
            DoubleToImageMethods.SaveToBmpLinear(colour, Path.Combine(dir, "colour_linear.bmp"));
            DoubleToImageMethods.SaveToBmpNoLinear(colour, Path.Combine(dir, "colour_nolinear.bmp"));

            float[][][] back = DoubleToImageMethods.LoadFromFile(Path.Combine(dir, "colour_nolinear.bmp"));
            for (int y = 0; y < back[0][0].Length; y++)
                for (int x = 0; x < back[0].Length; x++)
                    Console.WriteLine("colour_nolinear.bmp x={0} y={1}: R={2} G={3} B={4}", x, y, back[0][x][y], back[1][x][y], back[2][x][y]);
        }
    }
}
