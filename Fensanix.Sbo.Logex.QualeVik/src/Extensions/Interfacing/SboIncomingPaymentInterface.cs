using Fensanix.Foundation;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.Data;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;
using Fensanix.Sbo.Logex.Data.Providers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo.Providers.Generics;

namespace Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing
{
    /// <summary>
    /// Imports a semicolon-separated bank statement file and books each valid line as a separate
    /// incoming customer payment.
    /// </summary>
    public class SboIncomingPaymentInterface : ISboIncomingPaymentInterface
    {
        #region Member Fields
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One CSV line. Indexes 0..20 map to the named fields, and any higher index goes to Extra.
        /// </summary>
        public class FileEntry
        {
            public const int NrOfFields = 21;

            // 0-based column definition per fixed specification
            public string Document1;
            public string Account;
            public string AccountHolder;
            public string Bank;
            public string StatementNumber;
            public string EntryDate;
            public string ValueDate;
            public string TransactionAmount;
            public string TransactionCurrency;
            public string TransactionType;
            public string CounterpartyName;
            public string CounterpartyAccount;
            public string TransactionMessage;
            public string Document2;
            public string KlantNr;
            public string KlantNaam;
            public string FactuurNr;
            public string GestructMed;
            public string OpenstaandSaldo;
            public string Afpunting;
            public string SaldoNaAfpunten;

            //field for variable length of fields at the end,
            //we are fairly certain that they don't contain any useful information but better expect the unexpected!
            public List<String> Extra = new List<string>();

            // number of columns set
            public int Count { get; private set; }

            // add a value to the fixed specified columns in order of appearance, no range checks!
            public void Add(string val) { this[Count++] = val; }

            // set a column with 0-based index
            public string this[int idx]
            {
                // Add keeps incrementing Count past 21. A Count above NrOfFields therefore marks a
                // line with extra columns, and the import rejects such a line.
                set
                {
                    switch (idx)
                    {
                        case 0: Document1 = value; break;
                        case 1: Account = value; break;
                        case 2: AccountHolder = value; break;
                        case 3: Bank = value; break;
                        case 4: StatementNumber = value; break;
                        case 5: EntryDate = value; break;
                        case 6: ValueDate = value; break;
                        case 7: TransactionAmount = value; break;
                        case 8: TransactionCurrency = value; break;
                        case 9: TransactionType = value; break;
                        case 10: CounterpartyName = value; break;
                        case 11: CounterpartyAccount = value; break;
                        case 12: TransactionMessage = value; break;
                        case 13: Document2 = value; break;
                        case 14: KlantNr = value; break;
                        case 15: KlantNaam = value; break;
                        case 16: FactuurNr = value; break;
                        case 17: GestructMed = value; break;
                        case 18: OpenstaandSaldo = value; break;
                        case 19: Afpunting = value; break;
                        case 20: SaldoNaAfpunten = value; break;
                        default:
                            //because of fixed position, don't assume it is an optional field by name
                            //just use a list
                            int xtraIdx = idx - NrOfFields;
                            while (Extra.Count <= xtraIdx) Extra.Add(null);
                            Extra[xtraIdx] = value;
                            break;
                    }
                }
            }
        }

        private static class Defs
        {
            /// <summary>
            /// Entry dates must be day-first with a four-digit year, and ParseExact rejects
            /// anything else.
            /// </summary>
            public const string DATE_FORMAT = "dd/MM/yyyy";
            public const char CSV_FIELD_SEPARATOR = ';';
            public const char CSV_FIELD_CONTAINER = '\"';
        }
        #endregion Member Fields


        #region Public Methods
        /// <summary>
        /// Only .csv files directly in inputPath are returned, not those in subfolders.
        /// </summary>
        public string[] GetFiles(string inputPath)
        {
            return Directory.GetFiles(inputPath, "*.csv");
        }

