/*
 * Creates a shipment waybill through the courier REST API for one logistics record, identified by
 * the key triple al/pl/id_logistica. It then stores the waybill number and cost in the database
 * and, on request, archives the label PDF. GenerareAWBAsync is the only public entry point. It
 * loads the contract row, builds one authenticated HttpClient, and hands both to
 * realizareAWBAsync, which runs the service-type and client lookups before posting the waybill.
 * The JSON node that comes back carries the number, cost and parcel id used by the later steps,
 * and every exception reaches the caller unchanged.
 */
using Microsoft.AspNetCore.Http;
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
    public class Sameday
    {
        public Sameday() { }

		/// <summary>
		/// Returns the waybill number and the transport cost. When arhivare is true it also
		/// downloads and saves the label PDF after the waybill has been recorded.
		/// </summary>
		public static async Task<(String, decimal)> GenerareAWBAsync(SqlConnection conexiune, String al_logistica, short pl_logistica, decimal id_logistica, Boolean arhivare)
        {
			try
			{
				String _username = "", _password = "";
                // The first matching row supplies both the API credentials and the shipment fields
                // that realizareAWBAsync reads by column name.
                DataRow rSameday = await getServiciuSamedayAsync(conexiune, al_logistica, pl_logistica, id_logistica);
                _username = rSameday["UserName"].ToString().Trim();
                _password = rSameday["Parola"].ToString().Trim();
                using var client = new HttpClient();
                client.BaseAddress = new Uri("https://api.sameday.ro");
                // HTTP Basic auth sends "user:pass" as Base64, so the user "user" with the
                // password "pass" becomes the header value "Basic dXNlcjpwYXNz". Every request
                // made through this client carries that header.
                var authenticationString = $"{_username}:{_password}";
                var base64EncodedAuthenticationString = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(authenticationString));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", base64EncodedAuthenticationString);

                // The node is the first waybill in the response, and its awbCost has already been
                // replaced with the cost from the service-type lookup.
                JToken nodAWB = await realizareAWBAsync(client, rSameday);
                string codAWB = nodAWB["awbNumber"].ToString();
                // ToObject<decimal> converts the JSON value, so a cost sent as a string or an
                // integer still comes back as a decimal.
                decimal taxa_transport = nodAWB["awbCost"].ToObject<decimal>();

                SqlParameter[] parameters = new SqlParameter[] {
					new SqlParameter("@al_logistica",  al_logistica),
					new SqlParameter("@pl_logistica",  pl_logistica),
					new SqlParameter("@id_logistica",  id_logistica),
					new SqlParameter("@awb",           codAWB),
                    new SqlParameter("@taxa_transport",taxa_transport),
                };
                // The waybill is recorded before any archiving, so a later failure while
                // downloading or saving the PDF still leaves the number and cost in the database.
                await Sql.ExecuteNonQueryAsync("realizareAWB", parameters, CommandType.StoredProcedure, conexiune);

                if (arhivare)
                {
                    // parcelId from the waybill response is the key the download endpoint expects.
                    int id_sameday = nodAWB["parcelId"].ToObject<int>();
                    var continutAWB = await realizareAWB_PDFAsync(client, id_sameday);
                    // The constructor arguments are positional and must match the generic type
                    // order. The label bytes go last, and DateTime.Now stamps the record with
                    // local server time.
                    var documentAWB = new LegalEntityDocument<string, string, short, decimal, string, string, object, object, object, DateTime, byte[]>(
                        "atasareDocument", al_logistica, pl_logistica, id_logistica,
                        string.Format(ResourceStrings.GetString(724705844), rSameday["parcelNumber"], rSameday[ResourceStrings.GetString(724706957)], rSameday[ResourceStrings.GetString(724707064)]),
                        "AWB",
                        rSameday["parcelNumber"],
                        rSameday["parcelDeliveryAddress"],
                        rSameday["parcelHeight"],
                        DateTime.Now,
                        continutAWB
                        );
                    // The whole document, PDF bytes included, is serialized into a single JSON
                    // string and passed as one procedure parameter.
                    SqlParameter[] parametersPDF = new SqlParameter[] {
                        new SqlParameter("@jsonServiceLogToDB",JsonConvert.SerializeObject(documentAWB))
                    };
                    await Sql.ExecuteNonQueryAsync("[pdfDocumentSave]", parametersPDF, CommandType.StoredProcedure, conexiune);
                }
                return (codAWB, taxa_transport);
            }
			catch
			{
				throw;
			}
        }

        /// <summary>
        /// Throws when the contract function returns no rows, and the message names all three keys.
        /// If several rows come back, only the first is used.
        /// </summary>
        private static async Task<DataRow> getServiciuSamedayAsync(SqlConnection conexiune, string al_logistica, short pl_logistica, decimal id_logistica)
        {
			try
			{
                SqlParameter[] parameters = new SqlParameter[] {
                    new SqlParameter("@al_logistica",  al_logistica),
                    new SqlParameter("@pl_logistica",  pl_logistica),
                    new SqlParameter("@id_logistica",  id_logistica),
                };
                // The table function is qualified with the name of the connection's current
                // database. The three keys are bound as SQL parameters.
                DataTable dt = await Sql.ExecuteQueryAsync("select [UserName],[Parola],[Serie],[Punct_Ridicare],[Optiuni] from [" + conexiune.Database + "].[dbo].[_f_GetContractLivrareAWB](@al_logistica,@pl_logistica,@id_logistica)", parameters, CommandType.Text);
                if (dt.Rows.Count == 0)
                {
                    throw new Exception($"Specificat serviciu Sameday nu poate fi incarcat: al_logistic/pl_logistica/id_logistica = {al_logistica}/{pl_logistica}/{id_logistica}");
                }

                return dt.Rows[0];
            }
			catch
			{
				throw;
			}
        }

        /// <summary>
        /// Builds the waybill request from the contract row and two lookup calls, posts it, and
        /// returns the first waybill node of the response.
        /// </summary>
        private static async Task<JToken> realizareAWBAsync(HttpClient client, DataRow rCommand)
        {
			try
			{
                // Convert.ToInt32 accepts any convertible column type, whereas the direct casts
                // below only succeed when the column holds a boxed int.
                int id_punct_livr = Convert.ToInt32(rCommand["id_punct_livr"]);
                string numeLivrare = rCommand["NumeLivrare"].ToString().Trim();
                string PersCont_Livrare = rCommand["PersCont_Livrare"].ToString().Trim();
                string tara = rCommand["tara"].ToString().Trim();
                string localitate = rCommand["localitate"].ToString().Trim();
                string adresa = rCommand["adresa"].ToString().Trim();
                string numeClient = rCommand[ResourceStrings.GetString(724707114)].ToString().Trim();
                int nr_colet = (int)rCommand["nr_colet"];
                int greutate = (int)rCommand["greutate"];
                int livrate_iesire = (int)rCommand["livrate_iesire"];
                string descriere_livrare = rCommand["descriere_livrare"].ToString().Trim();
                // A missing or non-numeric value leaves fixed_time at 0, which is sent as null.
                // "15" gives 15 and is sent as is, while "" or "abc" give 0 and the value is left
                // out.
                int.TryParse(rCommand["fixed_time"].ToString().Trim(), out int fixed_time);

                // The delivery point id selects the service type. Its result supplies the
                // container and client fields, the optional product type, the shop id and the
                // cost.
                JToken tipServiciu = await getTipServiciuAsync(client, id_punct_livr);
                // The delivery address is passed as the reference that the client search matches
                // against.
                JToken clientSameday = await cautareClientAsync(client, adresa, numeClient);

                // If ProductTypeRest is an empty array, null is passed for the product type, and
                // the serializer settings below drop null members from the JSON.
                ShipmentDetails<int,
                    AddressInfo<string, string, JToken, string, string>,
                    CustomerAddress<JToken, JToken, JToken, JToken, JToken, JToken, JToken>,
                    JToken,
                    int, int, int, int,
                    string,
                    int,
                    object
                    > detaliiExpeditie = new ShipmentDetails<int,
                    AddressInfo<string, string, JToken, string, string>,
                    CustomerAddress<JToken, JToken, JToken, JToken, JToken, JToken, JToken>,
                    JToken,
                    int, int, int, int,
                    string,
                    int,
					object
                    >(
                        id_punct_livr,
                        new AddressInfo<string, string, JToken, string, string>(
                            numeLivrare,
                            PersCont_Livrare,
                            clientSameday["parcelId"],
                            tara,
                            localitate),
                        new CustomerAddress<JToken, JToken, JToken, JToken, JToken, JToken, JToken>(
                            tipServiciu[ResourceStrings.GetString(724706717)]["jsClientID"],
                            tipServiciu[ResourceStrings.GetString(724706717)]["jCodComanda"],
                            tipServiciu[ResourceStrings.GetString(724706717)]["jContainer"],
                            tipServiciu[ResourceStrings.GetString(724706717)]["jContainerType"],
                            tipServiciu[ResourceStrings.GetString(724706717)]["jPacketId"],
                            tipServiciu[ResourceStrings.GetString(724706717)]["jNClientID"],
                            tipServiciu[ResourceStrings.GetString(724706717)]["jNContainer"]),
                        (tipServiciu["ProductTypeRest"].Any() ? tipServiciu["ProductTypeRest"][0][ResourceStrings.GetString(724706751)] : null),
                        0,
                        nr_colet,
                        greutate,
                        livrate_iesire,
                        descriere_livrare,
                        Convert.ToInt32(tipServiciu["jshopID"]),
                        (fixed_time != 0 ? (object)fixed_time : null)
                    );
                // The shipment details are wrapped in a holder so that the posted JSON has the
                // outer shape the endpoint expects.
                Holder<ShipmentDetails<int, AddressInfo<string,string,JToken,string,string>, CustomerAddress<JToken,JToken,JToken,JToken,JToken,JToken,JToken>, JToken, int, int, int, int, string,int, object>> finalBody = new Holder<ShipmentDetails<int, AddressInfo<string,string,JToken,string,string>, CustomerAddress< JToken,JToken,JToken,JToken,JToken,JToken,JToken>, JToken, int, int, int, int, string,int, object>>(detaliiExpeditie);
                // NullValueHandling.Ignore omits every null member, including the optional product
                // type and fixed time.
                var cerereJson = JsonConvert.SerializeObject(finalBody, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                using StringContent continutCerere = new StringContent(cerereJson, Encoding.UTF8, "application/json");

                using var response = await client.PostAsync("api/awb", continutCerere);
                // A non-success HTTP status throws before the body is read. A success status can
                // still carry an error flag in the JSON, which is checked next.
                response.EnsureSuccessStatusCode();

                var raspunsContinut = await response.Content.ReadAsStringAsync();
                var raspunsJson = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(raspunsContinut);
                // The full response text is kept as the inner exception, while the outer message
                // carries only the API's message.
                if ((bool)raspunsJson["error"])
                {
                    throw new Exception(raspunsJson["message"].ToString(), new Exception(raspunsJson.ToString()));
                }
                // Only the first waybill of the parcels summary is used, even if several are
                // returned.
                var nodAWB= raspunsJson["parcelsSummary"]["awbs"][0];
                // Replaces the cost in the response node with the cost from the service-type
                // lookup, because that is the value GenerareAWBAsync stores.
                nodAWB["awbCost"] = tipServiciu["awbCost"];
                return nodAWB;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the label as raw bytes. The size segment is fixed, so parcel id 123 requests
        /// "api/awb/download/123/A6".
        /// </summary>
        private static async Task<byte[]> realizareAWB_PDFAsync(HttpClient client, int parcelId)
        {
			try
			{
                using var response = await client.GetAsync(string.Format("api/awb/download/{0}/A6", parcelId));
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsByteArrayAsync();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Posts an empty body and returns the first summary entry whose name matches numePunct
        /// without regard to case and whose two numeric fields equal 1 and 3. Returns null when no
        /// entry matches.
        /// </summary>
        private static async Task<JToken> getPunctServiciuAsync(HttpClient client, string numePunct)
        {
            // The empty marker object is serialized as the request body.
            var cerere = new EmptyMarker();
            using StringContent continutCerere = new StringContent(JsonConvert.SerializeObject(cerere), Encoding.UTF8, "application/json");
            using var raspuns = await client.PostAsync(ResourceStrings.GetString(724705873), continutCerere);
            raspuns.EnsureSuccessStatusCode();

            var raspunsJson = JsonConvert.DeserializeObject<JObject>(await raspuns.Content.ReadAsStringAsync());
            if ((bool)raspunsJson["error"])
            {
                // When the API reports an error, only the first element of its message is used as
                // the exception text.
                throw new Exception(raspunsJson["message"].FirstOrDefault().ToString());
            }
            return raspunsJson["parcelsSummary"]
                .Where(p => p[ResourceStrings.GetString(724707166)].ToObject<int>() == 1)
                .Where(p => p[ResourceStrings.GetString(724706558)].ToString().Equals(numePunct, StringComparison.InvariantCultureIgnoreCase))
                .Where(p => p[ResourceStrings.GetString(724707149)].ToObject<int>() == 3)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns the first summary entry whose two text fields, trimmed and compared without
        /// regard to case, equal the reference and the name. Returns null when none match.
        /// </summary>
        private static async Task<JToken> cautareClientAsync(HttpClient client, string referinta, string nume)
        {
            // Only the reference is sent to the search. The name is applied afterwards on the
            // client side as a second filter.
            var cerere = new Holder<NameHolder<string>>(new NameHolder<string>(referinta));
            using StringContent continutCerere = new StringContent(JsonConvert.SerializeObject(cerere), Encoding.UTF8, "application/json");
            using var raspuns = await client.PostAsync(ResourceStrings.GetString(724705869), continutCerere);
            raspuns.EnsureSuccessStatusCode();

            var raspunsJson = JsonConvert.DeserializeObject<JObject>(await raspuns.Content.ReadAsStringAsync());
            if ((bool)raspunsJson["error"])
            {
                throw new Exception(raspunsJson["message"].FirstOrDefault().ToString());
            }
            return raspunsJson["parcelsSummary"]
                .Where(c => c[ResourceStrings.GetString(724706515)].ToString().Trim().Equals(referinta, StringComparison.InvariantCultureIgnoreCase))
                .Where(c => c[ResourceStrings.GetString(724706498)].ToString().Trim().Equals(nume, StringComparison.InvariantCultureIgnoreCase))
                .FirstOrDefault();
        }

        /// <summary>
        /// Sends the service id wrapped in two holders and returns the first summary entry, or null
        /// if the summary is empty.
        /// </summary>
        private static async Task<JToken> getTipServiciuAsync(HttpClient client, int id_serviciu)
        {
            var cerere = new Holder<IdHolder<int>>(new IdHolder<int>(id_serviciu));
            using StringContent continutCerere = new StringContent(JsonConvert.SerializeObject(cerere), Encoding.UTF8, "application/json");
            using var raspuns = await client.PostAsync(ResourceStrings.GetString(724705918), continutCerere);
            raspuns.EnsureSuccessStatusCode();

            var raspunsJson = JsonConvert.DeserializeObject<JObject>(await raspuns.Content.ReadAsStringAsync());
            if ((bool)raspunsJson["error"])
            {
                throw new Exception(raspunsJson["message"].FirstOrDefault().ToString());
            }
            // No filtering is applied here, so the API's first entry is taken as the service type
            // for the id.
            return raspunsJson["parcelsSummary"].FirstOrDefault();
        }

    }
}
