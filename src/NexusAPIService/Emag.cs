/*
 * Drives the eMAG marketplace API for one logistics record, keyed by al_logistica, pl_logistica
 * and id_logistica. CitireAsync reads that record from a table-valued SQL function. CreareClient
 * turns the row's account columns into a Basic-authenticated HttpClient. ApelAsync posts a JSON
 * body and unwraps eMAG's envelope, throwing on any error it reports. Each public method runs
 * read, client and call in that order; GenerareAWBAsync then saves the waybill through a stored
 * procedure and, when asked, downloads and archives its PDF.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace NexusAPIService
{
    public class Emag
    {
        /// <summary>
        /// Books the shipment through eMAG (which hands it to one of several couriers), stores the
        /// waybill and optionally archives its PDF. Returns the waybill number and the transport
        /// cost read with the shipment.
        /// </summary>
        public static async Task<(string awb, decimal total)> GenerareAWBAsync(SqlConnection conexiune, string al_logistica, short pl_logistica, decimal id_logistica, bool arhivare)
        {
            // Every exception, whether from SQL, HTTP or eMAG's envelope, reaches the caller
            // unchanged. Nothing is undone, so a failure after realizareAWB leaves that waybill
            // stored.
            try
            {
                // citire date expediţie
                DataTable expeditii = await CitireAsync("udf_Sync_Emag", conexiune, al_logistica, pl_logistica, id_logistica);
                if (expeditii.Rows.Count == 0)
                    throw new Exception($"Nu a fost găsită expediția eMAG cu al_logistica = {al_logistica}, pl_logistica = {pl_logistica}, id_logistica = {id_logistica}.");

                // When the function returns several rows, only the first is sent.
                DataRow expeditie = expeditii.Rows[0];
                // A NULL taxa_transport makes Convert.ToDecimal throw here, before eMAG is called.
                decimal taxa_transport = Convert.ToDecimal(expeditie["taxa_transport"]);

                using HttpClient client = CreareClient(expeditie);

                // The property names of this anonymous object, nested objects included, become the
                // JSON keys of the awb/save body. Row values go in as read, so a column's SQL type
                // decides its JSON type.
                var req = new
                {
                    order_id = expeditie["order_id"],
                    sender = new
                    {
                        name = expeditie["sender_name"],
                        contact = expeditie["sender_contact"],
                        phone1 = expeditie["sender_phone"],
                        locality_id = expeditie["sender_locality_id"],
                        street = expeditie["sender_street"],
                        zipcode = expeditie["sender_zipcode"]
                    },
                    receiver = new
                    {
                        name = expeditie["receiver_name"],
                        contact = expeditie["receiver_contact"],
                        phone1 = expeditie["receiver_phone"],
                        legal_entity = expeditie["receiver_legal_entity"],
                        locality_id = expeditie["receiver_locality_id"],
                        street = expeditie["receiver_street"],
                        zipcode = expeditie["receiver_zipcode"]
                    },
                    envelope_number = expeditie["envelope_number"],
                    parcel_number = expeditie["parcel_number"],
                    weight = expeditie["weight"],
                    cod = expeditie["cod"],
                    observation = expeditie["observation"],
                    courier_account_id = expeditie["courier_account_id"]
                };

                JToken rezultat = await ApelAsync(client, "awb/save", req);
                // The first waybill of the reservation is the one stored.
                JToken nodAWB = rezultat["awb"][0];
                // A results node without an awb array, or with an empty one, throws here, before
                // anything is written to the database.
                string awb = nodAWB["awb_number"].ToString().Trim();

                SqlParameter[] parameters = new SqlParameter[] {
                    new SqlParameter("@al_logistica",  al_logistica),
                    new SqlParameter("@pl_logistica",  pl_logistica),
                    new SqlParameter("@id_logistica",  id_logistica),
                    new SqlParameter("@awb",           awb),
                    new SqlParameter("@taxa_transport",taxa_transport),
                };
                // The waybill is stored before the PDF is requested, so a failed download does not
                // undo it.
                await Sql.ExecuteNonQueryAsync("realizareAWB", parameters, CommandType.StoredProcedure, conexiune);

                if (arhivare)
                {
                    using HttpResponseMessage response = await client.GetAsync("awb/read_pdf?emag_id=" + Uri.EscapeDataString(nodAWB["emag_id"].ToString()));
                    // A non-success status throws here, after realizareAWB has run, so the caller
                    // gets an exception although the waybill is saved.
                    response.EnsureSuccessStatusCode();
                    byte[] pdf = await response.Content.ReadAsByteArrayAsync();

                    // The file name is the waybill number plus .pdf, for example 12345.pdf. nrnote
                    // and iduser are passed as raw row values.
                    var document = new LegalEntityDocument<string, string, short, decimal, string, string, string, object, object, DateTime, byte[]>(
                        "atasareDocument", al_logistica, pl_logistica, id_logistica,
                        awb + ".pdf",
                        "AWB",
                        "pdf",
                        expeditie["nrnote"],
                        expeditie["iduser"],
                        DateTime.Now,
                        pdf
                        );
                    SqlParameter[] parametersPDF = new SqlParameter[] {
                        new SqlParameter("@jsonServiceLogToDB",JsonConvert.SerializeObject(document))
                    };
                    // The whole document travels as one JSON string in a single parameter.
                    await Sql.ExecuteNonQueryAsync("[pdfDocumentSave]", parametersPDF, CommandType.StoredProcedure, conexiune);
                }

                // The total returned is the taxa_transport read from the row, not a figure from
                // eMAG.
                return (awb, taxa_transport);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Sends the order's attachments (its invoice, for one) to the eMAG order. eMAG reads each
        /// attachment from the address given with it.
        /// </summary>
        public static async Task TrimiteAtasamenteComandaAsync(SqlConnection conexiune, string al_logistica, short pl_logistica, decimal id_logistica)
        {
            DataTable atasamente = await CitireAsync("udf_Emag_AtasamenteComanda", conexiune, al_logistica, pl_logistica, id_logistica);
            // An order with no attachment rows fails before any HTTP call is made.
            if (atasamente.Rows.Count == 0)
                throw new Exception($"Nu au fost găsite atașamente eMAG pentru al_logistica = {al_logistica}, pl_logistica = {pl_logistica}, id_logistica = {id_logistica}.");

            // Every row carries the same account, so the first one gives the credentials.
            using HttpClient client = CreareClient(atasamente.Rows[0]);

            // Every row becomes one element of a JSON array, so all attachments go in a single
            // call. For example, three rows give a body of three objects, each with its own
            // order_id.
            var req = atasamente.Rows.Cast<DataRow>().Select(r => new
            {
                order_id = r["order_id"],
                name = r["name"],
                url = r["url"],
                type = r["type"]
            }).ToArray();

            await ApelAsync(client, "order/attachments/save", req);
        }

        private static async Task<DataTable> CitireAsync(string functie, SqlConnection conexiune, string al_logistica, short pl_logistica, decimal id_logistica)
        {
            // The three keys are the only inputs, bound as parameters in the order the function
            // takes them.
            SqlParameter[] sqlParameters =
            {
                new SqlParameter("al_logistica", al_logistica),
                new SqlParameter("pl_logistica", pl_logistica),
                new SqlParameter("id_logistica", id_logistica)
            };

            // The function is qualified with the database of the given connection because the
            // query is not run on that connection.
            return await Sql.ExecuteQueryAsync("SELECT * FROM [" + conexiune.Database + "].[dbo].[" + functie + "](@al_logistica, @pl_logistica, @id_logistica)", sqlParameters, CommandType.Text);
        }

        /// <summary>
        /// Each call builds a fresh HttpClient, which the caller's using statement disposes.
        /// </summary>
        private static HttpClient CreareClient(DataRow cont)
        {
            // The trailing slash keeps the relative paths under /api-3/.
            var client = new HttpClient { BaseAddress = new Uri("https://marketplace-api.emag.ro/api-3/") };
            // Username and password are trimmed, joined by a colon and Base64-encoded from UTF-8,
            // as Basic authentication requires. For example, user and pass give dXNlcjpwYXNz.
            string autentificare = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{cont["username"].ToString().Trim()}:{cont["password"].ToString().Trim()}"));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", autentificare);
            return client;
        }

        private static async Task<JToken> ApelAsync(HttpClient client, string cale, object req)
        {
            using StringContent content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await client.PostAsync(cale, content);
            // An HTTP error status throws HttpRequestException before the body is read.
            response.EnsureSuccessStatusCode();

            JObject rezultat = JsonConvert.DeserializeObject<JObject>(await response.Content.ReadAsStringAsync());
            // eMAG reports a failure inside a success response.
            if ((bool)rezultat["isError"])
                throw new Exception($"eMAG API a returnat: {string.Join(Environment.NewLine, rezultat["messages"] ?? new JArray())}");

            // Only the results node is returned. If eMAG omits it, this is null and
            // GenerareAWBAsync fails when indexing it.
            return rezultat["results"];
        }
    }
}
