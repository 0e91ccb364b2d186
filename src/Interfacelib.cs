/*
 * Looks up and updates production records in an Oracle schema, one unit at a time. Test stations
 * call it with a serial number, which may be the unit serial, a customer serial or a key-part
 * serial. Every public method first maps that input to a unit serial through GetSNorKeypartsSN,
 * using one shared OracleHelper. It then runs a query, a stored procedure or an update. Read
 * methods return their data through out strings, mostly as JSON arrays of Item/Value rows. Write
 * methods take one JSON object, optionally wrapped in square brackets, and read named properties
 * from it. All public methods return 1 or 2 and put a status or error text in msg.
 */
using Newtonsoft.Json;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;

namespace MesInterfacelib
{
    /// <summary>
    /// Public methods follow one contract: they return 1 when the lookup or write goes through and
    /// 2 on an exception or when a query finds no row. On an exception, msg carries the exception
    /// text and any JSON output is set to an empty string. No exception escapes the public methods,
    /// so callers must check the return code and msg. Instances carry per-object state in
    /// FailMessage, so sharing one instance across units affects what SaveResult_Json sends.
    /// </summary>
    public class Interfacelib
    {
        /// <summary>
        /// The machine host name is read once when the object is built. It is sent as the terminal
        /// value to the routing check and the result-recording procedures, so the database sees
        /// each station under its host name.
        /// </summary>
        private string StationID = Dns.GetHostName();
        /// <summary>
        /// One helper instance serves every query, procedure call and update in this class,
        /// including the serial resolution that runs at the start of each public method.
        /// </summary>
        private OracleHelper oracleHelper = new OracleHelper();
        /// <summary>
        /// This keeps its value between calls. SaveResult_Json overwrites it only when a result is
        /// FAIL, and otherwise sends whatever value it still holds.
        /// </summary>
        private string FailMessage = string.Empty;
        public Interfacelib()
        {

        }
        /// <summary>
        /// Calls the SJ_GETSN_INFO_NA procedure with the resolved serial and a command string. It
        /// copies the procedure's O_JSON value into boards_Json and its O_MSG value into msg. The
        /// JSON shape comes from the procedure, not from this class.
        /// </summary>
        public int GetInfoByName(string sn, string cmd, out string boards_Json, out string msg)
        {
            try
            {
                // Normalises the input to a unit serial. A key-part serial becomes the serial of
                // the unit it is fitted to, and a customer serial becomes the unit serial. An
                // unknown value passes through unchanged, so the call goes on and simply finds
                // nothing.
                string SN = GetSNorKeypartsSN(sn);
                OracleParameter[] oParams = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("TSN", SN, OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("TCMD", cmd, OracleDbType.NVarchar2),
                    oracleHelper.CreateOutputParameter("O_JSON", OracleDbType.NVarchar2,4000),
                    oracleHelper.CreateOutputParameter("O_MSG", OracleDbType.NVarchar2,4000)
                };
                // The values are read from the dictionary the helper returns, keyed by parameter
                // name.
                Dictionary<string, object> result = oracleHelper.ExecuteStoredProcedure("SAJET.SJ_GETSN_INFO_NA", oParams);
                boards_Json = result["O_JSON"].ToString();
                msg = result["O_MSG"].ToString();
                // This path returns 1 whenever the procedure call and the dictionary reads
                // succeed, so a business failure reported by the procedure shows up only in msg.
                return 1;
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }
        }
        /// <summary>
        /// Asks the SJ_CKRT_ROUTE_NA procedure whether the unit may be tested at this station. The
        /// station is identified by its host name. The user, work order, carton, pallet, key part
        /// and lot inputs are all sent empty.
        /// </summary>
        public int CheckSnRoute(string sn, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                // TRES is the single output parameter, sized at 4000 characters. The procedure
                // writes its verdict or its error text there.
                OracleParameter[] oParams = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("TSN", SN, OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("TTERMINAL", StationID, OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("TUSERNO", "", OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("TWO", "", OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("TCARTON_NO", "", OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("TPALLET_NO", "", OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("TKPSN", "", OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("TLOT_NO", "", OracleDbType.NVarchar2),
                    oracleHelper.CreateOutputParameter("TRES", OracleDbType.NVarchar2,4000)
                };
                Dictionary<string, object> result = oracleHelper.ExecuteStoredProcedure("SAJET.SJ_CKRT_ROUTE_NA", oParams);
                
                msg = result["TRES"].ToString();
                // The comparison is exact and case-sensitive: only the text "OK" gives 1. Any
                // other text, such as an error explanation, gives 2 with that text left in msg.
                if (msg == "OK")
                    return 1;
                else
                    return 2;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return 2;
            }
        }
        /// <summary>
        /// Reports the unit's current and next process by name, read directly from the status table
        /// rather than through a procedure. Despite the parameter name, the output is plain text,
        /// not JSON.
        /// </summary>
        public int CheckSnRouteNA(string sn, out string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                // SYS_PROCESS is joined twice. Alias B resolves PROCESS_ID, the process the unit
                // is recorded at, and alias C resolves WIP_PROCESS, the process it moves to next.
                // The match is on SERIAL_NUMBER only, so the earlier resolution step is what lets
                // customer and key-part serials work here. If either process ID has no SYS_PROCESS
                // row, the inner join drops the unit and the method returns 2.
                string sql = "SELECT B.PROCESS_NAME AS CurrentStation,C.PROCESS_NAME AS NextStation "
                     + "FROM SAJET.G_SN_STATUS A,SAJET.SYS_PROCESS B,SAJET.SYS_PROCESS C "
                     + "WHERE A.PROCESS_ID=B.PROCESS_ID "
                     + "AND A.WIP_PROCESS=C.PROCESS_ID "
                     + "AND A.SERIAL_NUMBER=:SN";
                OracleParameter[] oParams = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("SN", SN, OracleDbType.NVarchar2)
                };
                DataTable dtbl = oracleHelper.ExecuteQuery(sql, oParams);
                if (dtbl.Rows.Count > 0)
                {
                    // Only the first row is used. With a current process of ASSY and a next
                    // process of TEST, the string is "Next:TEST/Current:ASSY".
                    boards_Json = "Next:" + dtbl.Rows[0]["NextStation"].ToString() + "/Current:" + dtbl.Rows[0]["CurrentStation"].ToString();
                    msg = "OK";
                    return 1;
                }
                else
                {
                    boards_Json = "";
                    msg = "Error 没有查询到对应信息";
                    return 2;
                }
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// Returns the name of the terminal where the unit was last recorded. Terminal IDs are
        /// turned into names through SYS_TERMINAL, and the match is on the exact unit serial.
        /// </summary>
        public int GetTerminalName(string sn, out string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                string sql = "SELECT B.TERMINAL_NAME FROM SAJET.G_SN_STATUS A,SAJET.SYS_TERMINAL B WHERE A.TERMINAL_ID=B.TERMINAL_ID AND A.SERIAL_NUMBER=:SN";
                OracleParameter[] oParams = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("SN", SN, OracleDbType.NVarchar2)
                };
                DataTable dtbl = oracleHelper.ExecuteQuery(sql, oParams);
                if (dtbl.Rows.Count > 0)
                {
                    // The whole result table is serialised, so the JSON is an array of objects
                    // keyed by the column name Oracle reports for TERMINAL_NAME, with one object
                    // per matching row.
                    boards_Json = JsonConvert.SerializeObject(dtbl);
                    msg = "OK";
                    return 1;
                }
                else
                {
                    boards_Json = "";
                    msg = "Error 没有查询到对应信息";
                    return 2;
                }
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// Builds a flat Item/Value list of the unit's model name and of board serials, gathered
        /// from the unit and from up to two levels of sub-assemblies. All rows found are returned
        /// as JSON, with the model row first.
        /// </summary>
        public int GetKeyPartsInfo(string sn, out string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                // Each UNION branch matches the unit by serial or customer serial. Branches one
                // and three read the unit's own key parts in fixed group lists. Branch two reads
                // key parts of the unit's sub-assemblies in certain groups. Branches five and six
                // do the same through the 'RE SA' and 'FE Assembly' children. Branch four maps the
                // model name through DECODE, and a name not listed gets the final default value.
                // RN is ROWNUM within each branch, so the ORDER BY puts MODEL_ID first and then
                // mixes the other branches by their position.
                string sql = @"select T.ITEM,VAlue from (
                                select ITEM_GROUP Item,ITEM_PART_SN Value,ROWNUM RN from sajet.g_sn_keyparts where serial_number in(
                                select serial_number from sajet.g_sn_status where serial_number=:SN or CUSTOMER_SN=:SN)  and ITEM_GROUP in('IO BOARD','RJ45 BOARD','AMP BOARD','PMU BOARD','FE Assembly','Main Board','Button Board','POE Board','SCI Board','MBB SA','CPU Board')
                                UNION
                                select ITEM_GROUP Item,ITEM_PART_SN Value,ROWNUM RN from sajet.g_sn_keyparts where serial_number in(
                                SELECT ITEM_PART_SN FROM SAJET.G_SN_KEYPARTS B,SAJET.G_SN_STATUS A WHERE A.SERIAL_NUMBER=B.SERIAL_NUMBER AND B.ITEM_GROUP IN('FE Assembly','Main Board','Button Board','POE Board','SCI Board','MBB SA','CPU Board') AND (A.SERIAL_NUMBER= :SN OR A.CUSTOMER_SN=:SN))
                                AND ITEM_GROUP IN('IR BOARD','Mid MIC board','Main Board','Button Board','POE Board','SCI Board','MBB SA','CPU Board')
                                union
                                select ITEM_GROUP Item,ITEM_PART_SN Value,ROWNUM RN from sajet.g_sn_keyparts where serial_number in(
                                select serial_number from sajet.g_sn_status where serial_number=:SN or CUSTOMER_SN=:SN)  and ITEM_GROUP in('BTBOARD','POWERBOARD','TOPASSW','Main Board','Button Board','POE Board','SCI Board','MBB SA','CPU Board')
                                union
                                select 'MODEL_ID' Item, DECODE(c.MODEL_NAME,'S03-SL PACK','Optimo1_SL','S03 PACK','Optimo1_S','S07 FATP+PA','LASSO','S08-FATP+PA','RAVEN','Bravo','S09 FATP+PA','Prima','S05-FATP+PA','Optimo2','S03-FATP+PA','Optimo1') Value ,ROWNUM RN
                                from SAJET.G_SN_STATUS a,SAJET.SYS_PART b,SAJET.SYS_MODEL c where (a.SERIAL_NUMBER=:SN or a.CUSTOMER_SN=:SN) and a.PART_ID = b.PART_ID and b.MODEL_ID = c.MODEL_ID
                                union
                                select ITEM_GROUP Item,ITEM_PART_SN Value,ROWNUM RN from sajet.g_sn_keyparts where serial_number in(
                                select ITEM_PART_SN from sajet.g_sn_keyparts  where serial_number in(
                                select serial_number from sajet.g_sn_status where serial_number=:SN or CUSTOMER_SN=:SN) and ITEM_GROUP='RE SA' )
                                and ITEM_GROUP in('IO BOARD','RJ45 BOARD','AMP BOARD','PMU BOARD','FE Assembly','Main Board','Button Board','POE Board','SCI Board','MBB SA','CPU Board')
                                union
                                select ITEM_GROUP Item,ITEM_PART_SN Value,ROWNUM RN from sajet.g_sn_keyparts where serial_number in(
                                select ITEM_PART_SN from sajet.g_sn_keyparts  where serial_number in(
                                select serial_number from sajet.g_sn_status where serial_number=:SN or CUSTOMER_SN=:SN) and ITEM_GROUP='FE Assembly' )
                                and ITEM_GROUP in('IR board','POWER_BOARD') ) T
                                ORDER BY CASE WHEN ITEM='MODEL_ID' THEN 0 ELSE RN END";
                // One named parameter serves every :SN occurrence in the statement. This relies on
                // the helper binding by name, because the placeholder appears many times.
                OracleParameter[] oParams = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("SN", SN, OracleDbType.NVarchar2)
                };
                DataTable dtbl = oracleHelper.ExecuteQuery(sql, oParams);
                if (dtbl.Rows.Count > 0)
                {
                    // The serialised table has two columns, ITEM and VALUE, as Oracle reports the
                    // aliases. RN is not selected by the outer query, so it does not reach the
                    // JSON.
                    boards_Json = JsonConvert.SerializeObject(dtbl);
                    msg = "OK";
                    return 1;
                }
                else
                {
                    boards_Json = "";
                    msg = "Error 没有查询到对应信息";
                    return 2;
                }
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }
        }
        

        /// <summary>
        /// Reads two option columns of the unit's part record and returns them relabelled as
        /// ColorType and SeriesID in a two-row Item/Value table.
        /// </summary>
        public int GetVariablesByStation_Json(string sn, out string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                // Matches the unit by serial or customer serial and joins to SYS_PART through
                // PART_ID. If more than one status row matches, only the first row is used.
                string sql = "select B.OPTION26,B.OPTION28 from SAJET.G_SN_STATUS A,SAJET.SYS_PART B WHERE (A.SERIAL_NUMBER=:SN OR A.CUSTOMER_SN=:SN) AND A.PART_ID = B.PART_ID ";
                OracleParameter[] oParams = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("SN", SN, OracleDbType.NVarchar2)
                };
                DataTable dtbl = oracleHelper.ExecuteQuery(sql, oParams);
                if (dtbl.Rows.Count > 0)
                {
                    // A new table is built rather than serialising the query result, so the JSON
                    // carries fixed labels instead of column names. For example, OPTION28 = "BLK"
                    // and OPTION26 = "S1" give
                    // [{"Item":"ColorType","Value":"BLK"},{"Item":"SeriesID","Value":"S1"}].
                    DataTable dtbl1 = new DataTable();
                    dtbl1.Columns.Add("Item");
                    dtbl1.Columns.Add("Value");
                    dtbl1.Rows.Add(new object[] {"ColorType", dtbl.Rows[0]["OPTION28"]});
                    dtbl1.Rows.Add(new object[] {"SeriesID", dtbl.Rows[0]["OPTION26"]});
                    boards_Json = JsonConvert.SerializeObject(dtbl1);
                    msg = "OK";
                    return 1;
                }
                else
                {
                    boards_Json = "";
                    msg = "Error 没有查询到对应信息";
                    return 2;
                }
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// Like GetVariablesByStation_Json, but the series comes from SYS_PART_SERIES_ID. That
        /// table is matched on the unit part's model and on the part ID of the unit's 'CPU Board'
        /// key part. The colour still comes from OPTION28 of the unit's part.
        /// </summary>
        public int GetColorAndSeries_Json_New(string sn, out string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                // A unit with no 'CPU Board' key part, or one whose model and CPU-board part pair
                // has no series row, gives no row, and the method returns 2. A serial stored only
                // as a customer serial matches through B.CUSTOMER_SN.
                string sql = "SELECT C.OPTION28,D.SERIES_ID FROM SAJET.G_SN_KEYPARTS A,SAJET.G_SN_STATUS B,SAJET.SYS_PART C,SAJET.SYS_PART_SERIES_ID D "
                             +"WHERE (A.SERIAL_NUMBER=:SN OR B.CUSTOMER_SN=:SN) AND A.ITEM_GROUP='CPU Board' AND A.SERIAL_NUMBER=B.SERIAL_NUMBER AND B.PART_ID=C.PART_ID AND C.MODEL_ID=D.MODEL_ID AND D.PART_ID = A.ITEM_PART_ID";
                OracleParameter[] oParams = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("SN", SN, OracleDbType.NVarchar2)
                };
                DataTable dtbl = oracleHelper.ExecuteQuery(sql, oParams);
                if (dtbl.Rows.Count > 0)
                {
                    DataTable dtbl1 = new DataTable();
                    dtbl1.Columns.Add("Item");
                    dtbl1.Columns.Add("Value");
                    // The columns are read by position: 0 is OPTION28 and 1 is SERIES_ID, in the
                    // order of the SELECT list. Reordering that list swaps the two labels.
                    dtbl1.Rows.Add(new object[] { "ColorType", dtbl.Rows[0][0] });
                    dtbl1.Rows.Add(new object[] { "SeriesID", dtbl.Rows[0][1] });
                    boards_Json = JsonConvert.SerializeObject(dtbl1);
                    msg = "OK";
                    return 1;
                }
                else
                {
                    boards_Json = "";
                    msg = "Error 没有查询到对应信息";
                    return 2;
                }
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// Turns the unit's part option OPTION21 into a region code. It uses G_VPN_REGION_CODE,
        /// which is keyed by the VPN column, and returns one RegionCode row.
        /// </summary>
        public int GetRegionCode_Json(string sn, out string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                // With no region row for the part's OPTION21 value, the join returns nothing and
                // the method reports the region-specific error text with code 2.
                string sql = @"SELECT C.REGION_CODE FROM SAJET.G_SN_STATUS A,SAJET.SYS_PART B,SAJET.G_VPN_REGION_CODE C WHERE B.OPTION21=C.VPN AND A.PART_ID=B.PART_ID AND (A.SERIAL_NUMBER=:SN OR A.CUSTOMER_SN=:SN)";
                OracleParameter[] oParams = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("SN", SN, OracleDbType.NVarchar2)
                };
                DataTable dtbl = oracleHelper.ExecuteQuery(sql, oParams);
                if (dtbl.Rows.Count > 0)
                {
                    DataTable dtbl1 = new DataTable();
                    dtbl1.Columns.Add("Item");
                    dtbl1.Columns.Add("Value");
                    dtbl1.Rows.Add(new object[] {"RegionCode", dtbl.Rows[0][0]});
                    boards_Json = JsonConvert.SerializeObject(dtbl1);
                    msg = "OK";
                    return 1;
                }
                else
                {
                    boards_Json = "";
                    msg = "Error 没有查询到对应Region信息";
                    return 2;
                }
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// Builds a date code from the database server clock, so every station gets the same value
        /// regardless of its local clock. The sn argument is not used.
        /// </summary>
        public int GetDateCode_Json(string sn, out string boards_Json, out string msg)
        {
            try
            {
                // The YYMM format gives two year digits and two month digits, then the literal LK
                // is added, so the value is always four digits followed by LK.
                string sql = "SELECT TO_CHAR(sysdate,'YYMM')||'LK' DATECODE FROM DUAL";
                DataTable dtbl = oracleHelper.ExecuteQuery(sql, new OracleParameter[0]);
                if (dtbl.Rows.Count > 0)
                {
                    DataTable dtbl1 = new DataTable();
                    dtbl1.Columns.Add("Item");
                    dtbl1.Columns.Add("Value");
                    dtbl1.Rows.Add(new object[] { "DateCode", dtbl.Rows[0]["DATECODE"] });
                    boards_Json = JsonConvert.SerializeObject(dtbl1);
                    msg = "OK";
                    return 1;
                }
                else
                {
                    boards_Json = "";
                    msg = "Error 没有查询到对应datecode信息";
                    return 2;
                }
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }  
        }
        /// <summary>
        /// Returns the customer serial stored for the unit, read from the unit's status row,
        /// through the csnid output.
        /// </summary>
        public int GetBurnInCustomNo(string sn, out string csnid, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                // The customer serial is aliased MAC, and the code reads it by that alias. The
                // match is on SERIAL_NUMBER alone, so a customer serial given as input works only
                // because the resolver first turned it into the unit serial.
                string sql = "SELECT CUSTOMER_SN MAC  from SAJET.G_SN_STATUS  where SERIAL_NUMBER=:SN ";
                OracleParameter[] oParams = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("SN", SN, OracleDbType.NVarchar2)
                };
                DataTable dtbl = oracleHelper.ExecuteQuery(sql, oParams);
                if (dtbl.Rows.Count > 0)
                {
                    csnid = dtbl.Rows[0]["MAC"].ToString();
                    msg = "OK";
                    return 1;
                }
                else
                {
                    csnid = "";
                    msg = "Error 没有查询到对应信息";
                    return 2;
                }
            }
            catch (Exception ex)
            {
                csnid = "";
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// Writes one value into PANEL_NO of the unit's status row, taken from the Value property
        /// of the JSON object.
        /// </summary>
        public int SaveVariablesByStation_Json(string sn, string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                // Trim strips only leading and trailing brackets, so both "[{...}]" and "{...}"
                // reach the parser as one object. A body that is not a single object fails to
                // parse as a JObject and ends in the catch block.
                boards_Json = boards_Json.Trim('[', ']');
                var j_object = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(boards_Json);
                // A missing Value property makes the indexer return null, and ToString on it
                // throws. The catch block reports that as code 2.
                string item = j_object["Value"].ToString();
                string sql = "UPDATE SAJET.G_SN_STATUS set PANEL_NO=:VALUE where SERIAL_NUMBER=:SN OR CUSTOMER_SN=:SN";
                OracleParameter[] oParams = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("VALUE", item,OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("SN", SN, OracleDbType.NVarchar2)
                };
                int num = oracleHelper.ExecuteNonQuery(sql, oParams);
                // Both branches return 1. Whether any row changed is told only by msg, which is
                // "OK" or "NG".
                if (num>0)
                {
                    msg = "OK";
                    return 1;
                }
                else
                {
                    msg = "NG";
                    return 1;
                }
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return 2;
            } 
        }

        /// <summary>
        /// Returns the unit's MFG code, kept in QC_NO by Save_MFG, together with its hardware
        /// version, kept in G_SN_TEST_HW by Save_HW_ID. The two are returned as a two-row
        /// Item/Value table.
        /// </summary>
        public int GetMFG_HWversion_Json(string sn, out string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                // This is an inner join, so a unit that has no hardware-version row yet returns
                // nothing, even if QC_NO is set. ROWNUM=1 keeps a single row when several match.
                string sql = "SELECT A.QC_NO AS MFG,B.TESTVALUE AS HW_ID FROM SAJET.G_SN_STATUS A,SAJET.G_SN_TEST_HW B WHERE A.SERIAL_NUMBER=B.SN AND (A.SERIAL_NUMBER=:SN OR A.CUSTOMER_SN=:SN) AND ROWNUM=1";
                OracleParameter[] oParams = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("SN", SN, OracleDbType.NVarchar2)
                };
                DataTable dtbl = oracleHelper.ExecuteQuery(sql, oParams);
                if (dtbl.Rows.Count > 0)
                {
                    DataTable dtbl1 = new DataTable();
                    dtbl1.Columns.Add("Item");
                    dtbl1.Columns.Add("Value");
                    dtbl1.Rows.Add(new object[] { "MFG_Code", dtbl.Rows[0]["MFG"] });
                    dtbl1.Rows.Add(new object[] { "HW_Version", dtbl.Rows[0]["HW_ID"] });
                    boards_Json = JsonConvert.SerializeObject(dtbl1);
                    msg = "OK";
                    return 1;
                }
                else
                {
                    boards_Json = "";
                    msg = "Error 没有查询到对应datecode信息";
                    return 2;
                }
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// Stores a hardware version for the unit in G_SN_TEST_HW. It inserts a row the first time
        /// and updates the value and timestamp on later calls. msg echoes the stored value.
        /// </summary>
        public int Save_HW_ID(string sn, string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                // The resolver returns its input when nothing matches, so this check catches only
                // an empty input or an empty stored serial, not an unknown serial.
                if (SN=="")
                {
                    msg = "输入的SN不存在！";
                    return 2;
                }
                boards_Json = boards_Json.Trim('[', ']');
                var j_object = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(boards_Json);
                string testType = j_object["Item"].ToString();
                string HW_ID = j_object["Value"].ToString();
                // Maps the serial again through the status table, so that G_SN_TEST_HW is always
                // keyed by the unit serial rather than a customer serial. If no status row exists,
                // the resolved value is kept as it is.
                string sql = "SELECT SERIAL_NUMBER FROM SAJET.G_SN_STATUS WHERE SERIAL_NUMBER=:SN OR CUSTOMER_SN=:SN";
                OracleParameter[] oParams = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("SN", SN, OracleDbType.NVarchar2)
                };
                DataTable dtbl = oracleHelper.ExecuteQuery(sql, oParams);
                if (dtbl.Rows.Count!=0)
                {
                    SN = dtbl.Rows[0][0].ToString();
                }
                string sql1 = "SELECT SN FROM SAJET.G_SN_TEST_HW WHERE SN=:SN";
                OracleParameter[] oParams1 = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("SN", SN, OracleDbType.NVarchar2)
                };
                DataTable dtbl1 = oracleHelper.ExecuteQuery(sql1, oParams1);
                // This is an existence check, then an insert or an update. The update branch
                // changes only TESTVALUE and CREATETIME, so a TESTTYPE sent later does not replace
                // the one stored by the first insert.
                if (dtbl1.Rows.Count == 0)
                {
                    //插入表SAJET.G_SN_TEST_HW
                    string sqlInsertHW = "INSERT INTO SAJET.G_SN_TEST_HW(SN,TESTTYPE,TESTVALUE) VALUES(:SN,:TESTTYPE,:TESTVALUE)";
                    OracleParameter[] oParams3 = new OracleParameter[]
                    {
                        oracleHelper.CreateInputParameter("SN", SN, OracleDbType.NVarchar2),
                        oracleHelper.CreateInputParameter("TESTTYPE",testType,OracleDbType.NVarchar2),
                        oracleHelper.CreateInputParameter("TESTVALUE",HW_ID,OracleDbType.NVarchar2)
                    };
                    oracleHelper.ExecuteNonQuery(sqlInsertHW, oParams3);
                }
                else
                {
                    string sqlUpdateHW = "UPDATE SAJET.G_SN_TEST_HW SET TESTVALUE=:TESTVALUE,CREATETIME=SYSDATE WHERE SN=:SN";
                    OracleParameter[] oParams4 = new OracleParameter[]
                    {
                        oracleHelper.CreateInputParameter("TESTVALUE",HW_ID,OracleDbType.NVarchar2),
                        oracleHelper.CreateInputParameter("SN", SN, OracleDbType.NVarchar2),
                    };
                    oracleHelper.ExecuteNonQuery(sqlUpdateHW, oParams4);
                }
                // Returns 1 after the write call completes. The number of rows affected is not
                // checked.
                msg = "HW_Version=" + HW_ID;
                return 1;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// Turns a raw manufacturing string into a compact MFG code through a series of SQL string
        /// operations on DUAL. It then stores the code in QC_NO for the unit and echoes it in msg.
        /// The code is Sensor_1 followed by Sensor_2, and either part is empty when its source
        /// segment is missing.
        /// </summary>
        public int Save_MFG(string sn, string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                if (SN == "")
                {
                    msg = "输入的SN不存在！";
                    return 2;
                }
                // Only the Value property is used to build the code. It is parsed the same way as
                // in SaveVariablesByStation_Json, so a missing Value throws and gives code 2.
                boards_Json = boards_Json.Trim('[', ']');
                var j_object = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(boards_Json);
                string testType = j_object["Item"].ToString();
                string QC_NO = j_object["Value"].ToString();
                string Sensor = string.Empty;
                string Sensor_1 = string.Empty;
                string Sensor_2 = string.Empty;


                // Takes the text before the first '-'. With no '-', INSTR returns 0, SUBSTR gets a
                // length of -1 and yields NULL. Sensor_1 then ends up empty, because
                // DBNull.ToString() returns an empty string.
                string getsensor_sql = "select substr(:C_PSN,1,instr(:C_PSN, '-', 1, 1) - 1) as C_SENSOR_1  from dual";//获取sensor1
                OracleParameter[] oparams = new OracleParameter[] 
                { oracleHelper.CreateInputParameter("C_PSN", QC_NO, OracleDbType.NVarchar2) 
                };
                DataTable dt_getsensor = oracleHelper.ExecuteQuery(getsensor_sql, oparams);
                if (dt_getsensor.Rows.Count != 0)
                {                 
                    // Splits the part at the first '.'. The integer part is padded to 3 characters
                    // with '0' and the fraction to 2. For example, "12.5" becomes "012" and "05",
                    // giving "01205". LPAD also cuts longer input, so "1234.56" becomes "123" and
                    // "56".
                    string getsensor_sql1 = "select lpad(substr(:C_SENSOR_1,1,instr(:C_SENSOR_1, '.', 1, 1) - 1),3,0)|| lpad(substr(:C_SENSOR_1, instr(:C_SENSOR_1, '.', 1, 1) + 1), 2, 0) as C_SENSOR1  from dual";
                    OracleParameter[] oparams1 = new OracleParameter[] 
                    { oracleHelper.CreateInputParameter("C_SENSOR_1", dt_getsensor.Rows[0][0], OracleDbType.NVarchar2) 
                    };
                    DataTable dt_getsensor1 = oracleHelper.ExecuteQuery(getsensor_sql1, oparams1);
                    if (dt_getsensor1.Rows.Count != 0)
                    {
                        Sensor_1 = dt_getsensor1.Rows[0][0].ToString();
                    }
                }

                // The case-sensitive substring check chooses how the second segment is found. With
                // the marker, the segment lies between the first and second '-'. Without it,
                // everything after the second '-' is used, or everything after the first '-' if
                // there is no second one.
                if (QC_NO.Contains("manufacturing"))
                {
                    // Keeps the text before the second '-'. For "12.5-ABCDE3-manufacturing", that
                    // is "12.5-ABCDE3". With no second '-', the result is NULL and Sensor_2 stays
                    // empty.
                    string getsensor_sql2 = "select substr(:C_PSN, 1, instr(:C_PSN, '-', 1, 2) - 1)as C_PSN from dual";
                    OracleParameter[] oparams2 = new OracleParameter[] 
                    { oracleHelper.CreateInputParameter("C_PSN", QC_NO, OracleDbType.NVarchar2)
                    };
                    DataTable dt_getsensor2 = oracleHelper.ExecuteQuery(getsensor_sql2, oparams2);
                    if (dt_getsensor2.Rows.Count != 0)
                    {
                        // Takes what follows the first '-' in the shortened text. Continuing the
                        // example, that is "ABCDE3".
                        string getsensor_sql2_1 = "select substr(:C_PSN,instr(:C_PSN,'-',1,1)+1) as C_SENSOR_2 from dual";
                        OracleParameter[] oparams2_1 = new OracleParameter[] 
                        { oracleHelper.CreateInputParameter("C_PSN", dt_getsensor2.Rows[0][0], OracleDbType.NVarchar2) 
                        };
                        DataTable dt_getsensor2_1 = oracleHelper.ExecuteQuery(getsensor_sql2_1, oparams2_1);
                        if (dt_getsensor2_1.Rows.Count != 0)
                        {
                            // Keeps the first five characters and appends characters six onward,
                            // padded or cut to 2. Exactly five characters get "00". "ABCDE3"
                            // becomes "ABCDE03", and a segment shorter than five characters stays
                            // as it is, because the NULL suffix is ignored by ||.
                            string getsensor_sql2_1_1 = "select substr(:C_SENSOR_2,1,5)||decode(length(:C_SENSOR_2),5,'00',lpad(substr(:C_SENSOR_2,6),2,0))as C_SENSOR2 from dual";
                            OracleParameter[] oparams2_1_1 = new OracleParameter[] 
                            { oracleHelper.CreateInputParameter("C_SENSOR_2", dt_getsensor2_1.Rows[0][0], OracleDbType.NVarchar2)
                            };
                            DataTable dt_getsensor2_1_1 = oracleHelper.ExecuteQuery(getsensor_sql2_1_1, oparams2_1_1);
                            if (dt_getsensor2_1_1.Rows.Count != 0)
                            {
                                Sensor_2 = dt_getsensor2_1_1.Rows[0][0].ToString();
                            }
                        }
                    }

                }
                else
                {
                    // Drops everything up to and including the first '-'. For "12.5-X-ABCDE", this
                    // leaves "X-ABCDE".
                    string getsensor_sql3 = "select SUBSTR(:C_PSN, INSTR(:C_PSN, '-') + 1)as C_PSN from dual";
                    OracleParameter[] oparams3 = new OracleParameter[] 
                    { oracleHelper.CreateInputParameter("C_PSN", QC_NO, OracleDbType.NVarchar2) 
                    };
                    DataTable dt_getsensor3 = oracleHelper.ExecuteQuery(getsensor_sql3, oparams3);
                    if (dt_getsensor3.Rows.Count != 0)
                    {
                        // Drops up to the next '-', which leaves "ABCDE" in the example. If no '-'
                        // remains, INSTR gives 0 and the whole text is kept, so "12.5-ABCDE3" ends
                        // up as "ABCDE3".
                        string getsensor_sql3_1 = "select substr(:C_PSN,instr(:C_PSN,'-',1,1)+1) as C_SENSOR_2 from dual";
                        OracleParameter[] oparams3_1 = new OracleParameter[] 
                        { oracleHelper.CreateInputParameter("C_PSN", dt_getsensor3.Rows[0][0], OracleDbType.NVarchar2)
                        };
                        DataTable dt_getsensor3_1 = oracleHelper.ExecuteQuery(getsensor_sql3_1, oparams3_1);
                        if (dt_getsensor3_1.Rows.Count != 0)
                        {
                            string getsensor_sql3_1_1 = "select substr(:C_SENSOR_2,1,5)||decode(length(:C_SENSOR_2),5,'00',lpad(substr(:C_SENSOR_2,6),2,0))as C_SENSOR2 from dual";
                            OracleParameter[] oparams3_1_1 = new OracleParameter[] 
                            { oracleHelper.CreateInputParameter("C_SENSOR_2", dt_getsensor3_1.Rows[0][0], OracleDbType.NVarchar2)
                            };
                            DataTable dt_getsensor3_1_1 = oracleHelper.ExecuteQuery(getsensor_sql3_1_1, oparams3_1_1);
                            if (dt_getsensor3_1_1.Rows.Count != 0)
                            {
                                Sensor_2 = dt_getsensor3_1_1.Rows[0][0].ToString();
                            }
                        }
                    }
                }
                // In the two examples above, the stored codes come out as "01205ABCDE03" and
                // "01205ABCDE00".
                Sensor = Sensor_1 + Sensor_2;

                // Overwrites QC_NO on every status row whose serial or customer serial matches.
                // The result is not checked, so success is reported even when no row changed.
                string check_new_sql = "update sajet.g_sn_status set QC_NO = :C_PSN where serial_number = :C_SN OR CUSTOMER_SN=:C_SN";
                OracleParameter[] oparams_new = new OracleParameter[] 
                { oracleHelper.CreateInputParameter("C_PSN",Sensor , OracleDbType.NVarchar2), oracleHelper.CreateInputParameter("C_SN",SN , OracleDbType.NVarchar2)
                };
                oracleHelper.ExecuteNonQuery(check_new_sql, oparams_new);
                
                msg = "MFG_Code=" + Sensor;
                return 1;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// Records a URL for the unit in G_SN_WEBSITE and keeps earlier values in the history table
        /// G_HT_SN_WEBSITE. The URL is taken from the Value property of the JSON object.
        /// </summary>
        public int SaveURLBySN_Json(string sn, string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                boards_Json = boards_Json.Trim('[', ']');
                var j_object = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(boards_Json);
                string URL = j_object["Value"].ToString();
                string sql = "SELECT * FROM SAJET.G_SN_WEBSITE WHERE SERIAL_NUMBER =:SN";
                OracleParameter[] oParams = new OracleParameter[] {
                    oracleHelper.CreateInputParameter("SN",SN,OracleDbType.NVarchar2)
                };
                DataTable dtbl = oracleHelper.ExecuteQuery(sql, oParams);
                // When a URL already exists, the order of the three statements matters. The
                // current rows are copied to history first, then deleted, then the new row is
                // inserted. Deleting before the copy would lose the old values. SELECT * requires
                // the history table to have the same columns in the same order.
                if (dtbl.Rows.Count > 0)
                {
                    //插入历史
                    sql = "INSERT INTO SAJET.G_HT_SN_WEBSITE SELECT * FROM SAJET.G_SN_WEBSITE WHERE SERIAL_NUMBER =:SN";
                    OracleParameter[] oParams1 = new OracleParameter[] {
                        oracleHelper.CreateInputParameter("SN",SN,OracleDbType.NVarchar2)
                    };
                    oracleHelper.ExecuteNonQuery(sql, oParams1);


                    //删除数据
                    sql = "DELETE FROM SAJET.G_SN_WEBSITE WHERE SERIAL_NUMBER =:SN";
                    OracleParameter[] oParams2 = new OracleParameter[] {
                        oracleHelper.CreateInputParameter("SN",SN,OracleDbType.NVarchar2)
                    };
                    oracleHelper.ExecuteNonQuery(sql, oParams2);


                    //插入数据
                    sql = "INSERT INTO SAJET.G_SN_WEBSITE (SERIAL_NUMBER,WEBSITE,UPDATE_TIME) VALUES (:SN,:VALUE,SYSDATE)";
                    OracleParameter[] oParams3 = new OracleParameter[] {
                        oracleHelper.CreateInputParameter("SN",SN,OracleDbType.NVarchar2),
                        oracleHelper.CreateInputParameter("VALUE",URL,OracleDbType.NVarchar2)
                    };
                    oracleHelper.ExecuteNonQuery(sql, oParams3);

                    msg = "OK";
                    return 1;
                }
                // This is reached only when no row existed, because the branch above returns after
                // its own insert.
                sql = "INSERT INTO SAJET.G_SN_WEBSITE (SERIAL_NUMBER,WEBSITE,UPDATE_TIME) VALUES (:SN,:VALUE,SYSDATE)";
                OracleParameter[] oParams4 = new OracleParameter[] {
                    oracleHelper.CreateInputParameter("SN",SN,OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("VALUE",URL,OracleDbType.NVarchar2)
                };
                oracleHelper.ExecuteNonQuery(sql, oParams4);

                msg = "OK";
                return 1;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// Returns the part option OPTION21 of the unit's part, labelled VPN_Code. This is the same
        /// column GetRegionCode_Json uses to look up a region.
        /// </summary>
        public int GetVariablesBySNModel_Json(string sn, out string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                string sql = "SELECT B.OPTION21 FROM SAJET.G_SN_STATUS A,SAJET.SYS_PART B WHERE ( A.SERIAL_NUMBER= :SN OR A.CUSTOMER_SN = :SN ) AND A.PART_ID=B.PART_ID ";
                OracleParameter[] oParams = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("SN", SN, OracleDbType.NVarchar2)
                };
                DataTable dtbl = oracleHelper.ExecuteQuery(sql, oParams);
                if (dtbl.Rows.Count > 0)
                {
                    DataTable dtbl1 = new DataTable();
                    dtbl1.Columns.Add("Item");
                    dtbl1.Columns.Add("Value");
                    dtbl1.Rows.Add(new object[] { "VPN_Code", dtbl.Rows[0]["OPTION21"] });
                    boards_Json = JsonConvert.SerializeObject(dtbl1);
                    msg = "OK";
                    return 1;
                }
                else
                {
                    boards_Json = "";
                    msg = "Error 没有查询到对应信息";
                    return 2;
                }
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// Gathers four board serials of the unit from its key-part records. They are returned in a
        /// fixed order as a four-row Item/Value table, with display labels that differ from the
        /// stored group names.
        /// </summary>
        public int GetCPUSNInfo(string sn, out string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                // Only the unit's own key parts are read, matched by exact unit serial. At least
                // one of the four groups must exist, or the method returns 2.
                string sql = "SELECT ITEM_PART_SN,ITEM_GROUP FROM SAJET.G_SN_KEYPARTS WHERE SERIAL_NUMBER=:SN AND ITEM_GROUP IN ('MB','PS BD','RADIO BD','SCI BD')";
                OracleParameter[] oParams = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("SN", SN, OracleDbType.NVarchar2)
                };
                DataTable dtbl = oracleHelper.ExecuteQuery(sql, oParams);
                if (dtbl.Rows.Count > 0)
                {
                    string CPUBOARD = string.Empty;
                    string RADIO = string.Empty;
                    string PowerBoard = string.Empty;
                    string SIMBSMDPCB = string.Empty;
                    // If a group appears more than once, the last row read wins. A group that is
                    // absent stays an empty string, so the output always has all four rows.
                    for (int i = 0; i < dtbl.Rows.Count;i++)
                    {
                        DataRow row = dtbl.Rows[i];
                        if (row["ITEM_GROUP"].ToString() == "MB")
                            CPUBOARD = row["ITEM_PART_SN"].ToString();
                        if (row["ITEM_GROUP"].ToString() == "PS BD")
                            PowerBoard = row["ITEM_PART_SN"].ToString();
                        if (row["ITEM_GROUP"].ToString() == "RADIO BD")
                            RADIO = row["ITEM_PART_SN"].ToString();
                        if (row["ITEM_GROUP"].ToString() == "SCI BD")
                            SIMBSMDPCB = row["ITEM_PART_SN"].ToString();
                    }
                    DataTable dtbl1 = new DataTable();
                    dtbl1.Columns.Add("Item");
                    dtbl1.Columns.Add("Value");
                    dtbl1.Rows.Add(new object[] { "CPU BOARD", CPUBOARD});
                    dtbl1.Rows.Add(new object[] { "RADIO", RADIO });
                    dtbl1.Rows.Add(new object[] { "POWER BOARD", PowerBoard });
                    dtbl1.Rows.Add(new object[] { "SIMB SMD PCB", SIMBSMDPCB });
                    boards_Json = JsonConvert.SerializeObject(dtbl1);
                    msg = "OK";
                    return 1;
                }
                else
                {
                    boards_Json = "";
                    msg = "Error 没有查询到对应信息";
                    return 2;
                }
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// Returns only the MODEL_ID row of GetKeyPartsInfo, using the same DECODE mapping, as a
        /// one-row JSON array with ITEM and VALUE keys.
        /// </summary>
        public int GetKeyPartsInfoByModelId(string sn, out string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                string sql = @" select 'MODEL_ID' Item, DECODE(c.MODEL_NAME,'S03-SL PACK','Optimo1_SL','S03 PACK','Optimo1_S','S07 FATP+PA','LASSO','S08-FATP+PA','RAVEN','Bravo','S09 FATP+PA','Prima','S05-FATP+PA','Optimo2','S03-FATP+PA','Optimo1') Value
                                from SAJET.G_SN_STATUS a,SAJET.SYS_PART b,SAJET.SYS_MODEL c where (a.SERIAL_NUMBER=:SN or a.CUSTOMER_SN=:SN) and a.PART_ID = b.PART_ID and b.MODEL_ID = c.MODEL_ID ";
                OracleParameter[] oParams = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("SN", SN, OracleDbType.NVarchar2)
                };
                DataTable dtbl = oracleHelper.ExecuteQuery(sql, oParams);
                if (dtbl.Rows.Count > 0)
                {
                    boards_Json = JsonConvert.SerializeObject(dtbl);
                    msg = "OK";
                    return 1;
                }
                else
                {
                    boards_Json = "";
                    msg = "Error 没有查询到对应信息";
                    return 2;
                }
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// Records a test result for the unit through the SJ_ADD_RECORD_NA procedure. The JSON
        /// object must hold a Result property, and must also hold FailMessage when Result is FAIL.
        /// Only a procedure reply of "OK" gives 1.
        /// </summary>
        public int SaveResult_Json(string sn, string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                boards_Json = boards_Json.Trim('[', ']');
                var j_object = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(boards_Json);
                string result = j_object["Result"].ToString();
                // The comparison ignores case, so "fail" and "Fail" also make FailMessage
                // required. A missing FailMessage throws and gives code 2 before the procedure
                // runs.
                if (result.ToUpper() == "FAIL")
                {
                    FailMessage = j_object["FailMessage"].ToString();
                }
                OracleParameter[] oParams = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("I_SN", SN, OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("I_TERMINAL", StationID, OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("I_RESULT", result, OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("I_ERRCODE", "", OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("I_OP", "", OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("I_WO", "", OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("I_KPSN", "", OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("I_LOT_NO", "", OracleDbType.NVarchar2),
                    //为了保存test fail reason,将machine字段改为NULL.
                    oracleHelper.CreateInputParameter("I_MACHINE", "", OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("I_CAVITY", FailMessage, OracleDbType.NVarchar2),
                    oracleHelper.CreateInputParameter("I_RECORD_ID", "", OracleDbType.NVarchar2),
                    oracleHelper.CreateOutputParameter("O_RES", OracleDbType.NVarchar2,4000)
                };
                // FailMessage travels in the I_CAVITY input, and the terminal is the host name
                // from StationID. The verdict comes back in O_RES.
                Dictionary<string, object> result1 = oracleHelper.ExecuteStoredProcedure("SAJET.SJ_ADD_RECORD_NA", oParams);

                msg = result1["O_RES"].ToString();
                if (msg == "OK")
                    return 1;
                else
                    return 2;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// Runs a single SQL verdict for the unit and returns it as one JSON row holding OK or NG.
        /// The verdict depends on its travel history at one process and on its FA check records.
        /// </summary>
        public int GetCheckMBBInfo(string sn, out string boards_Json, out string msg)
        {
            try
            {
                string SN = GetSNorKeypartsSN(sn);
                // P counts at most one travel row at that process with status '0'. If none exists,
                // the result is OK. Otherwise, no open FA check (status '0') gives NG. If there
                // are open checks, the newest root cause by CHECK_OUT_TIME decides: the two listed
                // codes give OK and anything else gives NG. Each subquery aggregates, so it yields
                // exactly one row, and the outer joins on the constant 'OK' always produce one
                // result row.
                string sql = @"SELECT
                                    CASE

	                                    WHEN
		                                    P.PASSQTY <= 0 THEN
			                                    'OK' ELSE
		                                    CASE

				                                    WHEN Q.FAQTY <= 0 THEN
				                                    'NG' ELSE
			                                    CASE

					                                    WHEN B.ROOT_CAUSE IN ( 'S07-RC-049', 'S07-RC-019' ) THEN
					                                    'OK' ELSE 'NG'
				                                    END
				                                    END
				                                    END Result
		                                    FROM
			                                    ( SELECT COUNT( SERIAL_NUMBER ) FAQTY, 'OK' OK FROM SAJET.G_APPLE_FA_CHECK WHERE SERIAL_NUMBER =:TSN AND STATUS = '0' ) Q,
			                                    ( SELECT COUNT( SERIAL_NUMBER ) PASSQTY, 'OK' OK FROM SAJET.G_SN_TRAVEL WHERE SERIAL_NUMBER =:TSN AND PROCESS_ID = 1103872  AND CURRENT_STATUS ='0' AND ROWNUM = 1 ) P,
			                                    (
			                                    SELECT
				                                    NVL( MAX( ROOT_CAUSE ), 'NA' ) ROOT_CAUSE,
				                                    'OK' OK
			                                    FROM
				                                    ( SELECT ROOT_CAUSE, ROW_NUMBER ( ) OVER ( PARTITION BY SERIAL_NUMBER ORDER BY CHECK_OUT_TIME DESC ) RA FROM SAJET.G_APPLE_FA_CHECK WHERE SERIAL_NUMBER = :TSN )
			                                    WHERE
				                                    RA = 1
			                                    ) B
		                                    WHERE
			                                    Q.OK = P.OK ( + )
		                                    AND Q.OK = B.OK ( + )
	                                    AND ROWNUM = 1";
                OracleParameter[] oParams = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("TSN", SN, OracleDbType.NVarchar2)
                };
                // The query matches SERIAL_NUMBER only, so it relies on the resolved unit serial.
                // The verdict column is named by Oracle from the Result alias.
                DataTable dtbl = oracleHelper.ExecuteQuery(sql, oParams);
                if (dtbl.Rows.Count > 0)
                {
                    boards_Json = JsonConvert.SerializeObject(dtbl);
                    msg = "OK";
                    return 1;
                }
                else
                {
                    boards_Json = "";
                    msg = "Error 没有查询到对应信息";
                    return 2;
                }
            }
            catch (Exception ex)
            {
                boards_Json = "";
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// Resolves any serial a station might scan to a unit serial. A key-part serial maps to the
        /// unit it is fitted in, checked first. A unit or customer serial maps to the unit's
        /// SERIAL_NUMBER. Anything else is returned unchanged. Exceptions are not caught here; they
        /// propagate to the calling public method's catch block.
        /// </summary>
        private string GetSNorKeypartsSN(string sn)
        {
            string SN = sn;
            // Key parts are checked before unit serials. A value that is both a unit serial and
            // some unit's key-part serial therefore resolves to the parent unit. With several
            // matches, the first row returned wins.
            string sql = "SELECT SERIAL_NUMBER FROM SAJET.G_SN_KEYPARTS WHERE ITEM_PART_SN=:SN";
            OracleParameter[] oParams = new OracleParameter[]
            {
                oracleHelper.CreateInputParameter("SN", SN, OracleDbType.NVarchar2)
            };
            DataTable dtbl = oracleHelper.ExecuteQuery(sql, oParams);
            if (dtbl.Rows.Count != 0)
            {
                SN = dtbl.Rows[0][0].ToString();
            }
            else
            {
                // This is run only when the value is not a key-part serial. It turns a customer
                // serial into the unit serial and returns a unit serial as it is.
                string sql1 = "SELECT SERIAL_NUMBER FROM SAJET.G_SN_STATUS WHERE SERIAL_NUMBER=:SN OR CUSTOMER_SN=:SN";
                OracleParameter[] oParams1 = new OracleParameter[]
                {
                    oracleHelper.CreateInputParameter("SN", sn, OracleDbType.NVarchar2)
                };
                DataTable dtbl1 = oracleHelper.ExecuteQuery(sql1, oParams1);
                if (dtbl1.Rows.Count != 0)
                {
                    SN = dtbl1.Rows[0][0].ToString();
                }
            }
            // The result is never empty unless the input was empty, which is why callers cannot
            // use an empty check to detect unknown serials.
            return SN;
        }
    }
}
