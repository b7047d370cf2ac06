/*
 * Creates a shipping waybill through a courier's HTTP API for one logistics record, saves the id
 * and number it returns in SQL Server, and can also archive the downloaded waybill document.
 * GenerareAWBAsync drives the flow: it loads a single delivery row with IncarcareDateLivrareAsync,
 * then opens one HttpClient that TransmitereAWBAsync and DescarcareAWBAsync both use.
 * TransmitereAWBAsync turns the row into a CSV upload and parses the id and number from the reply.
 * Those values go to a stored procedure and, only when archiving, into the download request. The
 * DataRow is the only state passed between steps, and the upload must succeed before anything is
 * written to the database.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;

namespace NexusAPIService
{
    /// <summary>
    /// Holds only static methods and no fields, so calls share nothing beyond the connection and
    /// row they are given.
    /// </summary>
    public class FanCourier
    {
        #region Interne

        /// <summary>
        /// Runs load, upload, database update and optional archive in that order and returns the
        /// waybill id and number. An exception at any step stops the rest, so a failure after the
        /// upload leaves the remote waybill created without its database record or archive.
        /// </summary>
        public static async Task<(string, decimal)> GenerareAWBAsync(SqlConnection conexiune, string al_logistica, short pl_logistica, decimal id_logistica, bool arhivare)
        {
            try
            {
                // Se obtin datele de reprezentare financiara pentru livrarea selectata
                var dateLivrare = await IncarcareDateLivrareAsync(conexiune, al_logistica, pl_logistica, id_logistica, CancellationToken.None);

                // Both values come from the upload reply: idAWB is its third comma-separated field
                // and nrAWB the fourth, parsed as a decimal.
                string idAWB;
                decimal nrAWB;

                // Instantierea serviciului si setarea URL-service
                using (var httpClient = new HttpClient())
                {
                    // Relative request paths in the upload and download methods resolve against
                    // this address. Both calls share this client, which is disposed when the block
                    // ends.
                    httpClient.BaseAddress = new Uri(ResourceStrings.GetString(724708528)); // Fan Courier API endpoint

                    // Generarea AWB-ului in serviciul Fan Courier
                    (idAWB, nrAWB) = await TransmitereAWBAsync(httpClient, dateLivrare);

                    // Actualizarea datelor aferente AWB-ului in baza de date
                    SqlParameter[] parametriAWB =
                    {
                        new SqlParameter(ResourceStrings.GetString(724712946), al_logistica),
                        new SqlParameter(ResourceStrings.GetString(724712934), pl_logistica),
                        new SqlParameter(ResourceStrings.GetString(724712922), id_logistica),
                        new SqlParameter(ResourceStrings.GetString(724711683), idAWB),
                        new SqlParameter(ResourceStrings.GetString(724711793), nrAWB)
                    };
                    // Stores the returned id and number against the same three keys that loaded
                    // the row. This write only happens after the upload succeeded, so the remote
                    // waybill already exists when the record is saved.
                    await Sql.ExecuteNonQueryAsync(ResourceStrings.GetString(724711776), parametriAWB, CommandType.StoredProcedure, conexiune, -1);

                    // Se arhiveaza AWB-ul in Notes al comenzii daca se solicita
                    if (arhivare)
                    {
                        // Downloads the document for the id just created, reusing the row's form
                        // values; an empty reply throws before anything is archived.
                        byte[] continutAWB = await DescarcareAWBAsync(httpClient, dateLivrare, idAWB);
                        // Property names here become the JSON keys the stored procedure receives,
                        // so renaming one changes the payload. Newtonsoft.Json writes the byte
                        // array as a Base64 string, and the date is the server's local time. The
                        // same row column feeds both cale_local's first format argument and
                        // extensie.
                        object documentAWB = new
                        {
                            method = ResourceStrings.GetString(724706995),
                            titen = al_logistica,
                            pozn = pl_logistica,
                            id_n = id_logistica,
                            cale_local = string.Format(ResourceStrings.GetString(724708526), dateLivrare[ResourceStrings.GetString(724706975)], dateLivrare[ResourceStrings.GetString(724706957)], dateLivrare[ResourceStrings.GetString(724707064)]),
                            denumire = ResourceStrings.GetString(724712461),
                            extensie = dateLivrare[ResourceStrings.GetString(724706975)],
                            nrnote = dateLivrare[ResourceStrings.GetString(724707049)],
                            iduser = dateLivrare[ResourceStrings.GetString(724707033)],
                            data = DateTime.Now,
                            continut_document = continutAWB
                        };
                        // The whole document travels as one JSON string parameter.
                        SqlParameter[] parametriDocument =
                        {
                            new SqlParameter(ResourceStrings.GetString(724713427), JsonConvert.SerializeObject(documentAWB))
                        };
                        await Sql.ExecuteNonQueryAsync(ResourceStrings.GetString(724707017), parametriDocument, CommandType.StoredProcedure, conexiune, -1);
                    }
                }

                // Reached only after the update and, when requested, the archive call have
                // completed.
                return (idAWB, nrAWB);
            }
            catch
            {
                // Rethrows unchanged, keeping the original stack trace, so callers see the same
                // exception from the HTTP or SQL steps.
                throw;
            }
        }

        /// <summary>
        /// Loads the delivery data for one logistics key. Later steps read columns from the
        /// returned row by name, so the query must expose every column the CSV and form steps
        /// index.
        /// </summary>
        private static async Task<DataRow> IncarcareDateLivrareAsync(SqlConnection conexiune, string al_logistica, short pl_logistica, decimal id_logistica, CancellationToken cancellationToken)
        {
            SqlParameter[] parametri =
            {
                new SqlParameter(ResourceStrings.GetString(724706830), al_logistica),
                new SqlParameter(ResourceStrings.GetString(724706940), pl_logistica),
                new SqlParameter(ResourceStrings.GetString(724706922), id_logistica)
            };
            // The connection's database name is spliced between two fixed text pieces, so the
            // query reads from the database this connection points to, while the three key values
            // go in as parameters.
            DataTable tabelDate = await Sql.ExecuteQueryAsync(ResourceStrings.GetString(724706904) + conexiune.Database + ResourceStrings.GetString(724708368), parametri, CommandType.Text, null, -1);
            // When no row matches, it throws with the three key values in the message instead of
            // returning null.
            if (tabelDate.Rows.Count == 0)
            {
                throw new Exception(string.Format(ResourceStrings.GetString(724707315), al_logistica, pl_logistica, id_logistica));
            }
            // Only the first row is used if the query returns several.
            return tabelDate.Rows[0];
        }

        /// <summary>
        /// Builds a CSV with a header line and one data line, posts it with three form fields, and
        /// turns the reply into the waybill id and number. Each numbered column comment marks a
        /// fixed position, and a bare comma leaves that column empty, so adding or removing an
        /// append shifts every later column.
        /// </summary>
        private static async Task<(string, decimal)> TransmitereAWBAsync(HttpClient httpClient, DataRow dateLivrare)
        {
            (string, decimal) rezultat = default((string, decimal));
            string tipServiciu = ResourceStrings.GetString(724706167);
            // The default service type is kept unless the flag column is true and both other
            // columns are non-null. The flag is cast directly, so it must hold a non-null bool or
            // the cast throws.
            if ((bool)dateLivrare[ResourceStrings.GetString(724706148)] && dateLivrare[ResourceStrings.GetString(724706136)] != DBNull.Value && dateLivrare[ResourceStrings.GetString(724706121)] != DBNull.Value)
            {
                tipServiciu = ResourceStrings.GetString(724705462);
            }
            // The header comes first, then AppendLine adds Environment.NewLine so the data follows
            // on its own line.
            var continutCsv = new StringBuilder(ResourceStrings.GetString(724705450));
            continutCsv.AppendLine();
            continutCsv.AppendFormat(ResourceStrings.GetString(724705552), tipServiciu);                          //1. Tip serviciu
            continutCsv.Append(',');                                  //2. Plic
            continutCsv.Append(',');                                  //3. Descriere colet
            // Formatted with the current culture, unlike the next numeric columns.
            continutCsv.AppendFormat(ResourceStrings.GetString(724705565), dateLivrare[ResourceStrings.GetString(724706409)]);                            //4. Serviciu suplimentar Cont colector
            // InvariantCulture keeps a dot as the decimal separator whatever the server culture,
            // so 12.5 is written as 12.5 and not 12,5, which would split into two CSV columns.
            continutCsv.AppendFormat(CultureInfo.InvariantCulture, ResourceStrings.GetString(724705565), dateLivrare[ResourceStrings.GetString(724711436)]); //5. Valoare declarata colet
            continutCsv.AppendFormat(CultureInfo.InvariantCulture, ResourceStrings.GetString(724705544), dateLivrare[ResourceStrings.GetString(724711548)]); //6. Greutate (kg)
            continutCsv.AppendFormat(ResourceStrings.GetString(724705552), dateLivrare[ResourceStrings.GetString(724705655)]); //7. Persoana contact expeditor
            continutCsv.AppendFormat(CultureInfo.InvariantCulture, ResourceStrings.GetString(724705643), dateLivrare[ResourceStrings.GetString(724706427)]); //8. Telefon contact expeditor
            continutCsv.AppendFormat(ResourceStrings.GetString(724705552), dateLivrare[ResourceStrings.GetString(724705628)]); //9. E-mail contact expeditor
            continutCsv.AppendFormat(CultureInfo.InvariantCulture, ResourceStrings.GetString(724705643), dateLivrare[ResourceStrings.GetString(724705614)]); //10. Telefon alternativ contact expeditor
            continutCsv.AppendFormat(ResourceStrings.GetString(724705552), dateLivrare[ResourceStrings.GetString(724709026)].ToString().Trim());      //11. Nume expeditor
            // Commas and CR/LF become spaces so the value stays in one column on one line; for
            // example "Main St, 5" becomes "Main St  5".
            continutCsv.AppendFormat(ResourceStrings.GetString(724705552), dateLivrare[ResourceStrings.GetString(724711849)].ToString().Trim().Replace(',', ' ').Replace('\r', ' ').Replace('\n', ' ')); //12. Adresa expeditor
            continutCsv.AppendFormat(ResourceStrings.GetString(724705552), dateLivrare[ResourceStrings.GetString(724711532)].ToString().Trim());      //13. Localitate expeditor
            continutCsv.AppendFormat(ResourceStrings.GetString(724705552), dateLivrare[ResourceStrings.GetString(724709017)].ToString().Trim());      //14. Judet expeditor
            continutCsv.AppendFormat(ResourceStrings.GetString(724705552), dateLivrare[ResourceStrings.GetString(724709007)].ToString().Trim());      //15. Country expeditor
            continutCsv.AppendFormat(ResourceStrings.GetString(724705552), dateLivrare[ResourceStrings.GetString(724709093)].ToString().Trim());      //16. Code Postal expeditor
            continutCsv.Append(',');                                  //17. Persoana contact destinatar
            continutCsv.Append(',');                                  //18. Telefon contact destinatar
            continutCsv.AppendFormat(ResourceStrings.GetString(724705552), dateLivrare[ResourceStrings.GetString(724709080)].ToString().Trim());      //19. E-mail contact destinatar
            continutCsv.AppendFormat(ResourceStrings.GetString(724705552), dateLivrare[ResourceStrings.GetString(724709067)].ToString().Trim());      //20. Telefon alternativ contact destinatar
            // Sanitized the same way, then cut to its first 250 characters after replacement, so a
            // 300-character value keeps only the first 250.
            continutCsv.AppendFormat(ResourceStrings.GetString(724705552), new string(dateLivrare[ResourceStrings.GetString(724708897)].ToString().Trim().Replace(',', ' ').Replace('\r', ' ').Replace('\n', ' ').Take(250).ToArray()));                //21. Nume destinatar
            continutCsv.Append(',');                                  //22. Localitate destinatar
            // Uses the current culture, like column 4.
            continutCsv.AppendFormat(ResourceStrings.GetString(724705544), dateLivrare[ResourceStrings.GetString(724708883)]);                           //23. Cod Postal destinatar
            continutCsv.Append(',');                                  //24. Judet destinatar
            continutCsv.Append(',');                                  //25. Country destinatar
            continutCsv.Append(',');                                  //26. Cont bancar destinatar
            continutCsv.Append(',');                                  //27. Numerar
            // Invariant formatting, as for the value and weight columns.
            continutCsv.AppendFormat(CultureInfo.InvariantCulture, ResourceStrings.GetString(724705565), dateLivrare[ResourceStrings.GetString(724708870)]);                             //28. Taxa ramburs (RON/colet)
            continutCsv.AppendFormat(CultureInfo.InvariantCulture, ResourceStrings.GetString(724705565), dateLivrare[ResourceStrings.GetString(724708983)]);                             //29. Retur documente AWB
            continutCsv.AppendFormat(CultureInfo.InvariantCulture, ResourceStrings.GetString(724705565), dateLivrare[ResourceStrings.GetString(724708962)]);                             //30. AWB platit destinatar
            continutCsv.Append(',');                                  //31. Date personalizate
            continutCsv.Append(',');                                  //32. Descriere livrare
            // The flag column chooses between a fixed string and empty text, and a second fixed
            // string is always appended. This cast also needs a non-null bool.
            continutCsv.Append(((bool)dateLivrare[ResourceStrings.GetString(724708944)] ? ResourceStrings.GetString(724708931) : string.Empty) + ResourceStrings.GetString(724708939));            //33. Persoana fizica
            // Closing comma after the last column.
            continutCsv.Append(',');
            // The form and its parts are disposed once the request finishes.
            using (var formular = new MultipartFormDataContent())
            {
                // Three trimmed row values are sent as separate form fields; DescarcareAWBAsync
                // sends the same three.
                formular.Add(new StringContent(dateLivrare[ResourceStrings.GetString(724709299)].ToString().Trim()), ResourceStrings.GetString(724709289));
                formular.Add(new StringContent(dateLivrare[ResourceStrings.GetString(724711598)].ToString().Trim()), ResourceStrings.GetString(724709273));
                formular.Add(new StringContent(dateLivrare[ResourceStrings.GetString(724711552)].ToString().Trim()), ResourceStrings.GetString(724709254));
                var fisierCsv = new StringContent(continutCsv.ToString(), Encoding.UTF8, ResourceStrings.GetString(724709366));
                // Setting the disposition explicitly with a file name makes the CSV go as a file
                // part instead of a plain field.
                fisierCsv.Headers.ContentDisposition = new ContentDispositionHeaderValue(ResourceStrings.GetString(724709351)){FileName = ResourceStrings.GetString(724709335),Name = ResourceStrings.GetString(724709173)};
                formular.Add(fisierCsv, ResourceStrings.GetString(724709173));
                using (var raspunsHttp = await httpClient.PostAsync(ResourceStrings.GetString(724709152), formular))
                {
                    // A non-success status throws HttpRequestException before the body is read.
                    raspunsHttp.EnsureSuccessStatusCode();
                    string raspuns = await raspunsHttp.Content.ReadAsStringAsync();
                    // An empty or whitespace-only body counts as a failure.
                    if (string.IsNullOrWhiteSpace(raspuns))
                    {
                        throw new Exception(ResourceStrings.GetString(724709150));
                    }
                    // On the success prefix the body is split on commas, and the fields at index 2
                    // and 3 become id and number, so "a,b,X,123" yields ("X", 123). Fewer than
                    // four fields throws IndexOutOfRangeException, and Convert.ToDecimal parses
                    // with the current culture.
                    if (raspuns.StartsWith(ResourceStrings.GetString(724709200)))
                    {
                        string[] campuri = raspuns.Split(',');
                        rezultat.Item1 = campuri[2];
                        rezultat.Item2 = Convert.ToDecimal(campuri[3]);
                    }
                    else if (raspuns.StartsWith(ResourceStrings.GetString(724709210)))
                    {
                        // The error-prefix reply has its first four characters dropped before it
                        // is added to the message, and a body shorter than four characters makes
                        // Substring throw. Any other reply is reported whole.
                        throw new Exception(ResourceStrings.GetString(724709188) + raspuns.Substring(4));
                    }
                    else throw new Exception(ResourceStrings.GetString(724709188) + raspuns);
                    // Only the success branch reaches here; every other branch throws.
                    return rezultat;
                }
            }
        }

        /// <summary>
        /// Fetches the waybill document for idAWB as raw bytes, sending the same three form fields
        /// plus the id.
        /// </summary>
        private static async Task<byte[]> DescarcareAWBAsync(HttpClient httpClient, DataRow dateLivrare, string idAWB)
        {
            using (var formular = new MultipartFormDataContent())
            {
                formular.Add(new StringContent(dateLivrare[ResourceStrings.GetString(724709299)].ToString().Trim()), ResourceStrings.GetString(724709289));
                formular.Add(new StringContent(dateLivrare[ResourceStrings.GetString(724711598)].ToString().Trim()), ResourceStrings.GetString(724709273));
                formular.Add(new StringContent(dateLivrare[ResourceStrings.GetString(724711552)].ToString().Trim()), ResourceStrings.GetString(724709254));
                formular.Add(new StringContent(idAWB), ResourceStrings.GetString(724708594));
                // The using declaration disposes the response when the enclosing block ends, after
                // the bytes are read.
                using var raspunsHttp = await httpClient.PostAsync(ResourceStrings.GetString(724708605), formular);
                raspunsHttp.EnsureSuccessStatusCode();
                byte[] continut = await raspunsHttp.Content.ReadAsByteArrayAsync();
                // An empty body throws, so the caller never archives a zero-length document.
                if (continut == null || continut.Length == 0)
                {
                    throw new Exception(ResourceStrings.GetString(724708573));
                }
                return continut;
            }
        }

        #endregion
    }
}
