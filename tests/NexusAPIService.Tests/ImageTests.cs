/*
 * Builds a solid red PNG in memory, runs it through ApiHelper.ConvertImageAsync and decodes the
 * returned bytes to check their format and size.
 */
using ImageMagick;

namespace NexusAPIService.Tests
{
    public sealed class ImageTests
    {
        private static byte[] Png(uint width, uint height)
        {
            using var image = new MagickImage(MagickColors.Red, width, height);
            return image.ToByteArray(MagickFormat.Png);
        }

        [Fact]
        public async Task ConvertsToTheFormatAndWidthAskedForKeepingTheAspectRatio()
        {
            // A 200×100 source asked for width 50 must come out 50×25, which halves both sides.
            byte[] converted = await ApiHelper.ConvertImageAsync(Png(200, 100), "jpeg", 50, 0, 80);

            using var result = new MagickImage(converted);
            Assert.Equal(MagickFormat.Jpeg, result.Format);
            Assert.Equal(50u, result.Width);
            Assert.Equal(25u, result.Height);
        }
    }
}