        public int ImportIncomingPayment(string filePath, SboConnection conn)
        {
            if (!new FileInfo(filePath).Exists)
            {
                throw new FensanixException(FensanixErrors.FileNotFound(s_log, filePath));
            }

            List<FileEntry> list = new List<FileEntry>();

            // Hand-written parser. Fields are raw substrings of the file, so surrounding quotes
            // and doubled quotes stay in the value as written.
            FileEntry current = new FileEntry();
            //state var
            char prev = '\0';
            //contents of the file
            string contents = File.ReadAllText(filePath);
            //position in the string
            int i;
            //last position where a field ended and a new one started
            int prevSep = 0;

            for (i = 0; i < contents.Length; ++i)
            {
                char c = contents[i];

                // prev == '\0' means the parser is outside a quoted section. Separators and
                // newlines only count in this state.
                if (prev == '\0')
                {
                    //take action based on current character, but don't assume prev was cleared yet!
                    switch (c)
                    {
                        case Defs.CSV_FIELD_CONTAINER:
                            //only if it's at the start of a field
                            if (prevSep != i) continue;
                            //otherwise (quoted field), start looking for containers
                            prev = c;
                            break;
                        case Defs.CSV_FIELD_SEPARATOR:
                            //add field
                            current.Add(contents.Substring(prevSep, i - prevSep));
                            //new field
                            prevSep = i + 1;
                            break;
                        // For "\r\n" the '\n' arrives with an empty current record, so Document1
                        // is null and it is skipped. A line whose first field is empty still has
                        // Document1 == "" and is kept.
                        case '\r':
                        case '\n':
                            //only if there's content or if the last separator is just before the newline
                            //otherwise we'll get empty fields
                            if (i > prevSep || (i > 0 && contents[i - 1] == Defs.CSV_FIELD_SEPARATOR))
                                current.Add(contents.Substring(prevSep, i - prevSep));
                            //if it's a data line, process it
                            if (current.Document1 != null)
                            {
                                // for now just add it and do the processing later (otherwise we need to think about (pre)validation)
                                list.Add(current);
                                //start a new record
                                current = new FileEntry();
                            }
                            else
                            {
                                //ignore this line:
                                //might be header or might be empty
                            }
                            //next field after newline
                            prevSep = i + 1;
                            break;
                    }
                }
                else
                {
                    //only the quote matters here, everything else is ignored

                    //if we find a quote
                    if (c == Defs.CSV_FIELD_CONTAINER)
                    {
                        // and the next character exists and is also a quote
                        if (i + 1 < contents.Length && contents[i + 1] == Defs.CSV_FIELD_CONTAINER)
                        {
                            //don't clear state: it's an escaped quote
                            //skip to the next char
                            i++;
                        }
                        else
                        {
                            //clear state: we're no longer inside the container
                            prev = '\0';
                        }
                    }
                }
            }

            // A last line with no trailing newline is flushed here, with an empty last field too.
            if (i > prevSep || (i > 0 && contents[i - 1] == Defs.CSV_FIELD_SEPARATOR))
            {
                current.Add(contents.Substring(prevSep, i - prevSep));
            }
            if (current.Document1 != null)
            {
                list.Add(current);
            }

            TordeniaIncomingPaymentProvider prov = new TordeniaIncomingPaymentProvider(conn);

            TordeniaDictionary<string, TordeniaIncomingPayment> payments = new TordeniaDictionary<string, TordeniaIncomingPayment>();

            try
            {
                for (int j = 0; j < list.Count; ++j)
                {
                    FileEntry entry = list[j];
                    // Lines with any other column count abort the whole import, unless they are
                    // empty. This happens before any payment is added to the database.
                    if (entry.Count == FileEntry.NrOfFields)
                    {
                        // The key is the row index, so lookups never hit and no two lines are
                        // merged into one payment.
                        string key = j.ToString(); //each line is an independant payment, no need to combine them!

                        //exclude the hardcoded header line
                        //and the text/value closing lines without client/account details
                        if (string.Compare(entry.Document1, "Document1") != 0
                            && (!string.IsNullOrEmpty(entry.Account) || !string.IsNullOrEmpty(entry.KlantNr)))
                        {
                            // Passing null as the provider uses the current culture. A malformed date
                            // throws and aborts the import.
                            DateTime entryDate = DateTime.ParseExact(entry.EntryDate, Defs.DATE_FORMAT, null);
                            TordeniaIncomingPayment ip;
                            //only if it wasn't cached before, create a new record
                            if (!payments.TryGetValue(key, out ip))
                            {
                                ip = prov.GetNewBO();
                                payments.Add(key, ip);

                                //payment header <- entry
                                ip.DocType = SboPaymentDocType.Customer;
                                ip.CardCode = entry.KlantNr;
                                ip.CardName = entry.KlantNaam;
                                ip.DocDate = entryDate;
                                ip.DocCurrency = entry.TransactionCurrency;

                                ip.TransferDate = entryDate;
                                // The amount is parsed with the invariant culture, so the decimal
                                // separator must be '.'. For example, "1234.50" gives 1234.5.
                                ip.TransferSum = Convert.ToDouble(entry.TransactionAmount, CultureInfo.InvariantCulture);
                                ip.TransferReference = entry.TransactionMessage;
                            }

                            //insert a completely new line into the provider
                            prov.GetNewAddedInvoiceLine(ip);
                        }
                    }
                    else
                    {
                        //this is not a valid line and we're not dealing with some of the side issues
                        //such as quoted fields with separator or newline inside and no header at the top
                        //unescaped quotes wreaking havoc...
                        if (entry.Count != 0)
                            throw new InvalidDataException(
                                string.Format("Data line {0} has {1} columns while {2} expected", j + 1, entry.Count, FileEntry.NrOfFields)
                                );
                    }
                }

                //no batch supported
                foreach (var kvp in payments)
                {
                    // Payments are added one by one. If one fails, those added earlier stay
                    // booked.
                    prov.AddBO(kvp.Value);
                }

                // Always returns 0 on success. Failures surface as exceptions.
                return 0;
            }
            finally
            {
                // Business objects are disposed on every path, including when parsing or adding
                // throws.
                foreach (var p in payments)
                {
                    p.Value.Dispose();
                }
            }
        }
        #endregion
   }
}
