/*
 * Imports serial numbers for one line of a purchase delivery (object type "20") from a delimited
 * text file, all inside one transaction. ImportSerialNumbers checks that the file exists and hands
 * type "20" to ImportForPurchaseDelivery. That method reads the delivery line's batch, quantity,
 * transactional key, logistic unit and locations from a query. It checks the file's non-blank line
 * count against that quantity, and against the logistic unit's stock when serial locations are
 * tracked. It then parses each line, creates the serial number records, links each one to the
 * document line and reports them as added; any failure throws before the scope completes.
 */
using Fensanix.Foundation;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Convertors;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.DataObjects;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Sbo.Logex.Data;
using Fensanix.Sbo.Logex.Data.BusinessObjects;
using Fensanix.Sbo.Logex.Data.DataObjects;
using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;
using Fensanix.Sbo.Logex.Data.Providers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.IO;
using System.Transactions;

using SboCommands = Fensanix.Sbo.Logex.QualeVik.SboCommands;

namespace Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing
{
    public class TordeniaSerialNumberInterface : ITordeniaSerialNumberInterface
    {
        /// <summary>
        /// Zero-based column positions in a split file line: serial number, batch number, then two
        /// free information fields.
        /// </summary>
        private static class Definitions
        {
            public const string DATE_FORMAT = "yyyyMMdd";
            public const int SERIAL_NUMBER_INDEX = 0;
            public const int BATCH_NUMBER_INDEX = 1;
            public const int SERIAL_INFO1_NUMBER_INDEX = 2;
            public const int SERIAL_INFO2_NUMBER_INDEX = 3;
        }

