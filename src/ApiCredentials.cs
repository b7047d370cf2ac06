/*
 * Turns a credential header into database login details. The header text after its first six
 * characters is Base64-decoded and split at the first colon into a name and a secret. The name is
 * looked up with one parameterized query, and the matching row supplies the user id, password and
 * database. ParseAsync runs the decoding before the lookup because the lookup reads the split
 * parts. IsValid ends true only when the secret matches the stored password.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

internal sealed class ApiCredentials
{
    private readonly string header;

    /// <summary>
    /// Holds the decoded name and secret; it stays null unless TryDecodeHeader succeeds, which is
    /// why LoadProfileAsync runs only after it.
    /// </summary>
    private string[] parts;

    private bool isValid;

    private string userName;

    private string userId;

    private string password;

    private string database;

    private ApiCredentials(string header) {
        if (!string.IsNullOrWhiteSpace(header)) {
            this.header = header;
        }
    }

    /// <summary>
    /// A missing or undecodable header still returns an instance, with IsValid false. If the query
    /// finds no row, or the flag column is true, this throws instead.
    /// </summary>
    public static async Task<ApiCredentials> ParseAsync(string header) {
        var credentials = new ApiCredentials(header);
        if (!string.IsNullOrWhiteSpace(header) && credentials.TryDecodeHeader()) {
            await credentials.LoadProfileAsync().ConfigureAwait(continueOnCapturedContext: false);
        }
        return credentials;
    }

    public bool IsValid() => isValid;

    private void SetIsValid(bool value) {
        isValid = value;
    }

    public string GetUserName() => userName;

    private void SetUserName(string value) {
        userName = value;
    }

    public string GetUserId() => userId;

    private void SetUserId(string value) {
        userId = value;
    }

    public string GetPassword() => password;

    private void SetPassword(string value) {
        password = value;
    }

    public string GetDatabase() => database;

    private void SetDatabase(string value) {
        database = value;
    }

    private bool TryDecodeHeader() {
        // With six characters or fewer, nothing is left to decode after the prefix.
        if ((header?.Length ?? 0) <= 6) {
            return false;
        }
        string encoded = header.Substring(6);
        string decoded;
        int separator;
        try {
            byte[] bytes = Convert.FromBase64String(encoded);
            decoded = Encoding.ASCII.GetString(bytes);
            // The split is at the first colon only, so "ann:a:b" gives the name "ann" and the
            // secret "a:b".
            separator = decoded.IndexOf(':');
            if (separator < 0) {
                return false;
            }
            parts = new string[2] {
            decoded.Substring(0, separator),
            decoded.Substring(separator + 1)
        };
            return true;
        }
        catch (FormatException) {
            return false;
        }
    }

    private async Task LoadProfileAsync() {
        SetIsValid(parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[0]));
        if (IsValid()) {
            SetUserName(parts[0]);
            var parameters = new SqlParameter[1] {
                new SqlParameter(ResourceStrings.GetString(724709433), GetUserName())
            };
            using (DataTable table = await NexusAPIService.Sql.ExecuteQueryAsync(ResourceStrings.GetString(724709415), parameters, CommandType.Text).ConfigureAwait(continueOnCapturedContext: false)) {
                if (table.Rows.Count == 0) {
                    throw new Exception(ResourceStrings.GetString(724709644));
                }
                // A true value here rejects the user with an exception whose message includes the
                // trimmed database value.
                if ((bool)table.Rows[0][ResourceStrings.GetString(724709730)]) {
                    throw new Exception(ResourceStrings.GetString(724709723) + table.Rows[0][ResourceStrings.GetString(724709708)].ToString().Trim() + ResourceStrings.GetString(724713148));
                }
                SetUserId(table.Rows[0][ResourceStrings.GetString(724713108)].ToString().Trim());
                SetPassword(table.Rows[0][ResourceStrings.GetString(724713095)].ToString().Trim());
                SetDatabase(table.Rows[0][ResourceStrings.GetString(724709708)].ToString().Trim());
                // The two byte arrays are compared in constant time, so the time taken does not
                // depend on where they first differ.
                SetIsValid(CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(parts[1]), Encoding.UTF8.GetBytes(GetPassword())));
            }
        }
    }
}
