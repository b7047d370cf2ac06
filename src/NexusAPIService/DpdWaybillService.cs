/*
 * Creates a DPD courier waybill (AWB) for one logistics record and stores the result in the
 * database. GenerareAWBAsync reads the shipment header row, calls the DPD series lookup to get a
 * site id, then posts the route request. It writes the returned AWB back through a stored
 * procedure and, when archiving is requested, fetches the label PDF and logs it. All HTTP calls
 * share one HttpClient whose base address fixes the endpoint root, and every DPD reply is checked
 * for an error object before use.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace NexusAPIService
{
    /// <summary>
    /// Stateless wrapper: every member is static and all state travels through parameters and the
    /// DataRow read at the start.
    /// </summary>
    public class DpdWaybillService
    {
        /// <summary>
        /// Returns the AWB text and its numeric parcel number. The database update runs before the
        /// optional PDF step, so if printing or logging fails, the AWB is already recorded even
        /// though the method throws.
        /// </summary>
        public static async Task<(string awb, decimal awb_id)> GenerareAWBAsync(SqlConnection conexiune, string al_logistica, short pl_logistica, decimal id_logistica, bool arhivare)
        {
            try
            {
                // citire date antet expediţie
                DataRow expeditie = await AntetExpeditieAsync(conexiune, al_logistica, pl_logistica, id_logistica);

                // Declared outside the using block so they stay assigned after the client is
                // disposed and can be returned.
                string awb;
                decimal id;

                // RouteParcelsApi
                using (HttpClient clientRoute = new HttpClient())
                {
                    clientRoute.BaseAddress = new Uri("https://api.dpd.ro/v1/shipment/");

                    JToken rezultatRouteParcels = await RouteParcelsApiAsync(clientRoute, expeditie);

                    // The AWB string comes from the top-level "id" of the route reply, while the
                    // numeric id comes from results.parcelNumber; a missing token here throws a
                    // NullReferenceException.
                    awb = rezultatRouteParcels["id"].ToString().Trim();
                    id = rezultatRouteParcels["results"]["parcelNumber"].ToObject<decimal>();

                    // preluare AWB trimis
                    SqlParameter[] sqlParameters =
                    {
                        new SqlParameter("al_logistica", al_logistica),
                        new SqlParameter("pl_logistica", pl_logistica),
                        new SqlParameter("id_logistica", id_logistica),
                        new SqlParameter("awb", awb),
                        new SqlParameter("awb_id", id)
                    };

                    // Stores the AWB against the same three keys used to read the shipment, on the
                    // caller's connection.
                    await Sql.ExecuteNonQueryAsync("sp_ContComanda_Expeditii_ETransport", sqlParameters, commandType: CommandType.StoredProcedure, sqlConnection: conexiune);

                    // generare PDF AWB
                    if (arhivare)
                    {
                        // Reuses the route reply so the print request lists the parcels DPD just
                        // processed.
                        byte[] pdf = await GenerarePDFAsync(clientRoute, expeditie, rezultatRouteParcels);

                        // salvare log + PDF
                        var req = new
                        {
                            sistem = "dpd",
                            al_logistica = al_logistica,
                            pl_logistica = pl_logistica,
                            id_logistica = id_logistica,
                            request = string.Format("", expeditie["referinta"], expeditie["tip"], expeditie["numar"]),
                            response = "PDF",
                            referinta = expeditie["referinta"],
                            awb = awb,
                            awb_id = id,
                            data = DateTime.Now,
                            pdf = pdf
                        };

                        // The whole log entry goes as one JSON parameter; Newtonsoft writes the
                        // byte[] PDF as a base64 string and the timestamp is local time.
                        SqlParameter[] parameters =
                        {
                            new SqlParameter("json", JsonConvert.SerializeObject(req))
                        };
                        await Sql.ExecuteNonQueryAsync("sp_Awb_InregistrareApel", parameters, commandType: CommandType.StoredProcedure, sqlConnection: conexiune);
                    }
                }

                return (awb, id);
            }
            catch
            {
                // Rethrows with the original stack trace, so callers see the HTTP, JSON or SQL
                // exception unchanged.
                throw;
            }
        }

        #region AntetExpeditieAsync

        /// <summary>
        /// Loads the shipment data from the udf_Sync_DPD function in the connection's current
        /// database, limited to rows whose status is 'Nou'. If no such row exists it throws; if
        /// several exist, only the first is used.
        /// </summary>
        private static async Task<DataRow> AntetExpeditieAsync(SqlConnection conexiune, string al_logistica, short pl_logistica, decimal id_logistica)
        {
            SqlParameter[] sqlParameters =
            {
                new SqlParameter("al_logistica", al_logistica),
                new SqlParameter("pl_logistica", pl_logistica),
                new SqlParameter("id_logistica", id_logistica)
            };

            DataTable expeditii = await Sql.ExecuteQueryAsync("SELECT * FROM " + conexiune.Database + ".dbo.udf_Sync_DPD(@al_logistica, @pl_logistica, @id_logistica) WHERE status = 'Nou'", parametri: sqlParameters);

            if (expeditii.Rows.Count == 0)
                throw new Exception($"Nu a fost găsită expediția cu al_logistica = {al_logistica}, pl_logistica = {pl_logistica}, id_logistica = {id_logistica}.");

            return expeditii.Rows[0];
        }

        #endregion

        #region RouteParcelsApi

        /// <summary>
        /// Posts the route request built from the shipment row plus the looked-up site id and
        /// returns the parsed reply.
        /// </summary>
        private static async Task<JToken> RouteParcelsApiAsync(HttpClient client, DataRow expeditie)
        {
            // With false, the site lookup sends the recipient's city, county and address. The site
            // it returns is then used as the recipient siteId.
            int site = await SeriiColeteAsync(client, expeditie, false);

            // The package field is "colet" when package_count is above zero and "plic" otherwise,
            // e.g. 3 gives "colet", 0 gives "plic". The (int) cast unboxes, so it throws unless
            // the column holds an int.
            var req = new
            {
                username = expeditie["username"],
                password = expeditie["password"],
                service = new
                {
                    serviceId = 2505
                },
                recipient = new
                {
                    phone1 = new
                    {
                        number = expeditie["recipient_phone1"]
                    },
                    contactName = expeditie["recipient_contactName"],
                    county = expeditie["recipient_county"],
                    country = expeditie["recipient_country"],
                    email = expeditie["recipient_email"],
                    address = new
                    {
                        siteId = site,
                        city = expeditie["recipient_city"],
                        address = expeditie["recipient_address"]
                    }
                },
                content = new
                {
                    package_count = expeditie["package_count"],
                    weight = expeditie["weight"],
                    content = expeditie["content"],
                    package = (int)expeditie["package_count"] > 0 ? "colet" : "plic"
                },
                payment = new
                {
                    courierServicePayer = "SENDER"
                },
                ref1 = expeditie["colet_id"]
            };

            string json = JsonConvert.SerializeObject(req);
            using StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

            using HttpResponseMessage response = await client.PostAsync("parcels/route", content);
            // Non-success HTTP status throws HttpRequestException before the body is read.
            response.EnsureSuccessStatusCode();

            string jsonResponse = await response.Content.ReadAsStringAsync();
            JObject rezultat = JsonConvert.DeserializeObject<JObject>(jsonResponse);
            // Only an error object that has child values counts as a failure; a null or empty
            // "error" token lets the reply through.
            if (rezultat["error"] != null && rezultat["error"].HasValues)
                throw new Exception($"DPD API a returnat: {rezultat["error"]["message"]}{Environment.NewLine}{rezultat["error"]["context"]}");

            return rezultat;
        }

        #endregion

        #region SeriiColeteAsync

        /// <summary>
        /// Posts to the series endpoint and returns the id of the first entry in resultNumbers. An
        /// empty or missing array makes the index access throw.
        /// </summary>
        private static async Task<int> SeriiColeteAsync(HttpClient client, DataRow expeditie, bool siteExpeditor)
        {
            // siteExpeditor true picks the sender fields. False picks awb_cols_city, awb_cols_county
            // and recipient_address.
            var req = new
            {
                userName = expeditie["username"],
                password = expeditie["password"],
                sumAutoPack = 642,
                city = !siteExpeditor ? expeditie["awb_cols_city"] : expeditie["sender_city"],
                county = !siteExpeditor ? expeditie["awb_cols_county"] : expeditie["sender_county"],
                address = !siteExpeditor ? expeditie["recipient_address"] : expeditie["sender_address"]
            };

            string json = JsonConvert.SerializeObject(req);
            using StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

            using HttpResponseMessage response = await client.PostAsync("series", content);
            response.EnsureSuccessStatusCode();

            string jsonResponse = await response.Content.ReadAsStringAsync();
            JObject rezultat = JsonConvert.DeserializeObject<JObject>(jsonResponse);
            if (rezultat["error"] != null && rezultat["error"].HasValues)
                throw new Exception($"DPD API a returnat: {rezultat["error"]["message"]}{Environment.NewLine}{rezultat["error"]["context"]}");

            return rezultat["resultNumbers"][0]["id"].ToObject<int>();
        }

        #endregion

        #region GenerarePDFAsync

        /// <summary>
        /// Requests an A4 PDF label covering every entry in processedParcels, one parcel id each.
        /// </summary>
        private static async Task<byte[]> GenerarePDFAsync(HttpClient client, DataRow expeditie, JToken rezultatRouteParcels)
        {
            var req = new
            {
                username = expeditie["username"],
                password = expeditie["password"],
                outputFormat = "PDF",
                paperSize = "A4",
                parcels = rezultatRouteParcels["processedParcels"].Select(parcela => new
                {
                    parcel = new
                    {
                        id = parcela["id"]
                    }
                }).ToArray()
            };

            string json = JsonConvert.SerializeObject(req);
            using StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

            using HttpResponseMessage response = await client.PostAsync("print", content);
            response.EnsureSuccessStatusCode();

            // A JSON content type means DPD answered with an error instead of a document; a
            // missing Content-Type yields null here and is treated as PDF.
            if (response.Content.Headers.ContentType?.MediaType == "application/json")
            {
                string responseContent = await response.Content.ReadAsStringAsync();
                JObject rezultat = JsonConvert.DeserializeObject<JObject>(responseContent);
                throw new Exception($"DPD API a returnat: {rezultat["error"]["message"]}{Environment.NewLine}{rezultat["error"]["context"]}");
            }
            else
            {
                // Any non-JSON body is returned as raw bytes without checking that it really is a
                // PDF.
                return await response.Content.ReadAsByteArrayAsync();
            }
        }

        #endregion
    }
}