        private static readonly ILog s_log = LogProvider.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Only object type "20" is accepted; parameters and connection play no part in the answer.
        /// </summary>
        public bool CanImportSerialNumbers(IDictionary<string, TordeniaParameterValue> parameters, string objType, TordeniaDbConnection conn)
        {
            if (objType == "20")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The file's existence is checked before the object type, so a missing file throws even
        /// for types that would otherwise just return false.
        /// </summary>
        public bool ImportSerialNumbers(IDictionary<string, TordeniaParameterValue> parameters, string filePath, string objType, int docEntry, int? lineNum, TordeniaDbConnection conn)
        {
            if (!new FileInfo(filePath).Exists)
            {
                throw new FensanixException(FensanixErrors.FileNotFound(s_log, filePath));
            }

            return (objType == "20") ? ImportForPurchaseDelivery(filePath, objType, docEntry, lineNum, conn) : false;
        }

        /// <summary>
        /// The line number is required; the method either returns true after committing or throws,
        /// because every rejected case is an exception.
        /// </summary>
        public bool ImportForPurchaseDelivery(string filePath, string objType, int docEntry, int? lineNum, TordeniaDbConnection conn)
        {
            bool returnValue = false;
            Validate.IsNotNull(lineNum, "LineNum");

            var serialNumbers = new TordeniaDictionary<string, int>();
            string[] fileLines = File.ReadAllLines(filePath);
            int fileLineIndex = -1;

            using (TransactionScope scope = TordeniaDbConnection.GetNewTransactionScope())
            {
                // The connection joins the ambient transaction so every provider write below
                // belongs to the scope; leaving the using block without Complete rolls all of it
                // back.
                conn.EnlistTransaction(Transaction.Current);
                TordeniaItemAllConnectionsProvider itemProvider = new TordeniaItemAllConnectionsProvider(conn);
                TordeniaSerialNumberProvider serialNumberProvider = new TordeniaSerialNumberProvider(conn);
                TordeniaSerialNumberLinkToDocumentProvider snLinkProvider = new TordeniaSerialNumberLinkToDocumentProvider(conn);
                TordeniaItemTransactionalInfoProvider pitiProvider = new TordeniaItemTransactionalInfoProvider(conn);

                //Check if caps all the serialnbr in file.
                bool alwaysUppercase = serialNumberProvider.AllwaysEnterInUppercase();

                string sql = SboCommands.GetQueryGetPurchaseDeliveryDataFromINVD(docEntry, lineNum.Value, conn.DbCultureInfo);

                string batchNr = null;
                int? itriKey = null;
                int? luid = null;
                string itemCode = null;
                double qty = 0;
                string storLoc = null;
                string whsCode = null;

                // The query must yield exactly one row: none means the line was not found, and
                // more than one means the line was not received on a single monolot pallet.
                using (var rs = SboRecordsetHelper.RunQuery(s_log, sql, conn))
                {
                    if (rs.EoF)
                    {
                        throw new InvalidDataException(string.Format("No purchase delivery found for docentry {0}, line {1}", docEntry, lineNum));
                    }

                    if (rs.RecordCount > 1)
                    {
                        throw new InvalidDataException(string.Format("Import serial numbers failed: The purchase delivery for docentry {0}, line {1} was not received on 1 monolot pallet.", docEntry, lineNum));
                    }

                    batchNr = rs.GetTypedValue<string>("BatchNumber");
                    itriKey = rs.GetTypedValue<int?>("ItemTransactionalInfoKey");
                    luid = rs.GetTypedValue<int?>("LogUnitIdentKey");
                    itemCode = rs.GetTypedValue<string>("ItemCode");
                    // The quantity is converted to base units, e.g. Quantity 2 with QuantityPerUom
                    // 12 gives 24, so the file must then hold 24 non-blank lines.
                    qty = rs.GetTypedValue<double>("Quantity") * rs.GetTypedValue<double>("QuantityPerUom");
                    storLoc = rs.GetTypedValue<string>("StorLocCode");
                    whsCode = rs.GetTypedValue<string>("TordeniaWhsCode");
                }

                // Only lines that are non-blank after trimming are counted, and the parsing loop
                // skips the same lines, so the count matches the serials parsed.
                int lineLength = 0;
                while ((fileLineIndex = fileLineIndex + 1) < fileLines.Length)
                {
                    if (!string.IsNullOrEmpty(fileLines[fileLineIndex].Trim()))
                    {
                        lineLength++;
                    }
                }

                // The doubles are compared exactly, so a fractional quantity can never match a
                // line count.
                if (qty != Convert.ToDouble(lineLength))
                {
                    throw new InvalidDataException(string.Format("Import serial numbers failed: The quantity  '{2}' on purchase delivery for docentry {0}, line {1} does not match the number of serial numbers '{3}' in the file.", docEntry, lineNum, qty, lineLength));
                }

                // The index is reset so the parsing loop rereads the file from its first line.
                fileLineIndex = -1;

                TordeniaItemInfo itemInfo = itemProvider.GetCachedItemInfo(itemCode);
                if (itemInfo == null)
                {
                    throw new FensanixException(FensanixErrors.ItemNotFoundWithCode(s_log, itemCode));
                }

                // The item must carry at least one of the two serial number flags.
                if (!itemInfo.HasSAPSerialNumber && !itemInfo.HasSerialNumber)
                {
                    throw new FensanixException(FensanixErrors.ItemDoesNotSupportSerialNumbers(s_log, itemCode));
                }

                // With serial locations tracked, the stock must sit on a logistic unit, and only
                // that unit's rows for this item are summed, e.g. 24 of this item plus 5 of
                // another gives 24, which must equal the line count.
                if (itemInfo.TrackLocationSerialNumber)
                {
                    //Check if whole luid should be received for serialnumber
                    if (!luid.HasValue)
                    {
                        throw new InvalidDataException(string.Format("Import serial numbers failed: The stock should be on an luid when location is tracked."));
                    }

                    sql = Fensanix.Sbo.Logex.Data.SboCommands.GetProductOnSSCC(null, null, luid, conn.DbTool);
                    using (var rs = SboRecordsetHelper.RunQuery(s_log, sql, conn))
                    {
                        if (rs.EoF)
                        {
                            throw new InvalidDataException(string.Format("Import serial numbers failed: The luid '{0}' does not exist anymore.", luid));
                        }

                        double luidQty = 0;
                        while (!rs.EoF)
                        {
                            if (rs.GetTypedValue<string>("ItemCode") == itemCode)
                            {
                                luidQty += rs.GetTypedValue<double>("Quantity");
                            }
                            rs.MoveNext();
                        }

                        if (luidQty != Convert.ToDouble(lineLength))
                        {
                            throw new InvalidDataException(string.Format("Import serial numbers failed: The quantity '{2}' on LUID for purchase delivery for docentry {0}, line {1} does not match the number of serial numbers '{3}'.", docEntry, lineNum, luidQty, lineLength));
                        }
                    }
                }

                Collection<SerialNumberInfo> serialNumberInfoList = new Collection<SerialNumberInfo>();
                Collection<string> existingSerialNumbers = new Collection<string>();

                while ((fileLineIndex = fileLineIndex + 1) < fileLines.Length)
                {
                    if (!string.IsNullOrEmpty(fileLines[fileLineIndex].Trim()))
                    {
                        // Quoted separators are tried first so commas inside quoted fields
                        // survive, e.g. "A1","B7","x,y","z" splits into four fields; a single
                        // piece means no quoted separator was present, so the line is split on
                        // plain comma or semicolon instead.
                        string[] values = fileLines[fileLineIndex].Split(new[] { "\",\"", "','", "\";\"", "';'" }, StringSplitOptions.None);

                        if (values.Length == 1)
                        {
                            values = fileLines[fileLineIndex].Split(new char[] { ',', ';' });
                        }

                        for (int i = 0; i < values.Length; ++i)
                        {
                            // Spaces, tabs and both kinds of quote are stripped from the ends of
                            // every field.
                            values[i] = values[i].Trim(new char[] { ' ', '\t', '"', '\'' });
                        }

                        // Each line needs at least four fields; a shorter line raises an index
                        // exception, which abandons the transaction.
                        string serial = values[Definitions.SERIAL_NUMBER_INDEX];
                        string batchNum = values[Definitions.BATCH_NUMBER_INDEX];
                        string serialInfo2 = values[Definitions.SERIAL_INFO1_NUMBER_INDEX];
                        string serialInfo3 = values[Definitions.SERIAL_INFO2_NUMBER_INDEX];

                        // Uppercasing happens before the duplicate check, so with the setting on,
                        // "ab1" and "AB1" count as the same serial.
                        if (alwaysUppercase)
                        {
                            serial = serial.ToUpper();
                        }

                        // The comparison is ordinal and case-sensitive; split fields are never
                        // null, so a delivery line without a batch fails on the first line.
                        if (batchNum != batchNr)
                        {
                            throw new InvalidDataException(string.Format("Import failed: The batch '{2}' on purchase delivery for docentry {0}, line {1} does not match the batch number '{3}' in the file.", docEntry, lineNum, batchNr, batchNum));
                        }

                        // Duplicates are found by a linear search over the serials seen so far in
                        // this file.
                        if (existingSerialNumbers.Contains(serial))
                        {
                            throw new InvalidDataException(string.Format("Import failed: The serial number '{0}' more than once in the file.", serial));
                        }
                        existingSerialNumbers.Add(serial);

                        SerialNumberInfo snInfo = new SerialNumberInfo();
                        snInfo.SerialNumber = serial;
                        snInfo.Information1 = serialInfo2;
                        snInfo.Information2 = serialInfo3;
                        snInfo.ItriKey = itriKey;
                        snInfo.LUID = luid;
                        snInfo.BaseEntry = docEntry;
                        snInfo.BaseLine = lineNum;
                        snInfo.BaseType = objType;
                        snInfo.ItemCode = itemCode;

                        serialNumberInfoList.Add(snInfo);
                    }
                }

                // All serials from the file are checked at once against stock for this item,
                // warehouse, location and unit; a non-null result lists the ones already present
                // and aborts the import.
                var existingSnColl = serialNumberProvider.IsSerialNumberAllowed("20", null, null, existingSerialNumbers, itriKey, true, whsCode, null, storLoc, null, null, null, itemCode, luid, null, null);
                if (existingSnColl != null)
                {
                    throw new FensanixException(FensanixErrors.SerialNumberAlreadyInStock(s_log, null, existingSnColl));
                }

                //Get the serial numbers initialized
                TordeniaDictionary<string, SerialNumberDetails> serialNumbers2 =
                serialNumberProvider.GetCreateSerialNumberKeyList(itemCode, serialNumberInfoList, itriKey, true, true, itemInfo.TrackLocationSerialNumber ? luid : null, whsCode, null);

                Collection<string> processedSerialNumbers = new Collection<string>();

                foreach (string serialNr in serialNumbers2.Keys)
                {
                    // One link record per serial ties its internal key to the delivery's entry,
                    // line and type.
                    using (TordeniaSerialNumberLinkToDocument snLink = snLinkProvider.GetNewBO())
                    {
                        snLink.BaseEntry = docEntry;
                        snLink.BaseLine = lineNum;
                        snLink.BaseType = objType;
                        snLink.SerialKey = serialNumbers2[serialNr].TordeniaInternalKey;
                        snLinkProvider.AddBO(snLink);

                        // The guard keeps each serial only once in the list passed to
                        // SerialNumbersAdded.
                        if (!processedSerialNumbers.Contains(serialNr))
                        {
                            processedSerialNumbers.Add(serialNr);
                        }
                    }
                }

                DocumentRef logisticDocRef = new DocumentRef("20", docEntry);
                // Notification runs only after every link has been added, still inside the
                // transaction.
                serialNumberProvider.SerialNumbersAdded(processedSerialNumbers, logisticDocRef);

                returnValue = true;
                scope.Complete();
            }

            return returnValue;
        }

        /// <summary>
        /// Returns a file dialog filter limiting the choice to CSV files for type "20", and null
        /// for any other type.
        /// </summary>
        public string GetImportFileExtension(IDictionary<string, TordeniaParameterValue> parameters, string objType, TordeniaDbConnection conn)
        {
            return (objType != "20") ? null : "CSV|*.csv";
        }
    }
}
