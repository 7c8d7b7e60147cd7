/*
 * Converts between System.Drawing bitmaps and numeric arrays. Grayscale arrays are indexed [x][y]
 * and color arrays [channel][x][y], with channels red, green, blue. The generic Save and ToImage
 * members first copy their element type to float through ToFloat. Each then hands the result to
 * one of four private bitmap builders. A builder either stretches values linearly to 0..255 or
 * writes them unscaled, packs rows into 24bpp blue-green-red order, and copies them into a locked
 * Bitmap. Loading runs the other way: it reads 24bpp rows and converts each byte to T with
 * Convert.ChangeType, giving the same [channel][x][y] layout the color builders read.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;

namespace DoubleToImage
{
    /// <summary>
    /// Every member is static and no fields are shared, so calls need no set-up and can come in any
    /// order.
    /// </summary>
    public static class DoubleToImageMethods
    {
        // To support float[][] and float[][][] arrays

        #region Save functions

        public static void SaveToBmpLinear(float[][] image, string fileName)
        {
            // For a float[][] argument C# picks this non-generic overload over SaveToBmpLinear<T>.
            // No copy is made, because the gray builder only reads arrayData.
            Bitmap img = ToBitmapLinear24BitGray(image);
            img.Save(fileName, ImageFormat.Bmp);
            img.Dispose();
        }

        public static void SaveToBmpNoLinear(float[][] image, string fileName)
        {
            // Values are written unscaled, so each must already lie in 0..255. Convert.ToByte
            // rounds to nearest and throws OverflowException outside that range.
            Bitmap img = ToBitmapNoLinear24BitGray(image);
            img.Save(fileName, ImageFormat.Bmp);
            img.Dispose();
        }

        public static void SaveToBmpLinear(float[][][] image, string fileName)
        {
            // ToFloat<float> makes a copy first because the linear RGB builder stretches its
            // argument in place; passing image directly would overwrite the caller's data.
            Bitmap img = ToBitmapLinear24BitRGB(ToFloat<float>(image));
            img.Save(fileName, ImageFormat.Bmp);
            img.Dispose();
        }

        public static void SaveToBmpNoLinear(float[][][] image, string fileName)
        {
            // No copy is needed here: the unscaled RGB builder only reads arrayData.
            Bitmap img = ToBitmapNoLinear24BitRGB(image);
            img.Save(fileName, ImageFormat.Bmp);
            img.Dispose();
        }

        #endregion

        #region Load functions

        /// <summary>
        /// The result is [3][width][height] with channel 0 red, 1 green and 2 blue, each value a
        /// byte 0..255 stored as float.
        /// </summary>
        public static float[][][] LoadFromFile(string fileName)
        {
            return FromBmpFile<float>(fileName);
        }

        #endregion

        // To support T[][], T[][][] and T[][,]
        #region Save functions

        #region T[][]

        public static void SaveToBmpLinear<T>(T[][] image, string fileName)
        {
            // Convert.ToSingle needs T to be convertible, such as a primitive numeric type;
            // otherwise it throws before any bitmap is built.
            Bitmap img = ToBitmapLinear24BitGray(ToFloat<T>(image));
            img.Save(fileName, ImageFormat.Bmp);
            img.Dispose();
        }

        public static void SaveToBmpNoLinear<T>(T[][] image, string fileName)
        {
            Bitmap img = ToBitmapNoLinear24BitGray(ToFloat<T>(image));
            img.Save(fileName, ImageFormat.Bmp);
            img.Dispose();
        }

        #endregion

        #region T[,]

        public static void SaveToBmpLinear<T>(T[,] image, string fileName)
        {
            // Dimension 0 of T[,] is x (width) and dimension 1 is y (height), matching the [x][y]
            // layout of the jagged overloads.
            Bitmap img = ToBitmapLinear24BitGray(ToFloat<T>(image));
            img.Save(fileName, ImageFormat.Bmp);
            img.Dispose();
        }

        public static void SaveToBmpNoLinear<T>(T[,] image, string fileName)
        {
            Bitmap img = ToBitmapNoLinear24BitGray(ToFloat<T>(image));
            img.Save(fileName, ImageFormat.Bmp);
            img.Dispose();
        }

        #endregion

        #region T[][][]

        public static void SaveToBmpLinear<T>(T[][][] image, string fileName)
        {
            // Only image[0], [1] and [2] are read, as red, green and blue. Channel 0 sets the
            // bitmap size, so channels 1 and 2 must be at least that large.
            Bitmap img = ToBitmapLinear24BitRGB(ToFloat<T>(image));
            img.Save(fileName, ImageFormat.Bmp);
            img.Dispose();
        }

        public static void SaveToBmpNoLinear<T>(T[][][] image, string fileName)
        {
            Bitmap img = ToBitmapNoLinear24BitRGB(ToFloat<T>(image));
            img.Save(fileName, ImageFormat.Bmp);
            img.Dispose();
        }

        #endregion

        #region T[][,]

        public static void SaveToBmpLinear<T>(T[][,] image, string fileName)
        {
            // Each channel here is one [x, y] block, flattened to jagged [x][y] float arrays by
            // ToFloat.
            Bitmap img = ToBitmapLinear24BitRGB(ToFloat<T>(image));
            img.Save(fileName, ImageFormat.Bmp);
            img.Dispose();
        }

        public static void SaveToBmpNoLinear<T>(T[][,] image, string fileName)
        {
            Bitmap img = ToBitmapNoLinear24BitRGB(ToFloat<T>(image));
            img.Save(fileName, ImageFormat.Bmp);
            img.Dispose();
        }

        #endregion

        #endregion

        #region Load functions

        // To support T[][][] and T[][,]
        // To get these arrays from an Image instance of System.Drawing, use LoadFromImage<T> or LoadFromFile2DArray<T>(Image)
        public static T[][][] LoadFromFile<T>(string fileName)
        {
            // T must be a type Convert.ChangeType can produce from a byte, such as int, float or
            // double; every value is 0..255.
            return FromBmpFile<T>(fileName);
        }

        public static T[][,] LoadFromFile2DArray<T>(string fileName)
        {
            // FromBmpFile yields [channel][x][y]; each channel's jagged columns are then copied
            // into a single [x, y] block.
            T[][][] before = FromBmpFile<T>(fileName);
            T[][,] after = new T[before.Length][,];
            for (int i = 0; i < before.Length; i++)
            {
                // Height comes from column 0; every column FromBmpFile returns has the same
                // length. For example, a 4 by 3 image gives three 4 by 3 blocks.
                after[i] = new T[before[i].Length, before[i][0].Length];
                for (int j = 0; j < before[i].Length; j++)
                    for (int k = 0; k < before[i][j].Length; k++)
                        after[i][j, k] = before[i][j][k];
            }
            return after;
        }

        public static T[][][] LoadFromImage<T>(Image img)
        {
            return FromImage<T>(img);
        }

        public static T[][,] LoadFromFile2DArray<T>(Image img)
        {
            // Same reshaping as the file overload, but the pixels come from an in-memory Image
            // through FromImage.
            T[][][] before = FromImage<T>(img);
            T[][,] after = new T[before.Length][,];
            for (int i = 0; i < before.Length; i++)
            {
                after[i] = new T[before[i].Length, before[i][0].Length];
                for (int j = 0; j < before[i].Length; j++)
                    for (int k = 0; k < before[i][j].Length; k++)
                        after[i][j, k] = before[i][j][k];
            }
            return after;
        }

        #endregion

        #region Convert to Image Class function

        #region T[][,]

        public static Image ToImageLinear<T>(T[][,] image)
        {
            // The returned bitmap is new and owned by the caller; nothing here disposes it.
            return ToBitmapLinear24BitRGB(ToFloat<T>(image));
        }

        public static Image ToImageNoLinear<T>(T[][,] image)
        {
            return ToBitmapNoLinear24BitRGB(ToFloat<T>(image));
        }

        #endregion

        #region T[][][]

        public static Image ToImageLinear<T>(T[][][] image)
        {
            // Works through ToFloat's copy, so the caller's array is left unchanged by the linear
            // stretch.
            return ToBitmapLinear24BitRGB(ToFloat<T>(image));
        }

        public static Image ToImageNoLinear<T>(T[][][] image)
        {
            return ToBitmapNoLinear24BitRGB(ToFloat<T>(image));
        }

        #endregion

        #region T[][]

        public static Image ToImageLinear<T>(T[][] image)
        {
            // Gray input gives a 24bpp bitmap whose red, green and blue bytes are equal for every
            // pixel.
            return ToBitmapLinear24BitGray(ToFloat<T>(image));
        }

        public static Image ToImageNoLinear<T>(T[][] image)
        {
            return ToBitmapNoLinear24BitGray(ToFloat<T>(image));
        }

        #endregion

        #region T[,]

        public static Image ToImageLinear<T>(T[,] image)
        {
            return ToBitmapLinear24BitGray(ToFloat<T>(image));
        }

        public static Image ToImageNoLinear<T>(T[,] image)
        {
            return ToBitmapNoLinear24BitGray(ToFloat<T>(image));
        }

        #endregion

        #endregion

        #region Additional Private methods

        private static Bitmap ToBitmapLinear24BitGray(float[][] arrayData)
        {
            // arrayData is [x][y], so its length is the width and column 0's length sets the
            // height. Width is rounded up to a multiple of 4, for example 5 becomes 5 - 1 + 4 = 8.
            // Each 24bpp row is then width * 3 bytes, already a multiple of 4, so the bitmap
            // stride equals the packed row length and one Marshal.Copy fills the bitmap.
            int imgWidth = arrayData.Length, imgExtentWidth = 0, imgHeight = arrayData[0].Length;
            if (imgWidth % 4 == 0)
                imgExtentWidth = imgWidth;
            else
                imgExtentWidth = imgWidth - (imgWidth % 4) + 4;

            // The padded pixel count is checked against this fixed limit before the large buffers
            // are allocated.
            if (imgExtentWidth * imgHeight > 178000000)
                throw new Exception("Data is too huge to convert");

            // Row-major buffer of padded width: pixel (x, y) sits at y * imgExtentWidth + x.
            float[] linlizeImg = new float[imgExtentWidth * imgHeight];
            float minValue = float.MaxValue, maxValue = float.MinValue;

            byte[] convertedArray = new byte[imgExtentWidth * imgHeight];
            byte[] scanTempArr = new byte[imgExtentWidth * imgHeight * 3];
            object rangeLock = new object();
            // Rows run in parallel. Each row keeps its own min and max and merges them under
            // rangeLock, so only one row at a time updates maxValue and minValue.
            Parallel.For(0, imgHeight, i =>
            {
                float rowMax = float.MinValue, rowMin = float.MaxValue;
                // Padded columns copy the pixel to their left, which this row has just written, so
                // the left-to-right order inside a row matters. Padded values are left out of the
                // row's min and max.
                for (int j = 0; j < imgExtentWidth; j++)
                    if (j < imgWidth)
                    {
                        // Transposes from the [x][y] input into row-major order.
                        linlizeImg[i * imgExtentWidth + j] = arrayData[j][i];
                        if (linlizeImg[i * imgExtentWidth + j] > rowMax)
                            rowMax = linlizeImg[i * imgExtentWidth + j];
                        if (linlizeImg[i * imgExtentWidth + j] < rowMin)
                            rowMin = linlizeImg[i * imgExtentWidth + j];
                    }
                    else
                        linlizeImg[i * imgExtentWidth + j] = linlizeImg[i * imgExtentWidth + j - 1];
                lock (rangeLock)
                {
                    if (rowMax > maxValue)
                        maxValue = rowMax;
                    if (rowMin < minValue)
                        minValue = rowMin;
                }
            });

            // When every value is equal, the stretch would divide by zero, so values are written
            // raw and must then be in 0..255.
            if (maxValue == minValue)
                for (int i = 0; i < linlizeImg.Length; i++)
                    convertedArray[i] = Convert.ToByte(linlizeImg[i]);
            else
                for (int i = 0; i < linlizeImg.Length; i++)
                {
                    // Maps min to 0 and max to 255. For example, with min 10 and max 30, the value
                    // 20 becomes (20 - 10) / 20 * 255 = 127.5, which Convert.ToByte rounds to
                    // even, giving 128.
                    linlizeImg[i] -= minValue;
                    linlizeImg[i] /= (maxValue - minValue);
                    linlizeImg[i] *= 255;
                    convertedArray[i] = Convert.ToByte(linlizeImg[i]);
                }


            int curr = 0;
            // Each gray byte is repeated for blue, green and red, filling the three bytes of a
            // 24bpp pixel.
            for (int i = 0; i < convertedArray.Length; i++)
            {
                scanTempArr[curr] = convertedArray[i];
                scanTempArr[curr + 1] = convertedArray[i];
                scanTempArr[curr + 2] = convertedArray[i];
                curr += 3;
            }

            // The bitmap uses the padded width so its stride matches the layout of scanTempArr.
            Bitmap res = new Bitmap(imgExtentWidth, imgHeight, PixelFormat.Format24bppRgb);
            System.Drawing.Imaging.BitmapData sdata = res.LockBits(new Rectangle(0, 0, imgExtentWidth, imgHeight), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            // One copy covers every row because the stride equals imgExtentWidth * 3.
            System.Runtime.InteropServices.Marshal.Copy(scanTempArr, 0, sdata.Scan0, scanTempArr.Length);
            res.UnlockBits(sdata);

            // Clone crops off the padded columns, giving a bitmap of the original width; only the
            // clone is returned.
            Bitmap temp = res.Clone(new Rectangle(0, 0, imgWidth, imgHeight), PixelFormat.Format24bppRgb);
            res.Dispose();
            scanTempArr = null;
            convertedArray = null;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            return temp;
        }

        /// <summary>
        /// Same pipeline as ToBitmapLinear24BitGray without the min/max scan or stretch: values go
        /// straight to Convert.ToByte, so they must already be in 0..255.
        /// </summary>
        private static Bitmap ToBitmapNoLinear24BitGray(float[][] arrayData)
        {
            int imgWidth = arrayData.Length, imgExtentWidth = 0, imgHeight = arrayData[0].Length;
            if (imgWidth % 4 == 0)
                imgExtentWidth = imgWidth;
            else
                imgExtentWidth = imgWidth - (imgWidth % 4) + 4;

            if (imgExtentWidth * imgHeight > 178000000)
                throw new Exception("Data is too huge to convert");

            float[] linlizeImg = new float[imgExtentWidth * imgHeight];

            byte[] convertedArray = new byte[imgExtentWidth * imgHeight];
            byte[] scanTempArr = new byte[imgExtentWidth * imgHeight * 3];
            Parallel.For(0, imgHeight, i =>
            {
                for (int j = 0; j < imgExtentWidth; j++)
                    if (j < imgWidth)
                        linlizeImg[i * imgExtentWidth + j] = arrayData[j][i];
                    else
                        linlizeImg[i * imgExtentWidth + j] = linlizeImg[i * imgExtentWidth + j - 1];
            });

            for (int i = 0; i < linlizeImg.Length; i++)
                convertedArray[i] = Convert.ToByte(linlizeImg[i]);


            int curr = 0;
            for (int i = 0; i < convertedArray.Length; i++)
            {
                scanTempArr[curr] = convertedArray[i];
                scanTempArr[curr + 1] = convertedArray[i];
                scanTempArr[curr + 2] = convertedArray[i];
                curr += 3;
            }

            Bitmap res = new Bitmap(imgExtentWidth, imgHeight, PixelFormat.Format24bppRgb);
            System.Drawing.Imaging.BitmapData sdata = res.LockBits(new Rectangle(0, 0, imgExtentWidth, imgHeight), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            System.Runtime.InteropServices.Marshal.Copy(scanTempArr, 0, sdata.Scan0, scanTempArr.Length);
            res.UnlockBits(sdata);

            Bitmap temp = res.Clone(new Rectangle(0, 0, imgWidth, imgHeight), PixelFormat.Format24bppRgb);
            res.Dispose();
            scanTempArr = null;
            convertedArray = null;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            return temp;
        }

        /// <summary>
        /// The stretch writes back into arrayData, so callers pass a copy of their own array. Each
        /// channel is scaled by its own min and max.
        /// </summary>
        private static Bitmap ToBitmapLinear24BitRGB(float[][][] arrayData) // R, G, B
        {
            // arrayData is [channel][x][y]; width and height come from channel 0 only.
            int imgWidth = arrayData[0].Length, imgHeight = arrayData[0][0].Length, imgExtentWidth;
            float
                max1 = float.MinValue,
                min1 = float.MaxValue,
                max2 = float.MinValue,
                min2 = float.MaxValue,
                max3 = float.MinValue,
                min3 = float.MaxValue;

            // A single pass over all pixels finds the min and max of each channel.
            for (int i = 0; i < imgHeight; i++)
                for (int j = 0; j < imgWidth; j++)
                {
                    if (max1 < arrayData[0][j][i])      // Max1
                        max1 = arrayData[0][j][i];
                    if (min1 > arrayData[0][j][i])      // Min1
                        min1 = arrayData[0][j][i];

                    if (max2 < arrayData[1][j][i])      // Max2
                        max2 = arrayData[1][j][i];
                    if (min2 > arrayData[1][j][i])      // Min2
                        min2 = arrayData[1][j][i];

                    if (max3 < arrayData[2][j][i])      // Max3
                        max3 = arrayData[2][j][i];
                    if (min3 > arrayData[2][j][i])      // Min3
                        min3 = arrayData[2][j][i];
                }
            // The stretch runs only when all three channels vary. If any one is constant, all
            // three keep their raw values, which must then be in 0..255.
            if (max1 != min1 && max2 != min2 && max3 != min3)
                for (int i = 0; i < imgHeight; i++)
                    for (int j = 0; j < imgWidth; j++)
                    {
                        arrayData[0][j][i] = ((arrayData[0][j][i] - min1) / (max1 - min1)) * 255;
                        arrayData[1][j][i] = ((arrayData[1][j][i] - min2) / (max2 - min2)) * 255;
                        arrayData[2][j][i] = ((arrayData[2][j][i] - min3) / (max3 - min3)) * 255;
                    }

            Bitmap res = new Bitmap(imgWidth, imgHeight, PixelFormat.Format24bppRgb);
            System.Drawing.Imaging.BitmapData data = res.LockBits(new Rectangle(0, 0, imgWidth, imgHeight), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);

            // Here the row length comes from LockBits rather than from padding the width. The
            // stride is width * 3 rounded up to a multiple of 4 bytes, for example width 5 gives
            // 15 pixel bytes and a stride of 16.
            imgExtentWidth = data.Stride;
            float[] linlizeImg = new float[imgExtentWidth * imgHeight];
            if (imgExtentWidth * imgHeight > 178000000)
                throw new Exception("Data is too huge to convert");

            // Bytes go in as blue, green, red because that is the memory order of Format24bppRgb,
            // while the input channels are red, green, blue.
            Parallel.For(0, imgHeight, i =>
            {
                // j steps by three bytes. In the row padding only the byte at each step is set,
                // copying the byte before it; for width 5, byte 15 copies byte 14.
                for (int j = 0; j < imgExtentWidth; j += 3)
                    if (j < imgWidth * 3)
                    {
                        linlizeImg[i * imgExtentWidth + j] = arrayData[2][j / 3][i];
                        linlizeImg[i * imgExtentWidth + j + 1] = arrayData[1][j / 3][i];
                        linlizeImg[i * imgExtentWidth + j + 2] = arrayData[0][j / 3][i];
                    }
                    else
                        linlizeImg[i * imgExtentWidth + j] = linlizeImg[i * imgExtentWidth + j - 1];
            });

            // Padding bytes are converted too, because the copy below covers stride * height
            // bytes.
            byte[] scanTempArr = new byte[imgExtentWidth * imgHeight];
            for (int i = 0; i < linlizeImg.Length; i++)
                scanTempArr[i] = Convert.ToByte(linlizeImg[i]);

            System.Runtime.InteropServices.Marshal.Copy(scanTempArr, 0, data.Scan0, scanTempArr.Length);
            res.UnlockBits(data);
            // Clone gives a separate bitmap of the same size, so res can be disposed right after.
            Bitmap temp = res.Clone(new Rectangle(0, 0, imgWidth, imgHeight), PixelFormat.Format24bppRgb);

            res.Dispose();
            scanTempArr = null;
            linlizeImg = null;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            return temp;
        }

        /// <summary>
        /// Same packing as ToBitmapLinear24BitRGB without the stretch; arrayData is only read, and
        /// every value must already be in 0..255.
        /// </summary>
        private static Bitmap ToBitmapNoLinear24BitRGB(float[][][] arrayData) // R, G, B
        {
            int imgWidth = arrayData[0].Length, imgHeight = arrayData[0][0].Length, imgExtentWidth;
            Bitmap res = new Bitmap(imgWidth, imgHeight, PixelFormat.Format24bppRgb);
            System.Drawing.Imaging.BitmapData data = res.LockBits(new Rectangle(0, 0, imgWidth, imgHeight), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);

            imgExtentWidth = data.Stride;
            float[] linlizeImg = new float[imgExtentWidth * imgHeight];
            if (imgExtentWidth * imgHeight > 178000000)
                throw new Exception("Data is too huge to convert");

            Parallel.For(0, imgHeight, i =>
            {
                for (int j = 0; j < imgExtentWidth; j += 3)
                    if (j < imgWidth * 3)
                    {
                        linlizeImg[i * imgExtentWidth + j] = arrayData[2][j / 3][i];
                        linlizeImg[i * imgExtentWidth + j + 1] = arrayData[1][j / 3][i];
                        linlizeImg[i * imgExtentWidth + j + 2] = arrayData[0][j / 3][i];
                    }
                    else
                        linlizeImg[i * imgExtentWidth + j] = linlizeImg[i * imgExtentWidth + j - 1];
            });

            byte[] scanTempArr = new byte[imgExtentWidth * imgHeight];
            for (int i = 0; i < linlizeImg.Length; i++)
                scanTempArr[i] = Convert.ToByte(linlizeImg[i]);

            System.Runtime.InteropServices.Marshal.Copy(scanTempArr, 0, data.Scan0, scanTempArr.Length);
            res.UnlockBits(data);
            Bitmap temp = res.Clone(new Rectangle(0, 0, imgWidth, imgHeight), PixelFormat.Format24bppRgb);

            res.Dispose();
            scanTempArr = null;
            linlizeImg = null;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            return temp;
        }

        private static T[][][] FromBmpFile<T>(string filename)
        {
            // new Bitmap(filename) decodes any format GDI+ supports, and locking with
            // Format24bppRgb presents each row as 24-bit blue-green-red bytes.
            Bitmap res = new Bitmap(filename);
            byte[][] bytes = new byte[res.Height][];

            int imgHeight = res.Height, imgWidth = res.Width, dataStride = 0;

            for (int i = 0; i < res.Height; i++)
            {
                // Rows are locked one at a time as 1-pixel-high rectangles and copied out as
                // stride bytes. The stride is the same for every row, since all rows share the
                // width.
                System.Drawing.Imaging.BitmapData sdata = res.LockBits(new Rectangle(new Point(0, i), new Size(imgWidth, 1)), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                dataStride = sdata.Stride;
                bytes[i] = new byte[sdata.Stride];
                System.Runtime.InteropServices.Marshal.Copy(sdata.Scan0, bytes[i], 0, bytes[i].Length);
                res.UnlockBits(sdata);
            }
            T[][][] dImage = new T[3][][];
            for (int i = 0; i < 3; i++)
            {
                dImage[i] = new T[imgWidth][];
                for (int j = 0; j < imgWidth; j++)
                    dImage[i][j] = new T[imgHeight];
            }

            // At most three worker threads convert rows in each parallel loop below.
            ParallelOptions opts = new ParallelOptions();
            opts.MaxDegreeOfParallelism = 3;
            Parallel.For(0, imgHeight, opts, h =>
            {
                // Bytes past imgWidth * 3 are row padding and are skipped. dImage[0], [1] and [2]
                // receive blue, green and red, in memory order.
                for (int w = 0; w < dataStride; w += 3)
                    if (w < imgWidth * 3)
                    {
                        dImage[0][w / 3][h] = (T)Convert.ChangeType(bytes[h][w], typeof(T));
                        dImage[1][w / 3][h] = (T)Convert.ChangeType(bytes[h][w + 1], typeof(T));
                        dImage[2][w / 3][h] = (T)Convert.ChangeType(bytes[h][w + 2], typeof(T));
                    }
            });

            // A second pass swaps channels 0 and 2 to give red, green, blue, the layout the RGB
            // builders read.
            T[][][] resImage = new T[3][][];
            for (int i = 0; i < 3; i++)
            {
                resImage[i] = new T[imgWidth][];
                for (int j = 0; j < imgWidth; j++)
                    resImage[i][j] = new T[imgHeight];
            }
            Parallel.For(0, imgHeight, opts, i =>
                {
                    for (int j = 0; j < imgWidth; j++)
                    {
                        resImage[2][j][i] = dImage[0][j][i];
                        resImage[1][j][i] = dImage[1][j][i];
                        resImage[0][j][i] = dImage[2][j][i];
                    }
                });
            res.Dispose();
            dImage = null;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            return resImage;
        }

        private static T[][][] FromImage<T>(Image img)
        {
            // Copying into a new Bitmap lets any Image be read. The whole image is locked at once,
            // so pixel (x, y) starts at byte y * Stride + x * 3.
            Bitmap res = new Bitmap(img);
            BitmapData data = res.LockBits(new Rectangle(new Point(), res.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            int imgHeight = res.Height, imgWidth = res.Width;
            byte[] bytes = new byte[data.Stride * imgHeight];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);

            T[][][] dImage = new T[3][][];
            for (int i = 0; i < 3; i++)
            {
                dImage[i] = new T[imgWidth][];
                for (int j = 0; j < imgWidth; j++)
                    dImage[i][j] = new T[imgHeight];
            }
            Parallel.For(0, imgHeight, h =>
            {
                for (int w = 0; w < data.Stride; w += 3)
                    if (w < imgWidth * 3)
                    {
                        dImage[0][w / 3][h] = (T)Convert.ChangeType(bytes[h * data.Stride + w], typeof(T));
                        dImage[1][w / 3][h] = (T)Convert.ChangeType(bytes[h * data.Stride + w + 1], typeof(T));
                        dImage[2][w / 3][h] = (T)Convert.ChangeType(bytes[h * data.Stride + w + 2], typeof(T));
                    }
            });

            // data.Width and data.Height equal imgWidth and imgHeight, since the lock covers the
            // whole bitmap.
            T[][][] resImage = new T[3][][];
            for (int i = 0; i < 3; i++)
            {
                resImage[i] = new T[data.Width][];
                for (int j = 0; j < data.Width; j++)
                    resImage[i][j] = new T[data.Height];
            }
            Parallel.For(0, data.Height, i =>
            {
                for (int j = 0; j < data.Width; j++)
                {
                    resImage[2][j][i] = dImage[0][j][i];
                    resImage[1][j][i] = dImage[1][j][i];
                    resImage[0][j][i] = dImage[2][j][i];
                }
            });
            // Unlocking comes only after every read from bytes and data; img itself is left to the
            // caller.
            res.UnlockBits(data);
            res.Dispose();
            return resImage;
        }

        /// <summary>
        /// Copies image[0..2] into float jagged arrays [channel][x][y], one channel per parallel
        /// iteration. Any entries after the third are ignored.
        /// </summary>
        private static float[][][] ToFloat<T>(T[][,] image)
        {
            float[][][] tempImage = new float[3][][];
            Parallel.For(0, 3, j =>
            {
                tempImage[j] = new float[image[j].GetLength(0)][];
                for (int i = 0; i < tempImage[j].Length; i++)
                {
                    tempImage[j][i] = new float[image[j].GetLength(1)];
                    for (int k = 0; k < tempImage[j][i].Length; k++)
                        tempImage[j][i][k] = Convert.ToSingle(image[j][i, k]);
                }
            });
            return tempImage;
        }

        /// <summary>
        /// Deep copy to float, so the linear RGB builder can stretch the copy without touching the
        /// caller's array; each column keeps its own length.
        /// </summary>
        private static float[][][] ToFloat<T>(T[][][] image)
        {
            float[][][] tempImage = new float[3][][];
            Parallel.For(0, 3, j =>
            {
                tempImage[j] = new float[image[j].Length][];
                for (int i = 0; i < tempImage[j].Length; i++)
                {
                    tempImage[j][i] = new float[image[j][i].Length];
                    for (int k = 0; k < tempImage[j][i].Length; k++)
                        tempImage[j][i][k] = Convert.ToSingle(image[j][i][k]);
                }
            });
            return tempImage;
        }

        /// <summary>
        /// Gray counterpart: copies [x][y] element by element with Convert.ToSingle, sequentially.
        /// </summary>
        private static float[][] ToFloat<T>(T[][] image)
        {
            float[][] tempImage = new float[image.Length][];
            for (int i = 0; i < tempImage.Length; i++)
            {
                tempImage[i] = new float[image[i].Length];
                for (int j = 0; j < tempImage[i].Length; j++)
                    tempImage[i][j] = Convert.ToSingle(image[i][j]);
            }
            return tempImage;
        }

        /// <summary>
        /// Turns [x, y] into jagged [x][y], with width from dimension 0 and height from dimension
        /// 1.
        /// </summary>
        private static float[][] ToFloat<T>(T[,] image)
        {
            float[][] tempImage = new float[image.GetLength(0)][];
            for (int i = 0; i < tempImage.Length; i++)
            {
                tempImage[i] = new float[image.GetLength(1)];
                for (int j = 0; j < tempImage[i].Length; j++)
                    tempImage[i][j] = Convert.ToSingle(image[i, j]);
            }
            return tempImage;
        }

        #endregion
    }
}
