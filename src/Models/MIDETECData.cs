/*
 * Turns an encrypted query token into a MidetecData record of user and context fields.
 * MIDETEC_Decrypt decrypts a token with AES-256 CBC, using a key and IV passed in or read from the
 * MIDETEC_Key and MIDETEC_IV settings. DecryptWithFirstKey instead tries configured key pairs in
 * turn through AES256.DecryptString. The plaintext is an &-separated list of name=value pairs that
 * ConvertDecrypt(string) maps onto MidetecData, keeping unknown names in CamposFaltantes. A second
 * overload fills the same record from a DTEDATA2 object. The two decryptors signal failure with
 * "falha" and with null respectively.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;

namespace IframeMidetec.Models
{
    public static class MIDETEC
    {
        /// <summary>
        /// Repairs URL-encoding changes in a Base64 token, then decrypts it and returns the UTF-8
        /// plaintext, or "falha" when anything inside the try block throws; a null QUERY throws
        /// before the try.
        /// </summary>
        public static string MIDETEC_Decrypt(string QUERY, string key = "", string iv = "")
        {
            string result = "";

            //Correção dos códigos reservados da url
            QUERY = QUERY.Replace(" ", "+");
            // Only these three percent-escapes are reversed, and the space replacement restores
            // '+' characters that form decoding turned into spaces. Any other escape remains and
            // makes the Base64 parse fail.
            QUERY = QUERY.Replace("%2B", "+");
            QUERY = QUERY.Replace("%2F", "/");
            QUERY = QUERY.Replace("%3D", "=");


            try
            {
                byte[] decrypted = null;
                byte[] encrypted = Convert.FromBase64String(QUERY);
                string _key = key;
                string _iv = iv;

                // An explicit iv is ignored whenever key is empty, because both values then come
                // from configuration.
                if (string.IsNullOrEmpty(key))
                {
                    _key = ConfigurationManager.AppSettings["MIDETEC_Key"];
                    _iv = ConfigurationManager.AppSettings["MIDETEC_IV"];
                }

                using (MemoryStream msDecrypt = new MemoryStream())
                {
                    using (RijndaelManaged rdDecrypt = new RijndaelManaged())
                    {
                        rdDecrypt.KeySize = 256;
                        rdDecrypt.BlockSize = 128;
                        // Key and IV are the UTF-8 bytes of the strings, so the key must encode to
                        // 16, 24 or 32 bytes and the IV to 16. Otherwise the setter throws and the
                        // result is "falha".
                        rdDecrypt.Key = System.Text.Encoding.UTF8.GetBytes(_key);
                        rdDecrypt.IV = System.Text.Encoding.UTF8.GetBytes(_iv);
                        rdDecrypt.Mode = CipherMode.CBC;

                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, rdDecrypt.CreateDecryptor(),
                                                                         CryptoStreamMode.Write))
                        {
                            csDecrypt.Write(encrypted, 0, encrypted.Length);
                            // Closing the CryptoStream flushes the final block and removes the
                            // padding. It must happen before ToArray, which still works on the
                            // closed MemoryStream.
                            csDecrypt.Close();
                        }

                        decrypted = msDecrypt.ToArray();
                    }
                }

                result = System.Text.Encoding.UTF8.GetString(decrypted, 0, decrypted.Length);

            }
            catch (Exception)
            {
                // This marker is lowercase, unlike the "FALHA" returned by AES256.DecryptString.
                result = "falha";
            }

            return result;
        }

        /// <summary>
        /// The token's text under the first of the named key pairs ("MIDETEC_Dmd" for the settings
        /// MIDETEC_Dmd_Key and MIDETEC_Dmd_IV, ...) that opens it; null when none does.
        /// </summary>
        public static string DecryptWithFirstKey(string query, params string[] keyPairs)
        {
            // Pairs are tried in the order given and the first usable plaintext wins, so order
            // matters when several keys open the token. Settings are read as ASCII bytes. A key
            // shorter than 32 bytes makes DecryptString throw, which ends the loop with an
            // exception instead of trying the next pair.
            foreach (var pair in keyPairs)
            {
                string q = AES256.DecryptString(query,
                AES256.GetBytesFromString(ConfigurationManager.AppSettings[pair + "_Key"]),
                AES256.GetBytesFromString(ConfigurationManager.AppSettings[pair + "_IV"]));
                // Lowercasing catches the "FALHA" marker from DecryptString; a real plaintext that
                // reads "falha" in any case is skipped the same way.
                if (!string.IsNullOrEmpty(q) && q.ToLower() != "falha")
                {
                    return q;
                }
            }
            return null;
        }

        /// <summary>
        /// Names match case-sensitively, values are kept as-is without URL-decoding, and a repeated
        /// name keeps its last value.
        /// </summary>
        public static MidetecData ConvertDecrypt(string queryresolvida)
        {
            // A null argument throws NullReferenceException here, before the try.
            string[] parametros = queryresolvida.Split('&');
            MidetecData retorno = new MidetecData();

            try
            {

                foreach (string parametro in parametros)
                {
                    // Splitting into at most two parts keeps any '=' inside a value, so "Foo=a=b"
                    // gives the name "Foo" and the value "a=b". A part without '=' yields one
                    // element, and reading chaveValor[1] then throws.
                    string[] chaveValor = parametro.Split(new[] { '=' }, 2);

                    if (chaveValor[0] == "UserId")
                    {
                        retorno.UserId = chaveValor[1];
                    }
                    else if (chaveValor[0] == "ContactId")
                    {
                        retorno.ContactId = chaveValor[1];
                    }
                    else if (chaveValor[0] == "FirstName")
                    {
                        retorno.FirstName = chaveValor[1];
                    }
                    else if (chaveValor[0] == "LastName")
                    {
                        retorno.LastName = chaveValor[1];
                    }
                    else if (chaveValor[0] == "Role")
                    {
                        retorno.Role = chaveValor[1];
                    }
                    else if (chaveValor[0] == "Email")
                    {
                        retorno.Email = chaveValor[1];
                    }
                    else if (chaveValor[0] == "Language")
                    {
                        retorno.Language = chaveValor[1];
                    }
                    else if (chaveValor[0] == "SessionId")
                    {
                        retorno.SessionId = chaveValor[1];
                    }
                    else if (chaveValor[0] == "TouchpointIDs")
                    {
                        retorno.TouchpointIDs = chaveValor[1];
                    }
                    else if (chaveValor[0] == "TradeProgram")
                    {
                        retorno.TradeProgram = chaveValor[1];
                    }
                    else if (chaveValor[0] == "ReasonType")
                    {
                        retorno.ReasonType = chaveValor[1];
                    }
                    else if (chaveValor[0] == "AwardPoints")
                    {
                        retorno.AwardPoints = chaveValor[1];
                    }
                    else if (chaveValor[0] == "ReasonDescription")
                    {
                        retorno.ReasonDescription = chaveValor[1];
                    }
                    else if (chaveValor[0] == "MailingCity")
                    {
                        retorno.MailingCity = chaveValor[1];
                    }
                    else if (chaveValor[0] == "MobilePhone")
                    {
                        retorno.MobilePhone = chaveValor[1];
                    }
                    else if (chaveValor[0] == "Origin")
                    {
                        retorno.Origin = chaveValor[1];
                    }
                    else
                    {
                        // For an unknown name that lacks '=', this catch drops only that part.
                        // Example: "UserId=5&Foo=a=b&Bar" ends with UserId "5" and CamposFaltantes
                        // "|Foo/a=b|", since concatenating to the initial null adds nothing.
                        try
                        {
                            retorno.CamposFaltantes = retorno.CamposFaltantes + "|" + chaveValor[0] + "/" + chaveValor[1] + "|";
                        }
                        catch (Exception)
                        {
                        }

                    }
                }
            }
            catch (Exception)
            {
                // Reached when a known name has no '='. Every field parsed so far is discarded and
                // an empty record is returned.
                retorno = new MidetecData();
            }


            return retorno;

        }

        /// <summary>
        /// Builds the record from an already-parsed object instead of a query string. Role,
        /// SessionId, TouchpointIDs, TradeProgram, ReasonType, AwardPoints, ReasonDescription and
        /// Origin stay null.
        /// </summary>
        public static MidetecData ConvertDecrypt(Models.DTEDATA.DTEDATA2 data2)
        {
            // A null data2 or data2.User throws to the caller here, because only the address
            // lookup below is guarded. CamposFaltantes, MailingCity and MobilePhone start as empty
            // strings.
            MidetecData retorno = new MidetecData
            {
                UserId = data2.User.Id,
                CamposFaltantes = "",
                ContactId = data2.User.ContactId,
                Email = data2.User.Email,
                FirstName = data2.User.FirstName,
                Language = data2.User.LanguageLocaleKey,
                LastName = data2.User.LastName,
                MailingCity = "",
                MobilePhone = ""
            };


            try
            {
                // Any null link in this chain throws inside the try and leaves MailingCity as the
                // empty string.
                retorno.MailingCity = data2.User.Contact.Account.BillingAddress.city;
            }
            catch (Exception)
            {
            }

            return retorno;

        }
    }

    /// <summary>
    /// Nullable members keep an unset value distinct from zero or a default date, while Aprovador
    /// always has a value.
    /// </summary>
    public class IframeP4pAccept
    {
        public string ContractID { get; set; }
        public string Contact { get; set; }
        public string Account { get; set; }
        public string ContractNumber { get; set; }
        public string RazaoSocial { get; set; }
        public decimal? PontosPorPacote { get; set; }
        public decimal? Meta { get; set; }
        public int? MesesContrato { get; set; }
        public DateTime? VigenciaInicio { get; set; }
        public DateTime? VigenciaFim { get; set; }
        public int? Aceite { get; set; }
        public string PDF { get; set; }
        public DateTime? AceiteData { get; set; }
        public String AceiteContact { get; set; }
        public int Aprovador { get; set; }

    }

    /// <summary>
    /// Filled by either ConvertDecrypt overload; every field is a string, so numeric-looking values
    /// such as AwardPoints stay unparsed.
    /// </summary>
    public class MidetecData
    {
        public string UserId { get; set; }
        public string ContactId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Role { get; set; }
        public string Email { get; set; }
        public string Language { get; set; }
        public string SessionId { get; set; }
        public string TouchpointIDs { get; set; }
        public string TradeProgram { get; set; }
        public string ReasonType { get; set; }
        public string AwardPoints { get; set; }
        public string ReasonDescription { get; set; }
        public string MailingCity { get; set; }
        public string MobilePhone { get; set; }
        public string Origin { get; set; }
        /// <summary>
        /// Collects pairs whose names match no known field, each wrapped as "|name/value|", so
        /// adjacent entries meet as "||".
        /// </summary>
        public string CamposFaltantes { get; set; }
    }
}
