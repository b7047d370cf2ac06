/*
 * Exposes an authorized HTTP API that mostly forwards calls to SQL Server stored procedures and
 * writes their results back to the client. Each action opens its own connection, usually through
 * ApiHelper.CreateConnectionAsync with the current request, and where it takes a body it passes
 * the raw JSON text as one "idn" parameter. Streaming actions set status and content type first,
 * copy column 0 of every result row into the response body, and on failure call ReportFailure. The
 * other actions return 200 with a ResponseMessageStruct, or 500 with the same struct marked
 * IsError. Every failure is logged with the client address and, where one is known, the database
 * name.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using System.Data;
using Microsoft.Data.SqlClient;
using System.IO;
using ImageMagick;
using Microsoft.AspNetCore.StaticFiles;

namespace NexusAPIService
{
    /// <summary>
    /// Every action needs an authenticated caller unless it carries AllowAnonymous, as Default and
    /// AnonymousRequest do; all routes sit under the api prefix.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api")]
    public class Controller : ControllerBase
    {
        /// <summary>
        /// Holds no fields; each action reads what it needs from the request through the
        /// ControllerBase members.
        /// </summary>
        public Controller(){ }

        /// <summary>
        /// Lets the client of a route that writes its own body learn of a failure: an error
        /// status, or a cut connection once the body has begun.
        /// </summary>
        private void ReportFailure()
        {
            // Once headers and part of the body are sent, ASP.NET Core no longer lets the status
            // code change, so dropping the connection is the only signal left; before that, a 500
            // with an empty body is enough, since the action returns right after.
            if (Response.HasStarted) HttpContext.Abort();
            else Response.StatusCode = StatusCodes.Status500InternalServerError;
        }

        /// <summary>
        /// sanatate apelare API
        /// </summary>
        [HttpPost]//folosit la monitorizare
        [HttpGet]
        [Route("")]
        [AllowAnonymous]
        public async Task Default()
        {
            // Logs the full requested URL and client address for every call; the route touches no
            // database, so it answers even when SQL Server is down.
            Serilog.Log.ForContext("RemoteIpAddress", Request.HttpContext.Connection.RemoteIpAddress).ForContext<Controller>().Information
                (
                    $"sanatate apelare API [\"{Request.Scheme}://{Request.Host}{Request.Path}{Request.QueryString}\"]"
                );

            Response.StatusCode = StatusCodes.Status200OK;
            Response.ContentType = "text/plain";

            // A StreamWriter built on a stream defaults to UTF-8 without a byte-order mark, so the
            // body is exactly the two ASCII bytes "OK".
            StreamWriter s = new StreamWriter(this.Response.Body);
#pragma warning disable CA2007 // Consider calling ConfigureAwait on the awaited task
            await s.WriteAsync("OK").ConfigureAwait(false);
            // The writer is never disposed here, so without this flush the text would stay in its
            // buffer and the client would get an empty body.
            await s.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// apel procedura API v3
        /// </summary>
        [HttpPost]
        [Route("v3/{categorie}/{procedura}")]
        public async Task ProceduraAPI(string categorie, string procedura, [FromBody] JsonElement body)
        {
            // Declared outside the try so the catch can tag the log entry with the database name;
            // it stays empty if creating the connection fails.
            string database = string.Empty;

            try
            {
                Response.StatusCode = StatusCodes.Status200OK;
                // Status and content type are set before any body write, because the first write
                // commits the headers and they can no longer change.
                Response.ContentType = ResourceStrings.GetString(724709607);

                using SqlConnection connection = await ApiHelper.CreateConnectionAsync(Request.HttpContext).ConfigureAwait(false);
                // Read before opening, so the name comes from the connection string that ApiHelper
                // built for this request.
                database = connection.Database;
                await connection.OpenAsync(HttpContext.RequestAborted).ConfigureAwait(false);

                using SqlCommand sqlCmd = connection.CreateCommand();
                sqlCmd.CommandTimeout = Sql.CommandTimeout;
                sqlCmd.CommandType = CommandType.StoredProcedure;
                // Schema and procedure come straight from the route, each wrapped in brackets with
                // every closing bracket doubled; category x and procedure a]b give [x].[a]]b].
                sqlCmd.CommandText = $"[{categorie?.Replace("]", "]]")}].[{procedura?.Replace("]", "]]")}]";

                // GetRawText returns the body's JSON exactly as sent. When it is blank the
                // procedure is called with no idn, and SQL Server then fails the call if idn has
                // no default.
                string rawText = body.GetRawText();
                if (!string.IsNullOrWhiteSpace(rawText))
                {
                    sqlCmd.Parameters.AddWithValue("idn", rawText);
                }

                using SqlDataReader sqlDataReader = await sqlCmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess, HttpContext.RequestAborted).ConfigureAwait(false);
                // With no rows nothing is written, and the client receives 200 with an empty body.
                if (sqlDataReader.HasRows)
                {
                    // The byte buffer is sized with GetMaxByteCount, which for UTF-8 is (chars +
                    // 1) * 3, so one GetBytes call over a full char buffer always fits.
                    char[] buffer = new char[0x7F1];
                    byte[] encodedBuffer = new byte[System.Text.Encoding.UTF8.GetMaxByteCount(buffer.Length)];
                    // One Encoder serves the whole response, so a surrogate pair split across two
                    // chunks is held back and finished on the next call instead of being replaced.
                    System.Text.Encoder encoder = System.Text.Encoding.UTF8.GetEncoder();
                    // charMemory wraps the same array, so chars that ReadAsync puts into
                    // charMemory are the ones GetBytes reads from buffer.
                    Memory<char> charMemory = buffer.AsMemory();

                    int charsRead;

                    // SequentialAccess makes column 0 readable only once and in order, as a
                    // stream; the text of each row follows the previous one with no separator.
                    while (await sqlDataReader.ReadAsync(HttpContext.RequestAborted).ConfigureAwait(false))
                    {
                        using TextReader tr = sqlDataReader.GetTextReader(0);
                        do
                        {
                            // ReadAsync returns 0 only at the end of the column; that last pass
                            // calls GetBytes with flush true, which emits any held-back character
                            // before the loop stops.
                            charsRead = await tr.ReadAsync(charMemory, HttpContext.RequestAborted).ConfigureAwait(false);
                            int bytesToWrite = encoder.GetBytes(buffer, 0, charsRead, encodedBuffer, 0, charsRead == 0);

                            // Each chunk is flushed at once, so the client receives data while the
                            // procedure's output is still being read.
                            await base.Response.Body.WriteAsync(encodedBuffer, 0, bytesToWrite, HttpContext.RequestAborted).ConfigureAwait(false);
                            await base.Response.Body.FlushAsync(HttpContext.RequestAborted).ConfigureAwait(false);
                        } while (charsRead > 0);
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.ForContext("RemoteIpAddress", Request.HttpContext.Connection.RemoteIpAddress).ForContext(ResourceStrings.GetString(724713458), database).ForContext<Controller>().Error(ex
                    , ex.Message ?? string.Empty);
                // The exception is swallowed here, so the action ends normally and the client
                // learns of the failure only through the status code or the cut connection.
                ReportFailure();
            }
        }

        /// <summary>
        /// Anonymous route: the id in the path is the only input, and it chooses both the row in
        /// areq and the procedure that runs.
        /// </summary>
        [HttpGet]
        [Route("v3/areq/{id}")]
        [AllowAnonymous]
        public async Task AnonymousRequest(string id)
        {
            try
            {
                using DataTable dataTable = await Sql.ExecuteQueryAsync($"SELECT TOP(1) [id],[procedura] FROM [dbo].[areq] WHERE [id]=@id", new SqlParameter[]
                {
                    new SqlParameter("id",id)
                }, CommandType.Text, null).ConfigureAwait(false);

                // An unknown id throws into the catch, so the client gets 500 rather than 404.
                if (dataTable.Rows.Count == 0)
                    throw new Exception("nou gasit");

                // The procedura column chooses text or binary output below, while the stored id
                // supplies the schema part of the procedure name.
                string tipContinut = dataTable.Rows[0]["procedura"].ToString().Trim();
                string idCerere = dataTable.Rows[0]["id"].ToString().Trim();

                Response.StatusCode = StatusCodes.Status200OK;
                Response.ContentType = "text/plain";

                using SqlConnection connection = new SqlConnection(Sql.ConnectionString);
#pragma warning disable CA2007 // Consider calling ConfigureAwait on the awaited task
                // Opens a connection from Sql.ConnectionString, not from
                // ApiHelper.CreateConnectionAsync as the authorized routes do.
                await connection.OpenAsync(HttpContext.RequestAborted).ConfigureAwait(false);

                using SqlCommand sqlCmd = connection.CreateCommand();
                sqlCmd.CommandTimeout = Sql.CommandTimeout;
                sqlCmd.CommandType = CommandType.StoredProcedure;
                // The trimmed stored id, with closing brackets doubled, opens the bracketed name;
                // the rest of the command text comes from ResourceStrings.
                sqlCmd.CommandText = $"[{idCerere.Replace("]", "]]")}" + ResourceStrings.GetString(724713392);
                // The route id is passed as the parameter, not the trimmed value read from the
                // table.
                sqlCmd.Parameters.AddWithValue("id", id);

                using SqlDataReader sqlDataReader = await sqlCmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess, HttpContext.RequestAborted).ConfigureAwait(false);
                if (sqlDataReader.HasRows)
                {
                    char[] buffer = new char[0x7F1];
                    byte[] encodedBuffer = new byte[System.Text.Encoding.UTF8.GetMaxByteCount(buffer.Length)];
                    System.Text.Encoder encoder = System.Text.Encoding.UTF8.GetEncoder();
                    Memory<char> charMemory = buffer.AsMemory();

                    int charsRead = 0;
                    int bytesToWrite = 0;

                    while (await sqlDataReader.ReadAsync(HttpContext.RequestAborted).ConfigureAwait(false))
                    {
                        // Text types go through the chunked encoder loop so the output is UTF-8;
                        // any other value copies column 0 as raw bytes.
                        if (tipContinut == "text/plain" || tipContinut == ResourceStrings.GetString(724709607))
                        {
                            using TextReader tr = sqlDataReader.GetTextReader(0);
                            do
                            {
                                charsRead = await tr.ReadAsync(charMemory, HttpContext.RequestAborted).ConfigureAwait(false);
                                bytesToWrite = encoder.GetBytes(buffer, 0, charsRead, encodedBuffer, 0, charsRead == 0);
                                await base.Response.Body.WriteAsync(encodedBuffer, 0, bytesToWrite, HttpContext.RequestAborted).ConfigureAwait(false);
                                await base.Response.Body.FlushAsync(HttpContext.RequestAborted).ConfigureAwait(false);
                            } while (charsRead > 0);
                        }
                        else
                        {
                            using Stream stream = sqlDataReader.GetStream(0);
                            // CopyToAsync reads the column in pieces, which SequentialAccess
                            // allows, so a large value is never held whole in memory.
                            await stream.CopyToAsync(base.Response.Body, HttpContext.RequestAborted).ConfigureAwait(false);
                            await stream.FlushAsync(HttpContext.RequestAborted).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // No database name is known on this route, so the log entry is tagged with a fixed
                // ResourceStrings value instead.
                Serilog.Log.ForContext("RemoteIpAddress", Request.HttpContext.Connection.RemoteIpAddress).ForContext(ResourceStrings.GetString(724713458), ResourceStrings.GetString(724713442)).ForContext<Controller>().Error(ex
                    , ex.Message ?? string.Empty);
                ReportFailure();
            }
        }

        /// <summary>
        /// Width, height and quality default to 0 and are bound from the query string; 0 is handed
        /// on as is to the image conversion.
        /// </summary>
        [HttpPost]
        [HttpGet]
        [Route("v3/read/arhiva/{id_document}/{width=width?:int:min(0)}/{height=height?:int:min(0)}/{quality=quality?:int:range(0,100)}")]
        public async Task GetImagineArhivaAsync([FromRoute] string id_document
            , [FromQuery] int width = 0
            , [FromQuery] int height = 0
            , [FromQuery] int quality = 0)
        {
            string database = string.Empty;

            try
            {
                string nume_document = string.Empty;

                // A trailing extension on id_document chooses the output format: "abc.png" becomes
                // id "abc" with extension "png", while "abc" keeps an empty extension.
                string extensieDorita = Path.GetExtension(id_document).ToLower();
                if (!string.IsNullOrWhiteSpace(extensieDorita))
                {
                    id_document = Path.GetFileNameWithoutExtension(id_document);
                    extensieDorita = extensieDorita.Remove(0, 1);
                }

                //GET REAL FILENAME
                using (SqlConnection connection = await ApiHelper.CreateConnectionAsync(Request.HttpContext).ConfigureAwait(false))
                {
                    // The name is read before any open, so the catch can log it even when the
                    // first procedure call fails.
                    database = connection.Database;

                    // The first call to IMAG_HTTP3 sends {"id":"abc","param":"filename"} and
                    // expects a file name back as a scalar.
                    SqlParameter[] sqlParams = new SqlParameter[] {
                        new SqlParameter("idn", System.Text.Json.JsonSerializer.Serialize(new { id = id_document, param = "filename" }))
                    };

                    nume_document = await Sql.ExecuteScalarAsync<string>("INTFLUX.[IMAG_HTTP3]", sqlParams, System.Data.CommandType.StoredProcedure, connection).ConfigureAwait(false);
                }

                // With no extension in the request, the whole returned value, trimmed and
                // lower-cased, is used as the extension; a null result throws here and ends in the
                // catch.
                if (string.IsNullOrWhiteSpace(extensieDorita))
                {
                    extensieDorita = nume_document.Trim().ToLower();
                }

                // The content type is looked up through a made-up name "file.<ext>"; an empty or
                // unknown extension falls back to text/plain.
                MyFileExtensionContentTypeProvider provider = new MyFileExtensionContentTypeProvider();
                if (string.IsNullOrWhiteSpace(extensieDorita) == true || provider.TryGetContentType($"file.{extensieDorita}", out string contentType) == false)
                {
                    contentType = "text/plain";
                }

                Response.StatusCode = StatusCodes.Status200OK;
                Response.ContentType = contentType;

                using SqlConnection sqlConnection = await ApiHelper.CreateConnectionAsync(Request.HttpContext).ConfigureAwait(false);
                {
                    await sqlConnection.OpenAsync(HttpContext.RequestAborted).ConfigureAwait(false);

                    using SqlCommand sqlCmd = sqlConnection.CreateCommand();
                    {
                        sqlCmd.CommandTimeout = Sql.CommandTimeout;
                        sqlCmd.CommandType = CommandType.StoredProcedure;
                        // The second call to the same procedure uses param "content" and returns
                        // the document bytes in a column named content.
                        sqlCmd.CommandText = "INTFLUX.[IMAG_HTTP3]";

                        sqlCmd.Parameters.AddWithValue("idn", System.Text.Json.JsonSerializer.Serialize(new { id = id_document, param = "content" }));

                        // Logs the id, chosen format and requested sizes before the read, so the
                        // entry exists even if streaming fails later.
                        Serilog.Log.ForContext("RemoteIpAddress", Request.HttpContext.Connection.RemoteIpAddress).ForContext(ResourceStrings.GetString(724713458), database).ForContext<Controller>().Information
                        (
                            $"\'{id_document}\' [{extensieDorita}] [{width},{height},{quality}]"
                        );

                        using SqlDataReader sqlDataReader = await sqlCmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess, HttpContext.RequestAborted).ConfigureAwait(false);
                        {
                            // Only the first row is used. With no row the exception fires after
                            // the status and content type are set but before any body, so
                            // ReportFailure can still send 500.
                            if (sqlDataReader.HasRows && await sqlDataReader.ReadAsync(HttpContext.RequestAborted).ConfigureAwait(false))
                            {
                                using Stream stream = sqlDataReader.GetStream("content");

                                // Any extension that Enum.TryParse maps to a MagickFormat,
                                // ignoring case (numeric strings included), is converted with
                                // ApiHelper.ConvertImage; "image" or an unparsable extension sends
                                // the stored bytes unchanged.
                                if (extensieDorita != "image" && Enum.TryParse(extensieDorita, ignoreCase: true, out MagickFormat targetFormat))
                                {
                                    using Stream targetStream = ApiHelper.ConvertImage(stream, targetFormat, width, height, quality);
                                    await targetStream.CopyToAsync(base.Response.Body, HttpContext.RequestAborted).ConfigureAwait(false);
                                    await targetStream.FlushAsync(HttpContext.RequestAborted).ConfigureAwait(false);
                                }
                                else
                                {
                                    await stream.CopyToAsync(base.Response.Body, HttpContext.RequestAborted).ConfigureAwait(false);
                                    await stream.FlushAsync(HttpContext.RequestAborted).ConfigureAwait(false);
                                }
                            }
                            else
                            {
                                throw new Exception("nu am gasit document");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.ForContext("RemoteIpAddress", Request.HttpContext.Connection.RemoteIpAddress).ForContext(ResourceStrings.GetString(724713458), database).ForContext<Controller>().Error(ex
                    , ex.Message ?? string.Empty);
                ReportFailure();
            }
        }

        [HttpPost]
        [HttpGet]
        [Route("v1/imagine/{id=id:int}/{size=size?:int}/{width=width?:int}/{height=height?:int}")]
        public async Task<IActionResult> GetImagineAsync([FromQuery] decimal id
            , [FromQuery] int width = 0
            , [FromQuery] int height = 0)
        {
            string database = string.Empty;

            try
            {
                DataTable dtb = null;
                using (SqlConnection connection = await ApiHelper.CreateConnectionAsync(Request.HttpContext).ConfigureAwait(false))
                {
                    database = connection.Database;
                    await connection.OpenAsync(HttpContext.RequestAborted).ConfigureAwait(false);

                    SqlParameter[] sqlParams = new SqlParameter[] { new SqlParameter("id", id) };
                    dtb = await Sql.ExecuteQueryAsync("[INTFLUX].[SP_IMG]", sqlParams, System.Data.CommandType.StoredProcedure, connection).ConfigureAwait(false);
                }

                // A missing row and a NULL FSIGN both throw into the catch, which answers 500 with
                // IsError set.
                if (dtb.Rows.Count > 0 && dtb.Rows[0]["FSIGN"] != DBNull.Value)
                {
                    byte[] Pfsign = (byte[])dtb.Rows[0]["FSIGN"];
                    string nume_document = dtb.Rows[0]["FNUMEFILENAME"].ToString().Trim();

                    // GetExtension keeps the leading dot, which Replace removes: "scan.JPG" gives
                    // "JPG", and a name without an extension gives an empty string.
                    string extensieDorita = System.IO.Path.GetExtension(nume_document).Replace(".", string.Empty);

                    // Quality 0 is passed, and the same width and height defaults of 0 reach the
                    // conversion when the query omits them.
                    var resizedImage = await ApiHelper.ConvertImageAsync(Pfsign, extensieDorita, width, height, 0).ConfigureAwait(false);

                    return Ok(new ResponseMessageStruct { IsError = false, Message = ResourceStrings.GetString(724713253), Result = System.Text.Json.JsonSerializer.Serialize(resizedImage) });
                }
                else
                {
                    throw new Exception("nu am gasit document");
                }
            }
            catch (Exception ex)
            {
                // The error response carries only the exception message, and the same struct,
                // serialized, becomes the log message.
                var resp = new ResponseMessageStruct { IsError = true, Message = ex.Message, Result = string.Empty };

                Serilog.Log.ForContext("RemoteIpAddress", Request.HttpContext.Connection.RemoteIpAddress).ForContext(ResourceStrings.GetString(724713458), database).ForContext<Controller>().Error(ex
                    , System.Text.Json.JsonSerializer.Serialize(resp) ?? string.Empty);

                return StatusCode(500, resp);
            }
        }

        /// <summary>
        /// The route constraint accepts only version 1 or 2, so v3 paths are served by the v3
        /// actions.
        /// </summary>
        [HttpPost]
        [Route("v{versiune:range(1,2)}/{categorie}/{procedura}")]
        public async Task<IActionResult> ApiProcAsync(int versiune, string categorie, string procedura, [FromBody] JsonElement body)
        {
            string database = string.Empty;

            try
            {
                using SqlConnection sqlConnection = await ApiHelper.CreateConnectionAsync(Request.HttpContext).ConfigureAwait(false);
                database = sqlConnection.Database;

                await sqlConnection.OpenAsync(this.HttpContext.RequestAborted).ConfigureAwait(false);

                // For a blank body sqlParameters stays null, and that null is what
                // Sql.ExecuteScalarAsync receives.
                SqlParameter[] sqlParameters = null;
                string rawText = body.GetRawText();
                if (!string.IsNullOrWhiteSpace(rawText))
                {
                    sqlParameters = new SqlParameter[] { new SqlParameter("idn", rawText) };
                }

                // The procedure name comes from a ResourceStrings format string, with the version
                // and the two names, closing brackets doubled, as arguments 0, 1 and 2.
                string procedureName = string.Format(ResourceStrings.GetString(724713411), versiune, categorie?.Replace("]", "]]"), procedura?.Replace("]", "]]"));
                string result = await Sql.ExecuteScalarAsync<string>(procedureName, sqlParameters, CommandType.StoredProcedure, sqlConnection).ConfigureAwait(false);

                // A null scalar is replaced by a fixed ResourceStrings value, so Result is never
                // null on success.
                return Ok(new ResponseMessageStruct { IsError = false, Message = ResourceStrings.GetString(724713253), Result = result ?? ResourceStrings.GetString(724709596) });
            }
            catch (Exception ex)
            {
                // On failure the request body is echoed back in Result; for an object or array
                // body, JsonElement.ToString gives its raw JSON.
                var resp = new ResponseMessageStruct { IsError = true, Message = ex.Message, Result = body.ToString() };

                Serilog.Log.ForContext("RemoteIpAddress", Request.HttpContext.Connection.RemoteIpAddress).ForContext(ResourceStrings.GetString(724713458), database).ForContext<Controller>().Error(ex
                    , System.Text.Json.JsonSerializer.Serialize(resp) ?? string.Empty);

                return StatusCode(500, resp);
            }
        }

        [HttpPost]
        [Route("v3/livrari/generare_awb")]
        public async Task<IActionResult> Livrari_GenerareAWBAsync([FromBody] JsonElement body)
        {
            string database = string.Empty;

            try
            {
                using SqlConnection sqlConnection = await ApiHelper.CreateConnectionAsync(Request.HttpContext).ConfigureAwait(false);
                database = sqlConnection.Database;

                // The raw body is logged before the connection opens, so the request is on record
                // even if the open fails.
                Serilog.Log.ForContext("RemoteIpAddress", Request.HttpContext.Connection.RemoteIpAddress).ForContext(ResourceStrings.GetString(724713458), database).ForContext<Controller>().Information(body.GetRawText());

                await sqlConnection.OpenAsync(this.HttpContext.RequestAborted).ConfigureAwait(false);

                // GetProperty throws when a field is missing, and GetString, GetInt16 and
                // GetDecimal throw on a value of the wrong kind; each case ends in the 500
                // response that echoes the body.
                string comanda = body.GetProperty("NR_COMANDA").GetString();
                short transportator = body.GetProperty("TRANSPORTATOR").GetInt16();
                decimal imprumut = body.GetProperty("IMPRUMUT").GetDecimal();

                // The query text is built by placing the connection's database name between two
                // ResourceStrings fragments, and it runs with a null connection argument rather
                // than sqlConnection.
                string sql = string.Concat(ResourceStrings.GetString(724712910), database, ResourceStrings.GetString(724712718));
                SqlParameter[] sqlParameters = new SqlParameter[] {
                    new SqlParameter("NR_COMANDA",comanda),
                    new SqlParameter("TRANSPORTATOR",transportator),
                    new SqlParameter("IMPRUMUT",imprumut)
                };
                DataTable dtb = await Sql.ExecuteQueryAsync(sql, sqlParameters, CommandType.Text, null).ConfigureAwait(false);

                if (dtb.Rows.Count == 0)
                {
                    throw new Exception(@$"As[0201]: comanda: {comanda} / transportatoror: {transportator} / imprumut: {imprumut}");
                }

                System.Data.DataRow row = dtb.Rows[0];
                // Trimmed and upper-cased so that " fan " and "FAN" select the same branch of the
                // switch below.
                string comportament = row["comportament"].ToString().Trim().ToUpper();
                // Field<byte?> turns a DB NULL into null, which the test below treats as a
                // non-matching type.
                byte? tip = row.Field<byte?>("TIP");
                if (comportament == string.Empty)
                {
                    // An empty behaviour code with TIP 6 is given the fixed code set in this
                    // branch; any other TIP, null included, throws As[0202].
                    if (tip is object && tip.Value == 6)
                    {
                        comportament = "EMAGRON";
                    }
                    else
                    {
                        throw new Exception(@"As[0202]: empty");
                    }
                }

                (string awb, decimal total) awbre_si_plata = comportament switch
                {
                    "FAN" => await FanCourier.GenerareAWBAsync(sqlConnection, comanda, transportator, imprumut, arhivare: true).ConfigureAwait(false),
                    "DPD" => await DpdWaybillService.GenerareAWBAsync(sqlConnection, comanda, transportator, imprumut, arhivare: true).ConfigureAwait(false),

                    "SAM" => await Sameday.GenerareAWBAsync(sqlConnection, comanda, transportator, imprumut, true).ConfigureAwait(false),
                    "EMAGRON" => await Emag.GenerareAWBAsync(sqlConnection, comanda, transportator, imprumut, true).ConfigureAwait(false),//emag poate genera AWB pt civa curieri

                    _ => throw new Exception($"curier cu comportament [{comportament}] nu e implementat!"),
                };

                // The switch above awaits the courier class that matches the code, with archiving
                // on, and an unmatched code throws; the pair is then serialized as
                // {"awb":...,"suma_plata":...}, where the awb name comes from the tuple element.
                return Ok(new ResponseMessageStruct { IsError = false, Message = ResourceStrings.GetString(724713253), Result = System.Text.Json.JsonSerializer.Serialize(new { awbre_si_plata.awb, suma_plata = awbre_si_plata.total }) });
            }
            catch (Exception ex)
            {
                var resp = new ResponseMessageStruct { IsError = true, Message = ex.Message, Result = body.GetRawText() };

                Serilog.Log.ForContext("RemoteIpAddress", Request.HttpContext.Connection.RemoteIpAddress).ForContext(ResourceStrings.GetString(724713458), database).ForContext<Controller>().Error(ex
                    , System.Text.Json.JsonSerializer.Serialize(resp) ?? string.Empty);

                return StatusCode(500, resp);
            }
        }

        /// <summary>
        /// Reads the same three body fields as generare_awb but calls a single courier class
        /// directly, with no behaviour lookup and no logging of the body.
        /// </summary>
        [HttpPost]
        [Route("v3/livrari/generare_awb_fan_courier")]
        public async Task<IActionResult> Livrari_GenerareAWB_FanCourierAsync([FromBody] JsonElement body)
        {
            string database = string.Empty;

            try
            {
                using SqlConnection sqlConnection = await ApiHelper.CreateConnectionAsync(Request.HttpContext).ConfigureAwait(false);
                database = sqlConnection.Database;

                await sqlConnection.OpenAsync(this.HttpContext.RequestAborted).ConfigureAwait(false);

                string comanda = body.GetProperty("NR_COMANDA").GetString();
                short transportator = body.GetProperty("TRANSPORTATOR").GetInt16();
                decimal imprumut = body.GetProperty("IMPRUMUT").GetDecimal();

                (string awb, decimal total) awbre_si_plata = await FanCourier.GenerareAWBAsync(sqlConnection, comanda, transportator, imprumut, arhivare: true).ConfigureAwait(false);

                return Ok(new ResponseMessageStruct { IsError = false, Message = ResourceStrings.GetString(724713253), Result = System.Text.Json.JsonSerializer.Serialize(new { awbre_si_plata.awb, suma_plata = awbre_si_plata.total }) });
            }
            catch (Exception ex)
            {
                var resp = new ResponseMessageStruct { IsError = true, Message = ex.Message, Result = body.GetRawText() };

                Serilog.Log.ForContext("RemoteIpAddress", Request.HttpContext.Connection.RemoteIpAddress).ForContext(ResourceStrings.GetString(724713458), database).ForContext<Controller>().Error(ex
                    , System.Text.Json.JsonSerializer.Serialize(resp) ?? string.Empty);

                return StatusCode(500, resp);
            }
        }

        /// <summary>
        /// Succeeds only when a connection for this request can be opened; no command runs, so it
        /// checks reachability and credentials alone.
        /// </summary>
        [HttpPost]
        [HttpGet]
        [Route("v1/ping")]
        public async Task<IActionResult> PingAsync()
        {
            string database = string.Empty;

            try
            {
                using SqlConnection sqlConnection = await ApiHelper.CreateConnectionAsync(Request.HttpContext).ConfigureAwait(false);
                database = sqlConnection.Database;

                await sqlConnection.OpenAsync(this.HttpContext.RequestAborted).ConfigureAwait(false);
#pragma warning restore CA2007
                return Ok(new ResponseMessageStruct { IsError = false, Message = ResourceStrings.GetString(724712333), Result = string.Empty });
            }
            catch (Exception ex)
            {
                var resp = new ResponseMessageStruct { IsError = true, Message = ex.Message, Result = string.Empty };

                Serilog.Log.ForContext("RemoteIpAddress", Request.HttpContext.Connection.RemoteIpAddress).ForContext(ResourceStrings.GetString(724713458), database).ForContext<Controller>().Error(ex
                    , System.Text.Json.JsonSerializer.Serialize(resp) ?? string.Empty);

                return StatusCode(500, resp);
            }
        }

        [HttpGet]
        [Route("v3/validate/{id}")]
        public async Task<IActionResult> ValidateAsync(string id)
        {
            string headers = string.Empty;
#pragma warning disable CA2007 // Consider calling ConfigureAwait on the awaited task
            try
            {
                SqlParameter[] parameters = new SqlParameter[] { new SqlParameter("id_temp", id) };
                // The header column of temp_hdr names the schema whose template procedure builds
                // the text for this id.
                headers = await Sql.ExecuteScalarAsync<string>("SELECT TOP(1) [header] FROM [dbo].[temp_hdr] WHERE [id]=@id_temp", parameters, CommandType.Text, null).ConfigureAwait(false);
                // A missing row gives 404; any other failure below ends in 500.
                if (headers == null) return NotFound();
                // A new SqlParameter is built because one parameter instance can belong to only
                // one parameter collection at a time.
                parameters = new SqlParameter[] { new SqlParameter("id_temp", id) };
                var body = await Sql.ExecuteScalarAsync<string>($"[{headers.Replace("]", "]]")}].[template]", parameters, CommandType.StoredProcedure, null).ConfigureAwait(false);
                return Content(body, new Microsoft.Net.Http.Headers.MediaTypeHeaderValue("text/plain"));
            }
            catch (Exception ex)
            {
                // The log is tagged with the looked-up header value where other actions put the
                // database name.
                Serilog.Log.ForContext("RemoteIpAddress", Request.HttpContext.Connection.RemoteIpAddress).ForContext(ResourceStrings.GetString(724713458), headers).ForContext<Controller>().Error(ex
                    , ex.Message ?? string.Empty);

                return StatusCode(500, ex.Message);
            }
#pragma warning restore CA2007 // Consider calling ConfigureAwait on the awaited task
        }

        [Route("v3/atasamente_comanda_emag")]
        [HttpPost]
        public async Task<IActionResult> AtasamenteComandaEmag([FromBody] JsonElement body)
        {
            string database = string.Empty;

            try
            {
                using SqlConnection sqlConnection = await ApiHelper.CreateConnectionAsync(Request.HttpContext).ConfigureAwait(false);
                database = sqlConnection.Database;

                Serilog.Log.ForContext("RemoteIpAddress", Request.HttpContext.Connection.RemoteIpAddress).ForContext(ResourceStrings.GetString(724713458), database).ForContext<Controller>().Information(body.GetRawText());

                await sqlConnection.OpenAsync(this.HttpContext.RequestAborted).ConfigureAwait(false);

                string nume = body.GetProperty("NR_COMANDA").GetString();
                short transportator = body.GetProperty("TRANSPORTATOR").GetInt16();
                decimal imprumut = body.GetProperty("IMPRUMUT").GetDecimal();

                await Emag.TrimiteAtasamenteComandaAsync(sqlConnection, nume, transportator, imprumut).ConfigureAwait(false);

                return Ok(new ResponseMessageStruct { IsError = false, Message = ResourceStrings.GetString(724713253), Result = string.Empty });
            }
            catch (Exception ex)
            {
                // The response echoes the request body, while the log entry records only the
                // exception message.
                var resp = new ResponseMessageStruct { IsError = true, Message = ex.Message, Result = body.GetRawText() };

                Serilog.Log.ForContext("RemoteIpAddress", Request.HttpContext.Connection.RemoteIpAddress).ForContext(ResourceStrings.GetString(724713458), database).ForContext<Controller>().Error(ex
                    , ex.Message ?? string.Empty);

                return StatusCode(500, resp);
            }
        }
    }
}
