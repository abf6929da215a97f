// Stand-in for the card processor (CSC), for development and tests only. It holds the cards of a cards file
// (lines "AcctNo;PAN;PIN;CVC") and
// - issues OAuth2 client-credentials tokens at POST /oauth/token;
// - changes PINs at POST /api/card/pin (UpdatePinRequest with ISO 9564 format-0 PIN blocks under the ZPK): 401 without
//   a token it issued, responseCode "00" when the current PIN matches the one it holds (it then keeps the new PIN),
//   "55" (HTTP 400) when it does not, 404 for a card it does not hold;
// - validates CVCs: it watches user_cards_cvcvalidation through SqlClient and sets each Pending row to Approved when the
//   CVC matches the one it holds for that account, to Rejected otherwise.
// Usage: CardProcessor <port> <connection string> <ZPK hex> <CVC key> <cards file>
using System.Data.SqlClient;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

int port = int.Parse(args[0]);
string connectionString = args[1];
byte[] zpk = Convert.FromHexString(args[2]);
string cvcKey = args[3];
var cards = File.ReadAllLines(args[4]).Where(l => l.Contains(';')).Select(l => l.Split(';'))
    .Select(f => new Card { AcctNo = f[0], Pan = f[1], Pin = f[2], Cvc = f[3] }).ToList();
var tokens = new HashSet<string>();

new Thread(ValidateCvcs) { IsBackground = true }.Start();
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
listener.Start();
Console.WriteLine("Card processor stand-in listening on 127.0.0.1:" + port + ", " + cards.Count + " cards");
while (true)
{
    HttpListenerContext context = listener.GetContext();
    try
    {
        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
        string path = context.Request.Url.AbsolutePath;
        if (path == "/oauth/token")
        {
            if (!body.Split('&').Contains("grant_type=client_credentials")) { Reply(context, 400, new { error = "unsupported_grant_type" }); continue; }
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            // Tokens are never removed, so one stays valid for as long as the process runs, even
            // though the reply gives expires_in 3600.
            lock (tokens) tokens.Add(token);
            Reply(context, 200, new { access_token = token, token_type = "Bearer", expires_in = "3600" });
        }
        else if (path == "/api/card/pin")
        {
            string authorization = context.Request.Headers["Authorization"] ?? "";
            bool known;
            lock (tokens) known = authorization.StartsWith("Bearer ") && tokens.Contains(authorization[7..]);
            if (!known) { Reply(context, 401, new { error = "invalid_token" }); continue; }
            using JsonDocument request = JsonDocument.Parse(body);
            string pan = request.RootElement.GetProperty("cardNumber").GetString();
            string reference = request.RootElement.GetProperty("retrievalReference").GetString();
            Card card = cards.FirstOrDefault(c => c.Pan == pan);
            if (card == null) { Reply(context, 404, new { retrievalReference = reference, responseCode = "14" }); continue; }
            lock (card)
            {
                if (ClearPin(request.RootElement.GetProperty("currentPin").GetString(), pan) != card.Pin)
                {
                    Reply(context, 400, new { retrievalReference = reference, responseCode = "55" });
                    continue;
                }
                card.Pin = ClearPin(request.RootElement.GetProperty("newPin").GetString(), pan);
            }
            Console.WriteLine("PIN changed for card ****" + pan[^4..]);
            Reply(context, 200, new { retrievalReference = reference, responseCode = "00", authCode = RandomNumberGenerator.GetInt32(1000000).ToString("D6") });
        }
        else Reply(context, 404, new { error = "not found" });
    }
    catch (Exception ex)
    {
        Console.WriteLine(context.Request.Url.AbsolutePath + ": " + ex);
        try { Reply(context, 500, new { error = ex.Message }); }
        catch (Exception) { } // the caller is gone: serve the next one
    }
}

// The PIN in a block: Base64 of the hex text of 3DES-ECB("0" + length + PIN + "F"... XOR "0000" + 12 PAN digits).
string ClearPin(string pinBlock, string pan)
{
    byte[] encrypted = Convert.FromHexString(Encoding.UTF8.GetString(Convert.FromBase64String(pinBlock)));
    using TripleDES des = TripleDES.Create();
    des.Key = zpk.Length == 16 ? zpk.Concat(zpk.Take(8)).ToArray() : zpk; // a double-length key as K1 K2 K1
    byte[] block = des.DecryptEcb(encrypted, PaddingMode.None);
    byte[] panBlock = Convert.FromHexString("0000" + pan.Substring(pan.Length - 13, 12));
    string clear = Convert.ToHexString(block.Zip(panBlock, (a, b) => (byte)(a ^ b)).ToArray());
    return clear.Substring(2, Convert.ToInt32(clear.Substring(1, 1), 16));
}

void ValidateCvcs()
{
    while (true)
    {
        try
        {
            using var connection = new SqlConnection(connectionString);
            connection.Open();
            var pending = new List<(int id, string acctNo, string cvc)>();
            using (var select = new SqlCommand("select ID, AcctNo, CVC from user_cards_cvcvalidation where Status = 'Pending'", connection))
            using (SqlDataReader reader = select.ExecuteReader())
                while (reader.Read()) pending.Add((reader.GetInt32(0), reader["AcctNo"].ToString(), reader.GetString(2)));
            foreach (var (id, acctNo, cvc) in pending)
            {
                bool match;
                try { match = cards.Any(c => c.AcctNo == acctNo && c.Cvc == Decrypt(cvc, cvcKey)); }
                catch (CryptographicException) { match = false; } // not sent under the CVC key: rejected, not left pending
                using var update = new SqlCommand("update user_cards_cvcvalidation set Status = @Status where ID = @ID", connection);
                update.Parameters.AddWithValue("@Status", match ? "Approved" : "Rejected");
                update.Parameters.AddWithValue("@ID", id);
                update.ExecuteNonQuery();
                Console.WriteLine("CVC of account " + acctNo + ": " + (match ? "Approved" : "Rejected"));
            }
        }
        catch (Exception ex) { Console.WriteLine("CVC validation: " + ex); }
        Thread.Sleep(200);
    }
}

// AES-256-CBC, key SHA-256 and IV MD5 of the key text, as the wallet encrypts the CVCs it sends.
static string Decrypt(string cipherText, string key)
{
    using Aes aes = Aes.Create();
    aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
    return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipherText), MD5.HashData(Encoding.UTF8.GetBytes(key))));
}

static void Reply(HttpListenerContext context, int status, object body)
{
    byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

class Card
{
    public string AcctNo, Pan, Pin, Cvc;
}
