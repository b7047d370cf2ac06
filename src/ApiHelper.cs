/*
 * Holds request helpers for images and the SQL database. ConvertImage decodes an image with
 * Magick.NET, can resize, pad and re-encode it, and writes the result to a new memory stream;
 * ConvertImageAsync wraps it for byte arrays and a format name. ParseCredentialsAsync picks the
 * credential header from the request. CreateConnectionAsync turns those credentials into a
 * per-user SqlConnection built on the service's base connection string. TestDatabaseConnection
 * probes that base connection with retries and logs each outcome.
 */
using ImageMagick;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

internal static class ApiHelper
{
    /// <summary>
    /// Returns a stream at position 0 that the caller owns and must dispose. A zero width, height
    /// or quality means keep or derive that value, as traced below.
    /// </summary>
    public static Stream ConvertImage(Stream source, MagickFormat format, int width, int height, int quality) {
        var output = new MemoryStream();
        try {
            using (var image = new MagickImage(source)) {
                // If the format already matches and no size or quality is asked for, the image is
                // written out without changes.
                if (image.Format == format && width == 0 && height == 0 && quality == 0) {
                    image.Write(output);
                    output.Position = 0;
                    return output;
                }
                if (width == 0 && height == 0) {
                    width = (int)image.Width;
                    height = (int)image.Height;
                }
                else {
                    // When only one side is zero, it is derived from the other so the aspect ratio
                    // is kept. For example, an 800x600 source with width 0 and height 150 gives a
                    // width of 800*150/600 = 200.
                    if (width == 0)
                    {
                        width = (int)(image.Width * height / image.Height);
                    }
                    if (height == 0)
                    {
                        height = (int)(image.Height * width / image.Width);
                    }
                }
                if (quality == 0)
                {
                    quality = 100;
                }
                image.Quality = (uint)quality;
                image.Scale((uint)width, (uint)height);
                // This makes the canvas exactly width by height around the center, with a
                // transparent fill wherever the scaled image is smaller.
                image.Extent((uint)width, (uint)height, Gravity.Center, MagickColors.Transparent);
                image.Write(output, format);
                output.Position = 0;
                return output;
            }
        }
        catch {
            throw;
        }
    }

    public static async Task<byte[]> ConvertImageAsync(byte[] imageBytes, string formatName, int width, int height, int quality)
    {
        using (var input = new MemoryStream(imageBytes)) {
            // Format names match without regard to case; an unknown name throws before any image
            // is decoded.
            MagickFormat format = Enum.Parse<MagickFormat>(formatName, ignoreCase: true);
            using (Stream converted = ConvertImage(input, format, width, height, quality)) {
                using (var result = new MemoryStream()) {
                    await converted.CopyToAsync(result).ConfigureAwait(continueOnCapturedContext: false);
                    result.Position = 0;
                    return result.ToArray();
                }
            }
        }
    }

    /// <summary>
    /// The connection is returned unopened, and the caller disposes it. Errors from the credential
    /// lookup in ApiCredentials also come out of this method.
    /// </summary>
    public static async Task<SqlConnection> CreateConnectionAsync(HttpContext context) {
        ApiCredentials credentials = await ApiHelper.ParseCredentialsAsync(context).ConfigureAwait(continueOnCapturedContext: false);
        if (!credentials.IsValid()) {
            throw new Exception(ResourceStrings.GetString(724702783));
        }
        // Only the catalog, user and password change; every other setting comes from the base
        // string.
        return new SqlConnection(new SqlConnectionStringBuilder(NexusAPIService.Sql.ConnectionString) {
            InitialCatalog = credentials.GetDatabase(),
            UserID = credentials.GetUserId(),
            Password = credentials.GetPassword()
        }.ToString());
    }

    public static Task<ApiCredentials> ParseCredentialsAsync(HttpContext context) {
        // Takes the first header value that starts with the expected prefix, ignoring case. If no
        // value matches, the null header gives invalid credentials.
        string header = context.Request.Headers[ResourceStrings.GetString(724710215)].FirstOrDefault((string value) => value.StartsWith(ResourceStrings.GetString(724709520), StringComparison.OrdinalIgnoreCase));
        return ApiCredentials.ParseAsync(header);
    }

    public static bool TestDatabaseConnection() {
        var builder = new SqlConnectionStringBuilder(NexusAPIService.Sql.ConnectionString) {
            ConnectTimeout = 3
        };
        using (var connection = new SqlConnection(builder.ToString())) {
            // Makes up to three attempts, each with a three-second connect timeout, and stops at
            // the first success.
            for (int attempt = 0; attempt < 3 && connection.State != ConnectionState.Open; attempt++) {
                Serilog.Log.ForContext(typeof(ApiHelper)).Information(ResourceStrings.GetString(724702744));
                try {
                    connection.Open();
                    break;
                }
                catch (Exception ex) {
                    Serilog.Log.ForContext(typeof(ApiHelper)).Error(ResourceStrings.GetString(724702842) + Environment.NewLine + ex.Message);
                }
            }
            // Only this result is kept; the connection itself is disposed when the using block
            // ends.
            if (connection.State == ConnectionState.Open) {
                Serilog.Log.ForContext(typeof(ApiHelper)).Information(ResourceStrings.GetString(724702813));
                return true;
            }
            Serilog.Log.ForContext(typeof(ApiHelper)).Fatal(ResourceStrings.GetString(724703136));
        }
        return false;
    }
}
