/*
 * Builds customer master-data XML in memory from Business One recordsets and hands the results to
 * a caller-supplied delegate as a map of filename to UTF-8 bytes. Export first fills in a missing
 * card type and stops for anything that is not a customer. It then loads every address into two
 * lookups keyed by CardCode, one for ship-to and one for bill-to, so that each customer line gets
 * its addresses without further queries. Partner rows are split into a new document whenever
 * U_TORDENIA_DR_LISC changes between consecutive rows, and each finished document is serialized
 * into one shared dictionary. The private helper maps a delivery line to the order line it is
 * based on.
 */
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Foundation.Utilities;
using Fensanix.Sbo.Logex.Data.DataObjects.Interfacing;
using Fensanix.Sbo.Logex.Data.Extensions.Interfacing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Fensanix.Sbo.Logex.QualeVik.Extensions.Interfacing
{
    /// <summary>
    /// Exports customer master data as XML, one document per value of U_TORDENIA_DR_LISC, and hands
    /// all documents to the callback in a single call.
    /// </summary>
    public class SboBusinessPartnerInterface : ISboBusinessPartnerInterface
    {
        #region Member Fields

        /// <summary>
        /// One logger for the whole class, passed into every RunQuery call so that query problems
        /// are logged against this type.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region Public Methods

        /// <summary>
        /// does not use filePath because the overall process :
        /// 1. reads all Business partners data in memory
        /// 2. exports that Business Partner data to a memory string stream
        /// 3. calls the callback, with the dictionary filled with (filename,data)
        /// 
        /// an alternative would be to export the flat files to a temp folder, then compress these flat files
        /// but this was estimated to have a lower performance, because of the additional IO operations 
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="multipleFileCompleteDelegate"></param>
        /// <returns></returns>
        public bool Export(string cardCode, string cardType, TordeniaDbConnection conn, MultipleFileCompleteDelegate multipleFileCompleteDelegate)
        {
            // The card type is looked up only when a code is given without a type. With both code
            // and type empty, nothing is queried and the customer check below returns false.
            if (string.IsNullOrEmpty(cardType) && !string.IsNullOrEmpty(cardCode))
            {
                // This lookup passes null as the list argument, while the later address and
                // partner queries both receive dummyList.
                var hq = SboCommands.GetBusinessPartnerData(cardCode, cardType, null, conn.DbCultureInfo);
                using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, hq, conn))
                {
                    // When no row matches, cardType stays empty, so the export stops at the
                    // customer check.
                    if (!rs.EoF)
                    {
                        cardType = rs.GetTypedValue<string>("CardType");
                    }
                }
            }
            // Any type other than "C", including one that could not be resolved, returns false
            // before any query for addresses and without calling the delegate.
            if (cardType != "C")
            {
                //ONLY CUSTOMERS!!!!
                return false;
            }

            // Maps filename to serialized document bytes; this dictionary is the only thing passed
            // to the delegate.
            TordeniaDictionary<string, byte[]> l_Files = new TordeniaDictionary<string, byte[]>();
            #region create list of shipto and billto addresses, mapped from SAP CardCode -> Fensanix Address
            // Keyed by CardCode, with each list kept in recordset order; that order becomes the
            // order of ShipTo elements, and the bill-to lookup below works the same way for
            // BillTo.
            TordeniaDictionary<string, Collection<SboBusinessPartnerAddressData>> l_BusinessPartnerShipToAddressData = new TordeniaDictionary<string, Collection<SboBusinessPartnerAddressData>>();
            TordeniaDictionary<string, Collection<SboBusinessPartnerAddressData>> l_BusinessPartnerBillToAddressData = new TordeniaDictionary<string, Collection<SboBusinessPartnerAddressData>>();
            //now all addresses...
            List<string> dummyList = new List<string>();
            // The same list goes to both the address query and the partner query, so both queries
            // get identical list arguments.
            dummyList.Add("DUMMY8844");
            dummyList.Add("DUMMY8845");
            dummyList.Add("101006");
            string l_AddressQuery = SboCommands.GetAddress(cardCode, cardType, dummyList, conn.DbCultureInfo);
            using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, l_AddressQuery, conn))
            {
                while (!rs.EoF)
                {
                    SboBusinessPartnerAddressData addressData = new SboBusinessPartnerAddressData();
                    addressData.City = rs.GetTypedValue<string>("City");
                    addressData.CountryCode = rs.GetTypedValue<string>("Country");
                    addressData.PostalCode = rs.GetTypedValue<string>("ZipCode");
                    // Joins street and number with one space, so "Main" and "12" give "Main 12".
                    // An empty number leaves a trailing space.
                    addressData.Street = string.Format("{0} {1}", rs.GetTypedValue<string>("Street"), rs.GetTypedValue<string>("StreetNo"));
                    string l_BP = rs.GetTypedValue<string>("CardCode");
                    // Only "S" counts as ship-to; every other AdresType value, null included, is
                    // filed as bill-to.
                    if (rs.GetTypedValue<string>("AdresType") == "S")
                    {
                        // Creates the list the first time a CardCode appears, so the Add on the
                        // next line always finds the key.
                        if (!l_BusinessPartnerShipToAddressData.ContainsKey(l_BP)) { l_BusinessPartnerShipToAddressData.Add(l_BP, new Collection<SboBusinessPartnerAddressData>()); }
                        l_BusinessPartnerShipToAddressData[l_BP].Add(addressData);
                    }
                    else
                    {
                        if (!l_BusinessPartnerBillToAddressData.ContainsKey(l_BP)) { l_BusinessPartnerBillToAddressData.Add(l_BP, new Collection<SboBusinessPartnerAddressData>()); }
                        l_BusinessPartnerBillToAddressData[l_BP].Add(addressData);
                    }
                    // MoveNext must run on every pass, or EoF never turns true and the loop does
                    // not end.
                    rs.MoveNext();
                }
            }
            #endregion


            //now the BP data itself
            string l_Query = SboCommands.GetBusinessPartnerData(cardCode, cardType, dummyList, conn.DbCultureInfo);
            using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, l_Query, conn))
            {
                // Sentinel meaning no document is open yet. The first row differs from it and
                // opens one, and both save steps skip while it is still in place.
                string l_CurrentLisc = "<dummy>";
                string l_filename = null;
                XmlDocument l_XDoc = null;
                XmlElement l_CustomerLineListXmlElement = null;
                // Numbers the documents 1, 2, 3 in creation order and supplies the last part of
                // the filename. This keeps names distinct when the code and the timestamp repeat.
                int l_XmlDocCounter = 0;

                while (!rs.EoF)
                {
                    string l_Lisc = rs.GetTypedValue<string>("U_TORDENIA_DR_LISC");
                    // A new document starts at every change between consecutive rows, so rows must
                    // arrive grouped by lisc. For example, the values A, A, B, A produce three
                    // documents, not two.
                    if (l_CurrentLisc != l_Lisc)
                    {
                        //this is a new lisc number
                        if (l_CurrentLisc != "<dummy>")
                        {
                            //save the current lisc number to disk as a separate flat file, this is not the first time we come into this point
                            MemoryStream strm = new MemoryStream(1024 * 16);
                            // Writes the open document as UTF-8 into the memory stream. Flush must
                            // run before ToArray, or output still buffered in the writer would be
                            // missing from the bytes.
                            XmlTextWriter wrt = new XmlTextWriter(strm, System.Text.Encoding.UTF8);
                            l_XDoc.Save(wrt);
                            wrt.Flush();
                            // Stored under the filename computed when that earlier document was
                            // opened, before l_filename is overwritten for the new one.
                            l_Files.Add(l_filename, strm.ToArray());
                        }
                        l_XmlDocCounter++;
                        // The name uses cardCode when given, else the lisc, else "NULL", made
                        // filename-safe, then a 16-digit timestamp and the counter. With an empty
                        // cardCode and lisc "L7" on the second document, this gives
                        // CMD_PID_L7_<yyyyMMddHHmmssff>_2.XML.
                        l_filename = string.Format("CMD_PID_{1}_{0:yyyyMMddHHmmssff}_{2}.XML", DateTime.Now, StringHelper.MakeValidFileName(string.IsNullOrEmpty(cardCode) ? (string.IsNullOrEmpty(l_Lisc) ? "NULL" : l_Lisc) : cardCode), l_XmlDocCounter);
                        l_XDoc = new XmlDocument();
                        XmlElement l_customerDocumentXMLElement = l_XDoc.CreateElement("CustomerDocument");
                        l_XDoc.AppendChild(l_customerDocumentXMLElement);
                        XmlElement l_customerHeaderXmlElement = l_XDoc.CreateElement("CustomerHeader");
                        l_customerDocumentXMLElement.AppendChild(l_customerHeaderXmlElement);
                        XmlElement l_xmlelem = l_XDoc.CreateElement("ClientCode");
                        l_customerHeaderXmlElement.AppendChild(l_xmlelem);
                        l_xmlelem.AppendChild(l_XDoc.CreateTextNode(l_Lisc));
                        // receivedDate gets no text node, so it is serialized as an empty element.
                        l_xmlelem = l_XDoc.CreateElement("receivedDate");
                        l_customerHeaderXmlElement.AppendChild(l_xmlelem);
                        l_CurrentLisc = l_Lisc;

                        // Held in l_CustomerLineListXmlElement so that each later row with the
                        // same lisc appends its CustomerLine here.
                        l_CustomerLineListXmlElement = l_XDoc.CreateElement("CustomerLineList");
                        l_customerDocumentXMLElement.AppendChild(l_CustomerLineListXmlElement);

                    }

                    // Every row, including the one that opened the document, adds exactly one
                    // CustomerLine.
                    XmlElement l_CustomerLineXmlElement = l_XDoc.CreateElement("CustomerLine");
                    l_CustomerLineListXmlElement.AppendChild(l_CustomerLineXmlElement);


                    // CardCode is also the key into both address lookups built above.
                    string l_CardCode = rs.GetTypedValue<string>("CardCode");
                    XmlElement l_XmlElement = l_XDoc.CreateElement("CustomerCode");
                    l_CustomerLineXmlElement.AppendChild(l_XmlElement);
                    l_XmlElement.AppendChild(l_XDoc.CreateTextNode(l_CardCode));
                    l_XmlElement = l_XDoc.CreateElement("CustomerName");
                    l_CustomerLineXmlElement.AppendChild(l_XmlElement);
                    l_XmlElement.AppendChild(l_XDoc.CreateTextNode(rs.GetTypedValue<string>("CardName")));
                    l_XmlElement = l_XDoc.CreateElement("ContactName");
                    l_CustomerLineXmlElement.AppendChild(l_XmlElement);
                    l_XmlElement.AppendChild(l_XDoc.CreateTextNode(rs.GetTypedValue<string>("CntctPrsn")));
                    l_XmlElement = l_XDoc.CreateElement("CustomerType");
                    l_CustomerLineXmlElement.AppendChild(l_XmlElement);
                    l_XmlElement.AppendChild(l_XDoc.CreateTextNode(rs.GetTypedValue<string>("CardType")));
                    // The value is inverted: frozenFor "Y" writes "N", and any other value, null
                    // included, writes "Y".
                    l_XmlElement = l_XDoc.CreateElement("CustomerActive");
                    l_CustomerLineXmlElement.AppendChild(l_XmlElement);
                    //field is true whenever active... see http://help.sap.com/saphelp_sbo/sbo_2005b_en/60853b789db56de10000000a155106/content.htm?no_cache=true

                    l_XmlElement.AppendChild(l_XDoc.CreateTextNode(rs.GetTypedValue<string>("frozenFor") == ("Y") ? "N" : "Y"));
                    // BillToList is always written and stays empty when the customer has no
                    // bill-to address; ShipToList below follows the same rule.
                    XmlElement l_BillToListXmlElement = l_XDoc.CreateElement("BillToList");
                    l_CustomerLineXmlElement.AppendChild(l_BillToListXmlElement);
                    if (l_BusinessPartnerBillToAddressData.ContainsKey(l_CardCode))
                    {
                        foreach (SboBusinessPartnerAddressData addressData in l_BusinessPartnerBillToAddressData[l_CardCode])
                        {
                            XmlElement l_XmlElementParent = l_XDoc.CreateElement("BillTo");
                            l_BillToListXmlElement.AppendChild(l_XmlElementParent);
                            l_XmlElement = l_XDoc.CreateElement("street");
                            l_XmlElementParent.AppendChild(l_XmlElement);
                            l_XmlElement.AppendChild(l_XDoc.CreateTextNode(addressData.Street));
                            l_XmlElement = l_XDoc.CreateElement("city");
                            l_XmlElementParent.AppendChild(l_XmlElement);
                            l_XmlElement.AppendChild(l_XDoc.CreateTextNode(addressData.City));
                            l_XmlElement = l_XDoc.CreateElement("postcode");
                            l_XmlElementParent.AppendChild(l_XmlElement);
                            l_XmlElement.AppendChild(l_XDoc.CreateTextNode(addressData.PostalCode));
                            l_XmlElement = l_XDoc.CreateElement("countryCode");
                            l_XmlElementParent.AppendChild(l_XmlElement);
                            l_XmlElement.AppendChild(l_XDoc.CreateTextNode(addressData.CountryCode));
                        }
                    }
                    XmlElement l_ShipToListXmlElement = l_XDoc.CreateElement("ShipToList");
                    l_CustomerLineXmlElement.AppendChild(l_ShipToListXmlElement);
                    if (l_BusinessPartnerShipToAddressData.ContainsKey(l_CardCode))
                    {
                        foreach (SboBusinessPartnerAddressData addressData in l_BusinessPartnerShipToAddressData[l_CardCode])
                        {
                            XmlElement l_XmlElementParent = l_XDoc.CreateElement("ShipTo");
                            l_ShipToListXmlElement.AppendChild(l_XmlElementParent);
                            l_XmlElement = l_XDoc.CreateElement("street");
                            l_XmlElementParent.AppendChild(l_XmlElement);
                            l_XmlElement.AppendChild(l_XDoc.CreateTextNode(addressData.Street));
                            l_XmlElement = l_XDoc.CreateElement("city");
                            l_XmlElementParent.AppendChild(l_XmlElement);
                            l_XmlElement.AppendChild(l_XDoc.CreateTextNode(addressData.City));
                            l_XmlElement = l_XDoc.CreateElement("postcode");
                            l_XmlElementParent.AppendChild(l_XmlElement);
                            l_XmlElement.AppendChild(l_XDoc.CreateTextNode(addressData.PostalCode));
                            l_XmlElement = l_XDoc.CreateElement("countryCode");
                            l_XmlElementParent.AppendChild(l_XmlElement);
                            l_XmlElement.AppendChild(l_XDoc.CreateTextNode(addressData.CountryCode));
                        }
                    }

                    l_XmlElement = l_XDoc.CreateElement("PriceList");
                    l_CustomerLineXmlElement.AppendChild(l_XmlElement);
                    l_XmlElement.AppendChild(l_XDoc.CreateTextNode(rs.GetTypedValue<string>("ListName")));
                    l_XmlElement = l_XDoc.CreateElement("VATNumber");
                    l_CustomerLineXmlElement.AppendChild(l_XmlElement);
                    l_XmlElement.AppendChild(l_XDoc.CreateTextNode(rs.GetTypedValue<string>("LicTradNum")));
                    l_XmlElement = l_XDoc.CreateElement("LinkedClientCode");
                    l_CustomerLineXmlElement.AppendChild(l_XmlElement);
                    // Repeats the lisc of the enclosing document, which equals this row's value
                    // because l_CurrentLisc was brought in line with it when the document was
                    // opened.
                    l_XmlElement.AppendChild(l_XDoc.CreateTextNode(l_CurrentLisc));
                    rs.MoveNext();
                }
                // Inside the loop a document is saved only when the next lisc appears, so the last
                // one is saved here. With no partner rows the sentinel remains and nothing is
                // added.
                if (l_CurrentLisc != "<dummy>")//note these lines are the same as above, but because its in the loop, there is no easy way to solve this, except add the total count of xmldocs then decrement ot expose the last
                {
                    //save the current lisc number to disk as a separate flat file, this is not the first time we come into this point
                    MemoryStream strm = new MemoryStream(1024 * 16);
                    XmlTextWriter wrt = new XmlTextWriter(strm, System.Text.Encoding.UTF8);
                    l_XDoc.Save(wrt);
                    wrt.Flush();
                    l_Files.Add(l_filename, strm.ToArray());
                }

            }
            // Called exactly once with all files, even with an empty dictionary when no partner
            // rows came back, and true follows.
            multipleFileCompleteDelegate(l_Files);
            return true;
        }

        /// <summary>
        /// not implemented on purpose
        /// </summary>
        /// <param name="inputPath"></param>
        /// <returns></returns>
        public string[] GetFiles(string inputPath)
        {
            throw new NotImplementedException();
        }

        public void ImportBusinessPartner(string filePath, SboConnection conn)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reads BaseEntry and BaseLine for the given delivery line. With no row the default pair
        /// (0, 0) is returned, so a missing row looks the same as zero values.
        /// </summary>
        private KeyValuePair<int, int> GetSalesOrderFromDelivery(int docEntry, int lineNum, TordeniaDbConnection conn)
        {
            KeyValuePair<int, int> ret = new KeyValuePair<int, int>();
            string query = SboCommands.GetQueryGetSalesOrderLineData(docEntry, lineNum, conn.DbCultureInfo);
            using (ISboRecordset salesOrderDataRecordset = SboRecordsetHelper.RunQuery(s_log, query, conn))
            {
                if (!salesOrderDataRecordset.EoF)
                {
                    ret = new KeyValuePair<int, int>(salesOrderDataRecordset.GetTypedValue<int>("BaseEntry"), salesOrderDataRecordset.GetTypedValue<int>("BaseLine"));
                }
            }
            return ret;
        }
        #endregion
        private static class Definitions
        {
            public const string DATE_FORMAT = "yyyyMMdd";
        }
    }
}
